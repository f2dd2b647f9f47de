/*
 * Exports a user's contacts as Outlook .msg files, one per contact, under
 * DestinationPath/UserName/ContactBackup, with one directory for each contact folder so the file
 * tree follows the folder tree. SaveMessage is the entry point: it checks the token, then either
 * walks the whole tree from the default Contacts folder or, in selective mode, processes only the
 * folders marked selected for this user. ProcessFolderRecursiveForMsg does the per-folder work: it
 * fetches the contacts, can keep only those created within the start and end dates, and saves a
 * MapiContact for each. It then updates progress and history and recurses into the child folders.
 * The contact loop polls CheckUserStopStatus, which reads the execution handler that SaveMessage
 * creates and sets m_stop so that a cancel or pause ends the rest of the walk.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Mime;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LorraVia
{
    public class CMSG : IFileExtention
    {
        TokkenHandler m_objTokenHandler;
        private  LogGenerator m_objLogger;
        CExecutionHandlerForBackend m_CExeHandler;
        CExecutionHandlerForBackend m_objExecutionHandler;
        XmlUserMappingService objMappingService = new XmlUserMappingService();
        XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        XmlExecutionStatusService xmlService = new XmlExecutionStatusService();
        /// <summary>
        /// Set once a cancel or pause is seen and never cleared in this class, so every later stop
        /// check returns true at once; volatile makes each read see the latest write.
        /// </summary>
        private volatile bool m_stop = false;
        /// <summary>
        /// One shared progress record for the whole job: each folder overwrites FileSize,
        /// UploadedBytes and FileId, and this same object is written to the progress file and added
        /// to history.
        /// </summary>
        private FileProgressStatus m_fileProgressStatus;
        /// <summary>
        /// Demo mode limits each folder to 100 saved contacts.
        /// </summary>
        bool m_demo;
        public string m_jobid;
        MigrationHistoryService m_HistorySave;

        // Selective
        bool m_selective;
        public List<CommonAPI.Items> selectivelist;
        /// <summary>
        /// Date bounds as dd-MM-yyyy text; the first constructor leaves them empty, which turns the
        /// date filter off.
        /// </summary>
        string StartDate = string.Empty;
        string enddate = string.Empty;
        /// <summary>
        /// Builds an exporter without a date range, so every fetched contact is exported.
        /// </summary>
        public CMSG(TokkenHandler tokenHandler, LogGenerator logger, bool is_Bool, FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<CommonAPI.Items> selectivelist)
        {
            m_objTokenHandler = tokenHandler;
            m_demo = is_Bool;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            m_jobid = Jobid;
            m_HistorySave = historySave;
            m_selective = selective;
            this.selectivelist = selectivelist;
        }

        /// <summary>
        /// Also takes the date range; the filter applies only when both strings are non-empty after
        /// trimming and both parse as dd-MM-yyyy.
        /// </summary>
        public CMSG(TokkenHandler tokenHandler, LogGenerator logger, bool is_Bool, FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<CommonAPI.Items> selectivelist,string startdate,string enddate)
        {
            m_objTokenHandler = tokenHandler;
            m_demo = is_Bool;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            m_jobid = Jobid;
            m_HistorySave = historySave;
            StartDate = startdate;
            this.enddate = enddate;
            m_selective = selective;
            this.selectivelist = selectivelist;
        }

        /// <summary>
        /// async void: callers cannot await completion or observe exceptions, so the work runs to
        /// the end on its own, catches its own exceptions and reports only through the log and
        /// progress files.
        /// </summary>
        public async void SaveMessage(User userInfo, LogGenerator logger)
        {
            try
            {
            var user = "";
            user = userInfo.UserId;
            // Must exist before any folder is processed, because CheckUserStopStatus reads the job
            // status through this handler.
            m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobid);
            string error = string.Empty;
            // The token is only checked here; on failure the error is logged and the run ends
            // before any directory is created.
            string token = m_objTokenHandler.GetToken(ref error);

            if (!string.IsNullOrEmpty(error))
            {
                logger.WriteLog("[Error]: " + error, 80, "SaveMessage");
                return;
            }

            string format = userInfo.fileExtension;
            // With a null UserName, combining with an empty string yields DestinationPath itself,
            // so the backup goes directly there.
            string copyFolderPath = Path.Combine(userInfo.DestinationPath, userInfo.UserName ?? "");

            // ---------------------------------------------------------
            // Selective mode
            // ---------------------------------------------------------
            if (m_selective)
            {
                await selectiveMailBoxPst(userInfo, copyFolderPath, logger);
                return;
            }

            // ---------------------------------------------------------
            // Full mailbox migration
            // ---------------------------------------------------------
            ContactOprations objOper = new ContactOprations(m_objTokenHandler, logger, m_CExeHandler);
            // The walk starts at the default Contacts folder; the other folders are its child folders.
            List<GraphContactFolder> folders = new List<GraphContactFolder> { new GraphContactFolder { id = "contacts", displayName = "Contacts" } };

            if (!string.IsNullOrEmpty(error))
            {
                logger.WriteLog("[API Error]: " + error, 99, "SaveMessage");
                return;
            }

            await ProcessDriveItems(folders, token, user, copyFolderPath, format, logger);
            }
            catch (Exception ex)
            {
                // Any exception, for example from a null userInfo, ends the run with only this log
                // line.
                logger.WriteLog("[EXCEPTION] SaveMessage failed: " + ex.Message, 117, "SaveMessage");
            }
        }
        /// <summary>
        /// Creates SaveFolder and its ContactBackup subfolder, then exports each given folder in
        /// turn into ContactBackup, one after another.
        /// </summary>
        public async Task ProcessDriveItems(List<GraphContactFolder> folders, string token, string user, string SaveFolder, string fileEx, LogGenerator logger)
        {
            if (!Directory.Exists(SaveFolder))
                Directory.CreateDirectory(SaveFolder);

            string msgPath = Path.Combine(SaveFolder, "ContactBackup");
            if (!Directory.Exists(msgPath)) Directory.CreateDirectory(msgPath);

            foreach (var folder in folders)
            {
                await ProcessFolderRecursiveForMsg(folder, msgPath, user, logger);
            }
            logger.WriteLog("[SUCCESS] MSGs saved at " + msgPath, 128, "ProcessDriveItems");
        }

        /// <summary>
        /// Exports one folder and then, depth first, its children: the folder becomes a sanitized
        /// directory under parentFolderPath and each child directory nests inside it. A failure
        /// anywhere in a folder is logged here, and the caller's loop moves on to the next folder.
        /// </summary>
        private async Task ProcessFolderRecursiveForMsg(GraphContactFolder folder, string parentFolderPath, string user, LogGenerator logger)
        {
            try
            {
                ContactOprations objOper = new ContactOprations(m_objTokenHandler, logger, m_CExeHandler);

                string folderName = SanitizeFolderName(folder.displayName ?? "Contacts");
                string currentFolderPath = Path.Combine(parentFolderPath, folderName);
                if (!Directory.Exists(currentFolderPath)) Directory.CreateDirectory(currentFolderPath);

                string error = "";
                // A fetch error is only logged; processing goes on with whatever list came back,
                // and the null checks below handle a null list.
                List<Contact> contacts = objOper.GetContactItemsList(ref error, user, folder.id);
                if (!string.IsNullOrEmpty(error))
                    logger.WriteLog("[API ERROR] Fetching contacts of " + folder.displayName + ": " + error, 158, "ProcessFolderRecursiveForMsg");
                // --- Date Filtering Logic ---
                if (contacts != null && contacts.Count > 0 && !string.IsNullOrEmpty(StartDate) && !string.IsNullOrEmpty(enddate))
                {
                    String startDateString = StartDate.Trim();
                    String endDateString = enddate.Trim();
                    if (!string.IsNullOrEmpty(startDateString) && !string.IsNullOrEmpty(endDateString))
                    {
                        try
                        {
                            // Parse the input dates (e.g., "dd-MM-yyyy")
                            DateTime startDate = DateTime.ParseExact(
                                 startDateString,
                                 "dd-MM-yyyy",
                                 CultureInfo.InvariantCulture);

                            DateTime endDate = DateTime.ParseExact(
                                endDateString,
                                "dd-MM-yyyy",
                                CultureInfo.InvariantCulture);


                            // Include full last day
                         
                            endDate = endDate.AddDays(1).AddTicks(-1);

                            contacts = contacts
                                .Where(x =>
                                    x.createdDateTime >= startDate &&
                                    x.createdDateTime <= endDate
                                ).ToList();
                        }
                        catch (Exception exx)
                        {
                            // A date string that fails to parse leaves the list unfiltered, so
                            // every fetched contact in this folder is exported.
                            if (logger != null)
                                logger.WriteLog("[Date Parse Error]: " + exx.Message, 170, "ProcessFolderRecursiveForMsg");
                        }
                    }
                }
                // Counts within this call only, so the demo limit and the running count start over
                // in each folder.
                int MessageCount = 0;
                // FileSize holds the number of contacts in this folder after filtering, not a size
                // in bytes.
                m_fileProgressStatus.FileSize = (contacts != null ? contacts.Count : 0).ToString();
                if (contacts != null)
                {
                    foreach (Contact m in contacts)
                    {
                        try
                        {
                            // Returning here also skips the child folders; callers up the tree
                            // keep looping, but m_stop stays set, so each later folder that has
                            // contacts returns at its first one.
                            if (m_stop || CheckUserStopStatus(user, logger)) return;

                            MessageCount++;
                            // Written with the flag true before each contact; a saved contact is
                            // written again with false below.
                            fileProgressStatusService.Write(m_fileProgressStatus, true);

                            m_fileProgressStatus.UploadedBytes = MessageCount.ToString();

                            // MessageCount is already incremented here, so 100 contacts are saved
                            // and the 101st triggers the break; the loop ends, but the child
                            // folders are still walked.
                            if (m_demo && MessageCount > 100)
                            {
                                fileProgressStatusService.Write(m_fileProgressStatus, false);
                                m_HistorySave.Add(m_fileProgressStatus);
                                break;
                            }

                            // displayName is used even when empty; when it is null, the given name
                            // and surname are joined and trimmed, so two nulls give an empty name
                            // that SanitizeFileName turns into Unknown_Contact.
                            string contactName = m.displayName ?? (m.givenName + " " + m.surname).Trim();
                            string safeFileName = SanitizeFileName(contactName);
                            // A four-character slice of a new Guid makes it unlikely that contacts
                            // with the same name overwrite each other, e.g. Jane Doe_3f2a.msg.
                            string path = Path.Combine(currentFolderPath, $"{safeFileName}_{Guid.NewGuid().ToString().Substring(0, 4)}.msg");

                            // Create MSG using Aspose.Email
                            MapiContact contact = new MapiContact(m.givenName, m.surname, m.primaryEmailAddress?.Address);

                            if (contact.NameInfo != null)
                                contact.NameInfo.DisplayName = contactName;

                            if (!string.IsNullOrEmpty(m.primaryEmailAddress?.Address))
                                contact.ElectronicAddresses.Email1 = new MapiContactElectronicAddress(m.primaryEmailAddress.Address);

                            if (!string.IsNullOrEmpty(m.secondaryEmailAddress?.Address))
                                contact.ElectronicAddresses.Email2 = new MapiContactElectronicAddress(m.secondaryEmailAddress.Address);

                            if (!string.IsNullOrEmpty(m.mobilePhone))
                                contact.Telephones.MobileTelephoneNumber = m.mobilePhone;

                            // Only the first business phone and the first postal address are kept,
                            // and that address is stored as the work address.
                            if (m.businessPhones != null && m.businessPhones.Any())
                                contact.Telephones.BusinessTelephoneNumber = m.businessPhones.First();

                            var a = m.postalAddresses?.FirstOrDefault();
                            if (a != null)
                            {
                                contact.PhysicalAddresses.WorkAddress = new MapiContactPhysicalAddress
                                {
                                    Street = a.street,
                                    City = a.city,
                                    StateOrProvince = a.state,
                                    PostalCode = a.postalCode,
                                    Country = a.countryOrRegion
                                };
                            }

                            contact.Save(path, Aspose.Email.Mapi.ContactSaveFormat.Msg);
                            logger.WriteLog($"[SUCCESS] Processed: {safeFileName}", 244, "ProcessFolderRecursiveForMsg");
                        }
                        catch (Exception cex)
                        {
                            // A failed contact is logged and skipped, so its progress update below
                            // does not run.
                            logger.WriteLog($"[ERROR] Failed for contact: {cex.Message}", 248, "ProcessFolderRecursiveForMsg");
                            continue;
                        }
                        try
                        {
                            // FileId shows the given name, else the surname, else the literal word
                            // contact.
                            m_fileProgressStatus.FileId = string.IsNullOrEmpty (m.givenName?.ToString()) ?
                                m.surname ?? "contact" : m.givenName.ToString();

                            // After each saved contact, UploadedBytes holds the folder's total
                            // contact count instead of the running count set above, and the same
                            // object is then added to history.
                            m_fileProgressStatus.UploadedBytes = contacts.Count.ToString();
                            fileProgressStatusService.Write(m_fileProgressStatus, false);
                            m_HistorySave.Add(m_fileProgressStatus);
                        }
                        catch (Exception pex) { }
                    }
                }

                // Child folders are fetched even after a demo break; if this fetch reports an
                // error, the children of this folder are skipped.
                List<GraphContactFolder> childFolders = objOper.GetContactFolders(ref error, user, folder.id);
                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog($"[API ERROR] Fetching child folders for {folder.displayName}: {error}", 266, "ProcessFolderRecursiveForMsg");
                    return;
                }

                if (childFolders != null && childFolders.Count > 0)
                {
                    // Each child nests under currentFolderPath, e.g.
                    // ContactBackup/Contacts/Family.
                    foreach (var id in childFolders)
                        await ProcessFolderRecursiveForMsg(id, currentFolderPath, user, logger);
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"[EXCEPTION] Processing folder {folder.displayName} for MSG: {ex.Message}", 278, "ProcessFolderRecursiveForMsg");
            }
        }
        /// <summary>
        /// Replaces each character other than ASCII letters, digits, whitespace, dash, underscore,
        /// parentheses and dot with an underscore, collapses runs of whitespace, trims, then cuts
        /// to 40 characters. For example, José O'Neil becomes Jos_ O_Neil. Null or empty input
        /// gives Unknown_Contact, and an all-whitespace name gives Contact.
        /// </summary>
        private string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Unknown_Contact";

            // 1. Remove characters that are invalid in file paths
            name = Regex.Replace(name, @"[^a-zA-Z0-9\s\-_().]", "_");

            // 2. Normalize multiple spaces/dashes
            name = Regex.Replace(name, @"\s+", " ").Trim();

            // 3. Prevent the "path too long" (Windows 260 char limit) error:
            if (name.Length > 40)
            {
                name = name.Substring(0, 40).Trim();
            }

            // 4. Ensure the name isn't empty
            if (string.IsNullOrEmpty(name)) return "Contact";

            return name;
        }
        /// <summary>
        /// Works like SanitizeFileName but with a 50-character cap; null or empty input gives
        /// ContactsFolder, and a name that ends up empty gives Folder.
        /// </summary>
        private string SanitizeFolderName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "ContactsFolder";

            // 1. Remove characters that are invalid in file system path
            foreach (char c in Path.GetInvalidPathChars())
            {
                name = name.Replace(c, '_');
            }

            // 2. Allow only letters, digits, spaces, dash, underscore
            name = Regex.Replace(name, @"[^a-zA-Z0-9\s\-_().]", "_");

            // 3. Replace multiple spaces with a single space
            name = Regex.Replace(name, @"\s+", " ").Trim();

            // 4. Safe length for Windows filesystem
            if (name.Length > 50)
                name = name.Substring(0, 50).Trim();

            // 5. Prevent empty folder names
            if (string.IsNullOrEmpty(name))
                name = "Folder";

            return name;
        }
        /// <summary>
        /// Exports only the selectivelist entries for this user that are selected and have a
        /// non-empty Paths, each looked up by its folderId and written into ContactBackup under
        /// SaveFolder. The recursion also walks each selected folder's children. A null
        /// selectivelist or any other exception is caught and logged.
        /// </summary>
        public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
        {
            try
            {
                var user = userInfo.UserId;
                string error = "";

                // Base Folder (e.g., C:\Users\...\TestUser\ContactBackup)
                if (!Directory.Exists(SaveFolder))
                    Directory.CreateDirectory(SaveFolder);

                string msgPath = Path.Combine(SaveFolder, "ContactBackup");
                if (!Directory.Exists(msgPath))
                    Directory.CreateDirectory(msgPath);

                // Checked once before progress starts and again before each selected folder, on
                // top of the per-contact checks in the recursion.
                if (m_stop || CheckUserStopStatus(user, logger)) return;

                // Start UI Progress
                fileProgressStatusService.Write(m_fileProgressStatus, true);

                ContactOprations objOper = new ContactOprations(m_objTokenHandler, logger, m_CExeHandler);

                // ---------------------------------------------------------
                // Filter: Only process items marked as "Selected"
                // ---------------------------------------------------------
                var selectedItems = selectivelist
                    .Where(a => a.Id == user && !string.IsNullOrEmpty(a.Paths) && a.isSelected)
                    .ToList();

                foreach (var item in selectedItems)
                {
                    if (m_stop || CheckUserStopStatus(user, logger)) break;

                    // For a named item this is the same directory the recursive call creates,
                    // because both sanitize item.Name.
                    string fname = SanitizeFolderName(item.Name ?? "ContactsFolder");
                    string folderPath = Path.Combine(msgPath, fname);
                    if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);

                    // "Contacts" is processed into msgPath/Contacts; the recursion walks its
                    // children under that directory.
                    if (item.Name != null && item.Name.Equals("Contacts", StringComparison.OrdinalIgnoreCase))
                    {
                        // Root level "Contacts"
                        // We pass msgPath as the base so it creates msgPath/Contacts/...
                        GraphContactFolder rootFolder = new GraphContactFolder
                        {
                            id = item.folderId,
                            displayName = item.Name
                        };
                        await ProcessFolderRecursiveForMsg(rootFolder, msgPath, user, logger);
                    }
                    else
                    {
                        // Sub-folders (e.g. Contacts/Selected_Sub)
                        GraphContactFolder subFolder = new GraphContactFolder
                        {
                            id = item.folderId,
                            displayName = item.Name
                        };
                        await ProcessFolderRecursiveForMsg(subFolder, msgPath, user, logger);
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.WriteLog($"[selectiveMailBoxPst Error]: {ex.Message}", 406, "selectiveMailBoxPst");
            }
        }
        /// <summary>
        /// Returns true once m_stop is set or the job status is Cancelled or paused. The first such
        /// status sets m_stop, records the user as paused in the mapping service with type
        /// selective, and writes User Stopped to the progress file. If the status read fails, the
        /// error is logged and the current m_stop is returned, so the export continues.
        /// </summary>
        private bool CheckUserStopStatus(string user, LogGenerator logger)
        {
            if (m_stop) return true;
            try
            {
                var status = m_objExecutionHandler.GetCurrentJobStatus();

                if (status == StatusEnum.Cancelled || status == StatusEnum.paused)
                {
                    m_stop = true;
                    logger.WriteLog("Stopped by user", 421, "CheckUserStopStatus");

                    // Uses m_jobid directly
                    objMappingService.UpdateStatus(m_jobid, user, TypeEnum.selective, StatusEnum.paused, "stopped by user");

                    m_fileProgressStatus.Status = "User Stopped";
                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"[Stop Check Error]: {ex.Message}", 430, "CheckUserStopStatus");
            }
            return m_stop;
        }
    }
}
