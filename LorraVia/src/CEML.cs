/*
 * Exports a user's mailbox contacts to vCard (.vcf) files on disk. SaveMessage fetches a token and
 * builds the destination path, then either walks from the default Contacts folder through
 * ProcessDriveItems or exports only the user's selected folders through selectiveMailBoxPst. Both
 * routes end in ProcessFolderRecursiveForVcf, which fetches a folder's contacts, can filter them
 * by creation date, saves each as a MapiContact vCard, records progress and history, then descends
 * into child folders. The progress record, the stop flag and the execution handler that
 * SaveMessage creates are shared by every step, and CheckUserStopStatus polls that handler between
 * contacts.
 */
using Aspose.Email.Mapi;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LorraVia
{
    /// <summary>
    /// One instance carries a single job id, progress record and stop flag for its whole run, so
    /// its progress and history entries all go to that one record.
    /// </summary>
    public class CEML: IFileExtention
    {
        /// <summary>
        /// Used only when a user stop is detected, to mark this job and user as UserStopped.
        /// </summary>
        XmlUserMappingService objMappingService = new XmlUserMappingService();
        /// <summary>
        /// Persists m_fileProgressStatus each time the export loop updates it.
        /// </summary>
        XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        XmlExecutionStatusService xmlService = new XmlExecutionStatusService();
        private TokkenHandler m_objTokenHandler;
        private LogGenerator m_objLogger;
        private CExecutionHandlerForBackend m_CExeHandler;
        /// <summary>
        /// Created in SaveMessage and polled by CheckUserStopStatus; if the processing methods run
        /// before SaveMessage has set it, the stop check's call throws, is logged, and the current
        /// m_stop value is returned.
        /// </summary>
        private CExecutionHandlerForBackend m_objExecutionHandler;
        /// <summary>
        /// Volatile so a stop seen by one call is seen by later ones; once set to true it is never
        /// reset here, so the instance stops for good.
        /// </summary>
        private volatile bool m_stop = false;
        FileProgressStatus m_fileProgressStatus;
        /// <summary>
        /// Demo mode caps export at 100 contacts per folder walk.
        /// </summary>
        bool m_demo = false;
        public string m_jobid;
        private MigrationHistoryService m_HistorySave;
        /// <summary>
        /// Chooses between exporting all contact folders and exporting only items from
        /// selectivelist.
        /// </summary>
        private bool m_selective;
        /// <summary>
        /// Only entries whose Id equals the user id, that are selected and have a non-empty Paths
        /// value are exported.
        /// </summary>
        public List<Items> selectivelist;
        /// <summary>
        /// Both dates are parsed as dd-MM-yyyy at filter time; if either is empty no date filtering
        /// happens.
        /// </summary>
        string StartDate = string.Empty;
        string enddate = string.Empty;

        /// <summary>
        /// Without a start and end date, the date filter in ProcessFolderRecursiveForVcf stays off
        /// because both strings remain empty.
        /// </summary>
        public CEML(TokkenHandler tokenHandler, LogGenerator logger, bool is_Bool, FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<Items> selectivelist)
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
        /// Dates are stored as given; they are trimmed and parsed later for each folder.
        /// </summary>
        public CEML(TokkenHandler tokenHandler, LogGenerator logger, bool is_Bool, FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<Items> selectivelist, string startdate, string enddate)
        {
            m_objTokenHandler = tokenHandler;
            m_demo = is_Bool;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            m_jobid = Jobid;
            m_HistorySave = historySave;
            this.StartDate = startdate;
            this.enddate = enddate;
            m_selective = selective;
            this.selectivelist = selectivelist;
        }

        /// <summary>
        /// Being async void, callers cannot await this or catch its exceptions, so it catches and
        /// logs its own.
        /// </summary>
        public async void SaveMessage(User userInfo, LogGenerator logger)
        {
            try
            {
            var errmessage = "";
            var user = userInfo.UserId;

            // A fresh handler per call, tied to m_jobid, so stop checks read this job's current
            // status.
            m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobid);

            // Token failure is reported through errmessage rather than an exception; a non-empty
            // message ends the run before any folder is touched.
            var token = m_objTokenHandler.GetToken(ref errmessage);
            if (!string.IsNullOrEmpty(errmessage))
            {
                logger.WriteLog("[Error]: " + errmessage, 77, "SaveMessage");
                return;
            }
            string fileEx = userInfo.fileExtension;
            // A null user name combines with an empty string, so files then go straight under
            // DestinationPath.
            var destinationpath = Path.Combine(userInfo.DestinationPath, userInfo.UserName ?? "");
            if (!m_selective)
            {
                ContactOprations objContact = new ContactOprations(m_objTokenHandler, logger, m_CExeHandler);
                // The walk starts at the default Contacts folder; the other folders are its child folders.
                var drives = new List<GraphContactFolder> { new GraphContactFolder { id = "contacts", displayName = "Contacts" } };
                if (!string.IsNullOrEmpty(errmessage))
                {
                    logger.WriteLog("[API Error]: " + errmessage, 96, "SaveMessage");
                    return;
                }

                // Awaited, so any exception raised there is caught by the handler below rather
                // than lost by the async void method.
                await ProcessDriveItems(drives, token, user, destinationpath, fileEx, logger);
            }
            else
            {
                // The selective route uses the same destination but ignores the default Contacts
                // start folder.
                await selectiveMailBoxPst(userInfo, destinationpath, logger);
                return;
            }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the caller gets no signal that the export failed.
                logger.WriteLog("[EXCEPTION] SaveMessage failed: " + ex.Message, 117, "SaveMessage");
            }
        }

        public async Task ProcessDriveItems(List<GraphContactFolder> folders, string token, string user, string SaveFolder, string fileEx, LogGenerator logger)
        {
            if (!Directory.Exists(SaveFolder)) Directory.CreateDirectory(SaveFolder);

            // Subfolder for contact backups
            string vcfPath = Path.Combine(SaveFolder, "ContactBackup");
            if (!Directory.Exists(vcfPath)) Directory.CreateDirectory(vcfPath);

            // Folders run one after another; each awaits its whole subtree before the next starts.
            foreach (var f in folders)
            {
                await ProcessFolderRecursiveForVcf(f, vcfPath, user, logger);
            }

            // Logged after the loop even when folders failed, because the recursion catches and
            // logs its own errors.
            logger.WriteLog("[SUCCESS] MSGs saved at " + vcfPath, 125, "ProcessDriveItems");
        }


        /// <summary>
        /// Folder Recursive for Vcf
        /// </summary>
        private async Task ProcessFolderRecursiveForVcf(GraphContactFolder folder, string parentFolderPath, string user, LogGenerator logger)
        {
            try
            {
                // A new ContactOprations is built for each folder visited.
                var objContactOperations = new ContactOprations(m_objTokenHandler, logger, m_CExeHandler);
                // Sanitize folder name
                string folderName = folder.displayName ?? "Contacts";
                string safeFolderName = SanitizeFolderName(folderName);

                // Create folder path
                string folderPath = Path.Combine(parentFolderPath, safeFolderName);
                if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);

                string errMsg = "";
                // Get contacts in folder
                List<Contact> contacts = objContactOperations.GetContactItemsList(ref errMsg, user, folder.id);
                if (!string.IsNullOrEmpty(errMsg))
                    logger.WriteLog($"[API ERROR] Fetching contacts of {folder.displayName}: {errMsg}", 162, "ProcessFolderRecursiveForMsg");
                // Date filter start
                if (contacts != null && contacts.Count > 0 && !string.IsNullOrEmpty(StartDate) && !string.IsNullOrEmpty(enddate))
                {
                    string startDateString = StartDate.Trim();
                    string endDateString = enddate.Trim();

                    // Whitespace-only dates become empty after Trim and skip the filter.
                    if (!string.IsNullOrEmpty(startDateString) && !string.IsNullOrEmpty(endDateString))
                    {
                        try
                        {
                            var startdatea = DateTime.ParseExact(startDateString, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

                            // Midnight of the end day plus one day minus one tick gives
                            // 23:59:59.9999999 of that day, so contacts created anytime on the end
                            // day are kept.
                            var enddatea = DateTime.ParseExact(endDateString, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture)
                                .AddDays(1).AddTicks(-1);

                            contacts = contacts
                                .Where(x => x.createdDateTime >= startdatea && x.createdDateTime <= enddatea)
                                .ToList();
                        }
                        catch (Exception ex)
                        {
                            logger?.WriteLog($"[Date Parse Error]: {ex.Message}", 167, "ProcessFolderRecursiveForMsg");
                        }
                    }
                }
                //  Date filter end

                int uploadcount = 0;
                // Holds the number of contacts as text, 0 when the fetch returned null.
                m_fileProgressStatus.FileSize = ((contacts?.Count) ?? 0).ToString();

                if (contacts != null)
                {
                    foreach (var c in contacts)
                    {
                        try
                        {
                            // Checked before each contact; returning here also skips this folder's
                            // child folders.
                            if (m_stop || CheckUserStopStatus(user, logger)) return;
                            uploadcount++;
                            fileProgressStatusService.Write(m_fileProgressStatus, true);
                            // Holds the running contact count as text, so after three contacts it
                            // is "3".
                            m_fileProgressStatus.UploadedBytes = Convert.ToString(uploadcount);
                            // The 101st contact triggers a final progress write and history entry,
                            // then the loop ends; child folders are still walked afterwards.
                            if (m_demo && uploadcount > 100)
                            {
                                fileProgressStatusService.Write(m_fileProgressStatus, false);
                                m_HistorySave.Add(m_fileProgressStatus);
                                break;
                            }

                            // Only a null display name falls back to given name and surname; if
                            // both are null the trimmed result is empty and SanitizeFileName
                            // returns "Unknown_Contact".
                            string displayName = c.displayName ?? (c.givenName + " " + c.surname).Trim();
                            string safeFileName = SanitizeFileName(displayName);

                            // Four hex characters of a new GUID (65,536 possible values) keep
                            // contacts with the same sanitized name from overwriting each other,
                            // giving e.g. "<name>_a1b2.vcf".
                            string saveFilePath = Path.Combine(
                                folderPath,
                                $"{safeFileName}_{Guid.NewGuid().ToString().Substring(0, 4)}.vcf"
                            );


                            // The constructor takes given name, surname and primary address; the
                            // fields set below fill in the rest of the vCard.
                            Aspose.Email.Mapi.MapiContact contact = new Aspose.Email.Mapi.MapiContact(c.givenName, c.surname, c.primaryEmailAddress?.Address);

                            if (contact.NameInfo != null)
                                contact.NameInfo.DisplayName = displayName;
                            
                            if (!string.IsNullOrEmpty(c.primaryEmailAddress?.Address))
                                contact.ElectronicAddresses.Email1 = new Aspose.Email.Mapi.MapiContactElectronicAddress(c.primaryEmailAddress.Address);

                            if (!string.IsNullOrEmpty(c.secondaryEmailAddress?.Address))
                                contact.ElectronicAddresses.Email2 = new Aspose.Email.Mapi.MapiContactElectronicAddress(c.secondaryEmailAddress.Address);

                            if (!string.IsNullOrEmpty(c.mobilePhone))
                                contact.Telephones.MobileTelephoneNumber = c.mobilePhone;

                            // Only the first business phone number is kept.
                            if (c.businessPhones != null && c.businessPhones.Any())
                                contact.Telephones.BusinessTelephoneNumber = c.businessPhones?.FirstOrDefault();

                            // Only the first postal address is exported, and it is stored as the
                            // work address.
                            var address = c.postalAddresses?.FirstOrDefault();
                            if (address != null)
                            {
                                contact.PhysicalAddresses.WorkAddress = new Aspose.Email.Mapi.MapiContactPhysicalAddress
                                {
                                    Street = address.street,
                                    City = address.city,
                                    StateOrProvince = address.state,
                                    PostalCode = address.postalCode,
                                    Country = address.countryOrRegion
                                };
                            }

                            // Save as VCF
                            contact.Save(saveFilePath, Aspose.Email.Mapi.ContactSaveFormat.VCard);

                            logger.WriteLog($"[SUCCESS] Processed Contact as VCF: {safeFileName}", 242, "ProcessFolderRecursiveForMsg");

                            logger.WriteLog($"[SUCCESS] Processed as EML: {safeFileName}", 244, "ProcessFolderRecursiveForMsg");

                        }
                        catch (Exception exContact)
                        {
                            // The failed contact skips the progress and history update below, and
                            // the loop moves to the next contact.
                            logger.WriteLog($"[ERROR] Failed for contact: {exContact.Message}", 248, "ProcessFolderRecursiveForMsg");
                            continue;
                        }
                        try
                        {
                            // Progress shows the given name, else the surname, else "contact".
                            m_fileProgressStatus.FileId = (string.IsNullOrEmpty(c.givenName?.ToString())) ? c.surname ?? "contact" : c.givenName.ToString();
                            // After each saved contact this sets the uploaded value to the
                            // folder's full contact count, replacing the running count set above.
                            m_fileProgressStatus.UploadedBytes = (contacts.Count).ToString();
                            fileProgressStatusService.Write(m_fileProgressStatus, false);
                            // One history entry is added per successfully saved contact.
                            m_HistorySave.Add(m_fileProgressStatus);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                // Recursively process child folders
                var childFolders = objContactOperations.GetContactFolders(ref errMsg, user, folder.id);
                if (!string.IsNullOrEmpty(errMsg))
                {
                    logger.WriteLog($"[API ERROR] Fetching child folders for {folder.displayName}: {errMsg}", 266, "ProcessFolderRecursiveForMsg");
                    return;
                }
                if (childFolders != null && childFolders.Count > 0)
                {
                    // Children are saved inside this folder's path, so the disk tree mirrors the
                    // mailbox folder tree, depth first.
                    foreach (var child in childFolders)
                        await ProcessFolderRecursiveForVcf(child, folderPath, user, logger);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends this folder and its subtree only; the caller goes on with the
                // next sibling folder.
                logger.WriteLog($"[EXCEPTION] Processing folder {folder.displayName} for MSG: {ex.Message}", 278, "ProcessFolderRecursiveForMsg");
            }
        }

        private string SanitizeFileName(string name)
        {
            // Null or empty names, including an empty display name, give "Unknown_Contact".
            if (string.IsNullOrEmpty(name)) return "Unknown_Contact";

            // Remove invalid filesystem + emoji characters
            name = Regex.Replace(name, @"[^a-zA-Z0-9\s\-_().]", "_");

            // Replace multiple spaces with single
            name = Regex.Replace(name, @"\s+", " ").Trim();

            // Limit length (Windows path limit)
            if (name.Length > 40)
                name = name.Substring(0, 40).Trim();

            // Just in case name becomes empty
            if (string.IsNullOrEmpty(name))
                name = "Contact";

            return name;
        }
        private string SanitizeFolderName(string name)
        {
            // Null or empty names give "ContactsFolder".
            if (string.IsNullOrEmpty(name))
                return "ContactsFolder";

            // Remove invalid Windows path characters
            foreach (char c in Path.GetInvalidPathChars())
                name = name.Replace(c, '_');

            // Remove emoji and special characters
            name = Regex.Replace(name, @"[^a-zA-Z0-9\s\-_().]", "_");

            // Replace multiple spaces with single
            name = Regex.Replace(name, @"\s+", " ").Trim();

            // Limit folder name length
            if (name.Length > 50)
                name = name.Substring(0, 50).Trim();

            // Ensure result is not empty
            if (string.IsNullOrEmpty(name))
                name = "Folder";

            return name;
        }
        /// <summary>
        /// SelectiveMailBox Pst
        /// </summary>
        public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
        {
            var errmessage = "";
            var user = userInfo.UserId;
            try
            {
                // Ensure save directory exists
                if (!Directory.Exists(SaveFolder))
                    Directory.CreateDirectory(SaveFolder);

                // Subfolder for contact backups
                string vcfPath = Path.Combine(SaveFolder, "ContactBackup");
                if (!Directory.Exists(vcfPath)) Directory.CreateDirectory(vcfPath);

                // Checked once before any item so a job already stopped creates nothing beyond the
                // backup folder.
                if (m_stop || CheckUserStopStatus(user, logger)) return;

                // The progress record is written before the first selected item runs.
                fileProgressStatusService.Write(m_fileProgressStatus, true);
                ContactOprations objContact = new ContactOprations(m_objTokenHandler, logger, m_CExeHandler);

                // Select only those items that are relevant for this user
                var filteredItems = selectivelist.Where(x => x.Id == user && !string.IsNullOrEmpty(x.Paths) && x.isSelected).ToList();

                foreach (var item in filteredItems)
                {
                    // Checked again before each item, so a stop also ends the remaining items.
                    if (m_stop || CheckUserStopStatus(user, logger)) return;

                    // Determine save folder
                    string safeFolderName = SanitizeFolderName(item.Name ?? "ContactsFolder");  // because this item has emojis
                    // This folder is created even for non-Contacts items, whose contacts are
                    // written to vcfPath/<sanitized name> by the recursion instead.
                    string folderPath = Path.Combine(vcfPath, safeFolderName);
                    if (!Directory.Exists(folderPath))
                        Directory.CreateDirectory(folderPath);

                    // Process root Contacts recursively
                    if (item.Name != null && item.Name.Equals("Contacts", StringComparison.OrdinalIgnoreCase))
                    {
                        var contactsFolder = new GraphContactFolder
                        {
                            id = item.folderId,
                            displayName = item.Name
                        };
                        // The recursion also walks the children of the Contacts folder.
                        await ProcessFolderRecursiveForVcf(contactsFolder, vcfPath, user, logger);
                    }
                    else
                    {
                        // Call the core function
                        var subFolder = new GraphContactFolder
                        {
                            id = item.folderId,
                            displayName = item.Name
                        };
                        // Same call as the Contacts branch; either way the recursion creates
                        // vcfPath/<sanitized display name> and walks its child folders.
                        await ProcessFolderRecursiveForVcf(subFolder, vcfPath, user, logger);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining selected items; it is logged, not rethrown.
                logger?.WriteLog($"[selectiveMailBoxPst Error]: {ex.Message}", 406, "selectiveMailBoxPst");
            }
        }
        /// <summary>
        /// Returns true when this instance has already stopped or the job's current status is
        /// Stopped or UserStopped.
        /// </summary>
        private bool CheckUserStopStatus(string user, LogGenerator logger)
        {
            // Once stopped, later calls return at once, so the stop is logged and recorded just
            // once.
            if (m_stop) return true;

            try
            {
                var status = m_objExecutionHandler.GetCurrentJobStatus();
                if (status == StatusEnum.Stopped || status == StatusEnum.UserStopped)
                {
                    m_stop = true;
                    logger.WriteLog("Stopped by user", 421, "CheckUserStopStatus");
                    // Records the stop in the user mapping, then marks the progress record "User
                    // Stopped" and writes it.
                    objMappingService.UpdateStatus(m_jobid, user, TypeEnum.Manage, StatusEnum.UserStopped, $"stopped by user");
                    m_fileProgressStatus.Status = "User Stopped";
                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A failed status query is logged and treated as not stopped unless m_stop is
                // already set.
                logger.WriteLog($"[Stop Check Error]: {ex.Message}", 430, "CheckUserStopStatus");
            }

            return m_stop;
        }
    }
}
