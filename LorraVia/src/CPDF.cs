/*
 * Exports a user's contacts to PDF files, one file per contact, in a directory tree under the
 * user's destination path. SaveMessage gets a token and then takes one of two routes. The full
 * route goes through ProcessDriveItems from the root Contacts folder. The selective route goes
 * through selectiveMailBoxPst over the folders chosen in selectivelist. Both routes end in
 * ProcessFolderRecursiveForPdf, which fetches a folder's contacts, filters them by creation date
 * when a range is set, and renders each contact as an HTML card that Aspose.Words saves as PDF,
 * before recursing into child folders. All steps share one FileProgressStatus record and the
 * m_stop flag, and SaveMessage must run first because it creates the execution handler that the
 * stop check queries.
 */
using Aspose.Email.Mapi;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LorraVia
{
    public class CPDF : IFileExtention
    {
        private TokkenHandler m_objTokenHandler;
        private LogGenerator m_objLogger;
        private CExecutionHandlerForBackend m_CExeHandler;
        /// <summary>
        /// One progress record is shared by every folder and contact of the run; each step changes
        /// its fields, writes it through fileProgressStatusService and adds it to the migration
        /// history.
        /// </summary>
        private FileProgressStatus m_fileProgressStatus;
        /// <summary>
        /// When true, each folder's contact loop ends after 100 exported contacts.
        /// </summary>
        private bool m_demo;
        /// <summary>
        /// Job identifier given to the execution handler and used when the stop check records the
        /// user's stopped status.
        /// </summary>
        public string m_jobid;
        private XmlUserMappingService objMappingService = new XmlUserMappingService();
        private XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        private XmlExecutionStatusService xmlService = new XmlExecutionStatusService();
        private CExecutionHandlerForBackend m_objExecutionHandler;
        /// <summary>
        /// Set only by CheckUserStopStatus and never cleared, so once a stop is seen every later
        /// check returns true without querying the job status again.
        /// </summary>
        private volatile bool m_stop;
        private MigrationHistoryService m_HistorySave;
        /// <summary>
        /// Optional creation-date range in dd-MM-yyyy form; contacts are filtered only when both
        /// values are non-empty, and a value that fails to parse leaves the list unfiltered.
        /// </summary>
        private string StartDate = string.Empty;
        private string enddate = string.Empty;
        private bool m_selective;
        /// <summary>
        /// Folder choices for the selective route; only entries whose Id equals the user id, with a
        /// non-empty Paths and isSelected set, are exported.
        /// </summary>
        public List<Items> selectivelist;

        /// <summary>
        /// Leaves StartDate and enddate empty, so no date filter is applied to contacts.
        /// </summary>
        public CPDF(TokkenHandler tokenHandler, LogGenerator logger, bool is_Bool, FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<Items> selectivelist)
        {
            m_objTokenHandler = tokenHandler;
            m_demo = is_Bool;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            m_jobid = Jobid;
            this.m_selective = selective;
            this.selectivelist = selectivelist;
            m_HistorySave = historySave;
        }

        /// <summary>
        /// Also takes the date range that ProcessFolderRecursiveForPdf uses to filter contacts by
        /// createdDateTime.
        /// </summary>
        public CPDF(TokkenHandler tokenHandler, LogGenerator logger, bool is_Bool, FileProgressStatus initialStatus, string Jobid,
            MigrationHistoryService historySave,bool selective,List<Items> selectivelist,string startdate,string enddate)
        {
            m_objTokenHandler = tokenHandler;
            m_demo = is_Bool;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            m_jobid = Jobid;
            m_HistorySave = historySave;
            this.StartDate = startdate;
            this.enddate = enddate;
            this.m_selective = selective;
            this.selectivelist = selectivelist;
        }




        // Save the user's contacts as PDF files
        public async void SaveMessage(User userInfo, LogGenerator logger)
        {
            // async void: callers cannot catch its exceptions, so it catches and logs its own.
            try
            {
            string errMsg = "";
            string user = userInfo.UserId;

            // Created here because CheckUserStopStatus reads it; if the public routes run without
            // SaveMessage having set it, the status query throws, the error is logged and the
            // check falls back to m_stop.
            m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobid);

            // A token error ends the run before any directory is created.
            string token = m_objTokenHandler.GetToken(ref errMsg);
            if (!string.IsNullOrEmpty(errMsg))
            {
                logger.WriteLog($"[Error]: {errMsg}", 74, "SaveMessage");
                return;
            }

            string fileEx = userInfo.fileExtension;
            // The output root is the destination path joined with the user name, or the
            // destination path itself when the name is null.
            string SaveFolder = Path.Combine(userInfo.DestinationPath, userInfo.UserName ?? "");
            // The selective route builds its own folder list from selectivelist and never reaches
            // the full walk below.
            if (m_selective)
            {
                await selectiveMailBoxPst(userInfo, SaveFolder, logger);
                return;
            }
            ContactOprations objContactOperations = new ContactOprations(m_objTokenHandler, logger, m_CExeHandler);
            // The walk starts at the default Contacts folder; the other folders are its child folders.
            List<GraphContactFolder> folders = new List<GraphContactFolder> { new GraphContactFolder { id = "contacts", displayName = "Contacts" } };
            if (!string.IsNullOrEmpty(errMsg))
            {
                logger.WriteLog($"[API Error]: {errMsg}", 93, "SaveMessage");
                return;
            }

            // Full export: only the root folder is passed, and its child folders are reached
            // through the recursion.
            await ProcessDriveItems(folders, token, user, SaveFolder, fileEx, logger);
            }
            catch (Exception ex)
            {
                logger.WriteLog("[EXCEPTION] SaveMessage failed: " + ex.Message, 100, "SaveMessage");
            }
        }

        // Process each contact folder into the backup folder
        public async Task ProcessDriveItems(List<GraphContactFolder> folders, string token, string user, string SaveFolder,
            string fileEx,LogGenerator  logger)
        {
            // SaveFolder and its ContactBackup sub-directory are created first; each exported
            // contact folder becomes a directory under ContactBackup.
            if (!Directory.Exists(SaveFolder))
                Directory.CreateDirectory(SaveFolder);

            string pdfPath = Path.Combine(SaveFolder, "ContactBackup");
            if (!Directory.Exists(pdfPath))
                Directory.CreateDirectory(pdfPath);

            foreach (var f in folders)
            {
                await ProcessFolderRecursiveForPdf(f, pdfPath, user, logger);
            }
            // Logged after the loop even when folders failed, because ProcessFolderRecursiveForPdf
            // catches and logs its own exceptions.
            logger.WriteLog($"[SUCCESS] MSGs saved at {pdfPath}", 122, "ProcessDriveItems");
        }

        #region ContactBackup

        /// <summary>
        /// Exports one contact folder and then, depth-first, each of its child folders. It creates
        /// a directory for the folder under parentFolderPath, fetches the contacts, applies the
        /// date filter and writes each contact as a PDF. A stop found in the contact loop returns
        /// at once, which also skips the sub-folders. An exception outside the per-contact handlers
        /// is logged and ends this folder and its sub-folders.
        /// </summary>
        private async Task ProcessFolderRecursiveForPdf(GraphContactFolder folder, string parentFolderPath, string user,
                                                        LogGenerator logger)
        {
            try
            {
                ContactOprations objContactOperations = new ContactOprations(m_objTokenHandler, logger, m_CExeHandler);

                // Safe folder name
                string folderDisplayName = folder.displayName ?? "Contacts";
                // Folder directories here use SanitizeFileName, so their names are cut at 40
                // characters, and a null display name becomes Contacts.
                string safeFolderName = SanitizeFileName(folderDisplayName);

                string currentFolderPath = Path.Combine(parentFolderPath, safeFolderName);
                if (!Directory.Exists(currentFolderPath))
                    Directory.CreateDirectory(currentFolderPath);

                // ========== FETCH contacts ==========
                string errMsg = "";
                // An error is only logged; a null or empty list writes no PDFs, but the method
                // still goes on to the sub-folder fetch.
                List<Contact> contacts = objContactOperations.GetContactItemsList(ref errMsg,user, folder.id);
                if (!string.IsNullOrEmpty(errMsg))
                    logger.WriteLog($"[API ERROR] Fetching contacts of {folder.displayName}: {errMsg}", 148, "ProcessFolderRecursiveForMsg");

                // The filter runs only when there are contacts and both range values are set;
                // otherwise every fetched contact is exported.
                if (contacts != null && contacts.Count > 0 &&
    !string.IsNullOrEmpty(StartDate) && !string.IsNullOrEmpty(enddate))
                {
                    string sd = StartDate.Trim();
                    string ed = enddate.Trim();

                    if (!string.IsNullOrEmpty(sd) && !string.IsNullOrEmpty(ed))
                    {
                        try
                        {
                            DateTime startdatea = DateTime.ParseExact(sd, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                            DateTime enddatea = DateTime.ParseExact(ed, "dd-MM-yyyy", CultureInfo.InvariantCulture);

                            // Moves the end to the last tick of the end day (23:59:59.9999999), so
                            // contacts created at any time on that day are kept, while the start
                            // stays at midnight.
                            enddatea = enddatea.AddDays(1).AddTicks(-1);

                            contacts = contacts
                                .Where(x => x.createdDateTime >= startdatea &&
                                            x.createdDateTime <= enddatea)
                                .ToList();
                        }
                        catch (Exception ex)
                        {
                            // A value in any other form, for example with slashes instead of
                            // dashes, throws in ParseExact; the error is logged and the unfiltered
                            // list is kept.
                            logger?.WriteLog($"[Date Parse Error]: {ex.Message}", 164, "ProcessFolderRecursiveForMsg");
                        }
                    }
                }
                int fileCount = 0;
                // FileSize holds this folder's contact count after filtering, as text, and each
                // folder overwrites it.
                m_fileProgressStatus.FileSize = (contacts?.Count ?? 0).ToString();
                if (contacts != null)
                {
                    foreach (var c in contacts)
                    {
                        try
                        {
                            // Checked before every contact; returning here ends this folder,
                            // including its sub-folders.
                            if (m_stop || CheckUserStopStatus(user, logger))
                                return;

                            fileCount++;
                            // The record is written before UploadedBytes changes, so the written
                            // value is the count left by the previous contact.
                            fileProgressStatusService.Write(m_fileProgressStatus, true);
                            m_fileProgressStatus.UploadedBytes = fileCount.ToString();
                            // fileCount is local to each folder, so in demo mode the 101st contact
                            // of a folder ends that folder's loop with 100 exported, and the walk
                            // moves on to the folder's sub-folders.
                            if (m_demo && fileCount > 100)
                            {
                                fileProgressStatusService.Write(m_fileProgressStatus, false);
                                m_HistorySave.Add(m_fileProgressStatus);
                                break;
                            }
                            // A null display name is replaced by given name and surname; an empty
                            // one stays empty and SanitizeFileName turns it into Unknown_Contact.
                            string displayName = c.displayName ?? $"{c.givenName} {c.surname}".Trim();
                            string safeName = SanitizeFileName(displayName);

                            if (string.IsNullOrEmpty(safeName))
                                safeName = $"Contact";

                            // Four characters of a new GUID keep contacts with the same sanitized
                            // name apart; while the path exists, new GUID pieces with a rising
                            // counter are tried, e.g. Contact_xxxx_1.pdf, then Contact_yyyy_2.pdf.
                            string filePath = Path.Combine(currentFolderPath, $"{safeName}_{Guid.NewGuid().ToString().Substring(0, 4)}.pdf");

                            int count = 1;
                            while (File.Exists(filePath))
                            {
                                filePath = Path.Combine(currentFolderPath, $"{safeName}_{Guid.NewGuid().ToString().Substring(0, 4)}_{count}.pdf");
                                count++;
                            }

                            // -----------------------------------------------------
                            // SAFE PROPERTY EXTRACTION (all fields)
                            // -----------------------------------------------------
                            string givenName = c.givenName ?? "";
                            string surname = c.surname ?? "";
                            string primaryEmail = c.primaryEmailAddress?.Address ?? "";
                            string secondaryEmail = c.secondaryEmailAddress?.Address ?? "";
                            string mobilePhone = c.mobilePhone ?? "";
                            // Only the first business phone and the first postal address go into
                            // the card, and every missing part becomes an empty string.
                            string businessPhone = c.businessPhones?.Any() == true ? c.businessPhones.First() : "";

                            var addr = c.postalAddresses?.FirstOrDefault();
                            // The parts are joined with fixed separators, so null parts of an
                            // address leave gaps such as ", , " in the text.
                            string address = addr != null
                                ? $"{addr.street}, {addr.city}, {addr.state} {addr.postalCode}, {addr.countryOrRegion}"
                                : "";

                            // -----------------------------------------------------
                            // CREATE HTML FOR ASPOSE PDF
                            // -----------------------------------------------------
                            string html = $@"
                     <html>
                     <head>
                         <style>
                             body {{ font-family: Arial, sans-serif; margin: 30px; color: #333; }}
                             .contact-card {{ border: 1px solid #dcdcdc; border-radius: 8px; padding: 25px; max-width: 650px; margin: auto; background: #ffffff; box-shadow: 0 2px 4px rgba(0,0,0,0.1); }}
                             h2 {{ color: #0056b3; border-bottom: 2px solid #0056b3; padding-bottom: 8px; margin-top: 0; }}
                             .field {{ margin-bottom: 12px; font-size: 14px; }}
                             .label {{ font-weight: bold; width: 160px; display: inline-block; color: #555; }}
                         </style>
                     </head>
                     <body>
                         <div class='contact-card'>
                             <h2>{displayName}</h2>
                             <div class='field'><span class='label'>First Name:</span> {givenName}</div>
                             <div class='field'><span class='label'>Last Name:</span> {surname}</div>
                             <div class='field'><span class='label'>Primary Email:</span> {primaryEmail}</div>
                             <div class='field'><span class='label'>Secondary Email:</span> {secondaryEmail}</div>
                             <div class='field'><span class='label'>Mobile Phone:</span> {mobilePhone}</div>
                             <div class='field'><span class='label'>Business Phone:</span> {businessPhone}</div>
                             <div class='field'><span class='label'>Address:</span> {address}</div>
                         </div>
                     </body>
                     </html>";

                            using MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(html));
                            // Aspose.Words reads the HTML card from the UTF-8 stream, and the
                            // document is then saved as PDF at filePath.
                            Aspose.Words.Document doc = new Aspose.Words.Document(stream);
                            doc.Save(filePath, Aspose.Words.SaveFormat.Pdf);

                            logger.WriteLog($"[SUCCESS] Saved Contact PDF: {filePath}", 254, "ProcessFolderRecursiveForMsg");
                        }
                        catch (Exception exItem)
                        {
                            // A failed contact is logged and skipped; continue also skips the
                            // progress update below, so only exported contacts are added to the
                            // history.
                            logger.WriteLog($"[ERROR] Failed for contact: {exItem.Message}", 258, "ProcessFolderRecursiveForMsg");
                            continue;
                        }

                        try
                        {
                            // After each exported contact the record names it by given name, else
                            // surname, else contact. It is then written and added to the history,
                            // and errors here are ignored so they cannot stop the export.
                            m_fileProgressStatus.FileId = string.IsNullOrEmpty(c.givenName?.ToString()) ? (c.surname ?? "contact") : c.givenName.ToString();
                            m_fileProgressStatus.UploadedBytes = contacts.Count.ToString();
                            fileProgressStatusService.Write(m_fileProgressStatus, false);
                            m_HistorySave.Add(m_fileProgressStatus);
                        }
                        catch (Exception)
                        {
                        }

                    }
                }

                // ========== SUB-FOLDERS ==========
                List<GraphContactFolder> childFolders = objContactOperations.GetContactFolders(ref errMsg, user, folder.id);

                // errMsg is shared with the contact fetch above, so an error from that call also
                // stops sub-folders from being processed.
                if (!string.IsNullOrEmpty(errMsg))
                {
                    logger.WriteLog($"[API ERROR] Fetching child folders for {folder.displayName}: {errMsg}", 276, "ProcessFolderRecursiveForMsg");
                }
                else if (childFolders != null && childFolders.Count > 0)
                {
                    foreach (var child in childFolders)
                    {
                        // Children are written inside this folder's directory, so the output
                        // mirrors the mailbox folder nesting.
                        await ProcessFolderRecursiveForPdf(child, currentFolderPath, user, logger);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"[EXCEPTION] Processing folder {folder.displayName} for PDF: {ex.Message}", 288, "ProcessFolderRecursiveForMsg");
            }
        }

        #endregion

        #region Helpers

        // ============================================
        // Safe File Name
        // ============================================
        private string SanitizeFileName(string name)
        {
            // Replaces every character that is not an ASCII letter, digit, whitespace, dash,
            // underscore, parenthesis or dot with an underscore, collapses whitespace runs to one
            // space, trims, and keeps at most 40 characters; for example "Sales: Team  A" becomes
            // "Sales_ Team A". Non-ASCII letters are replaced too.
            if (string.IsNullOrEmpty(name))
                return "Unknown_Contact";

            // Remove all invalid file chars
            name = Regex.Replace(name, @"[^a-zA-Z0-9\s\-_().]", "_");

            // Remove excessive spaces
            name = Regex.Replace(name, @"\s+", " ").Trim();

            // Limit contact name to 40 chars (enough)
            if (name.Length > 40)
                name = name.Substring(0, 40).Trim();

            // Reached only for a whitespace-only name, which trims to empty.
            if (string.IsNullOrEmpty(name))
                name = "Contact";

            return name;
        }

        /// <summary>
        /// Applies the same rules as SanitizeFileName, but with a 50-character limit and the
        /// fallbacks ContactsFolder for null or empty input and Folder for whitespace-only input.
        /// Path.GetInvalidPathChars is replaced first, and the character-class regex then covers
        /// any character it leaves.
        /// </summary>
        private string SanitizeFolderName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "ContactsFolder";

            // Remove all invalid characters
            foreach (var c in Path.GetInvalidPathChars())
                name = name.Replace(c, '_');

            name = Regex.Replace(name, @"[^a-zA-Z0-9\s\-_().]", "_");
            name = Regex.Replace(name, @"\s+", " ").Trim();

            // Limit folder name length
            if (name.Length > 50)
                name = name.Substring(0, 50).Trim();

            if (string.IsNullOrEmpty(name))
                name = "Folder";

            return name;
        }
        #endregion

        #region selectiveMailbox
        /// <summary>
        /// Exports only the folders picked for this user in selectivelist. Each selected folder is
        /// exported by ProcessFolderRecursiveForPdf from its folderId and brings its child folders
        /// with it. The stop check runs once before any work and again before each folder, and any
        /// exception is logged and ends the selective export.
        /// </summary>
        public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
        {
            try
            {
                string user = userInfo.UserId;
                string errMsg = "";
                if (!Directory.Exists(SaveFolder))
                    Directory.CreateDirectory(SaveFolder);
                string pdfPath = Path.Combine(SaveFolder, "ContactBackup");
                if (!Directory.Exists(pdfPath))
                    Directory.CreateDirectory(pdfPath);
                // Stops before anything is marked as in progress.
                if (m_stop || CheckUserStopStatus(user, logger))
                    return;
                // Marks the run as in progress once, before any folder; the per-contact writes in
                // ProcessFolderRecursiveForPdf follow.
                fileProgressStatusService.Write(m_fileProgressStatus, true);
                ContactOprations objContactOperations = new ContactOprations(m_objTokenHandler, logger, m_CExeHandler);
                // A null selectivelist makes Where throw; the exception is caught and logged
                // below, and no folder is exported.
                List<Items> selectedFolders = selectivelist
    .Where(p => p.Id == user &&
                !string.IsNullOrEmpty(p.Paths) &&
                p.isSelected)
    .ToList();

                foreach (Items folder in selectedFolders)
                {
                    if (m_stop || CheckUserStopStatus(user, logger))
                        return;

                    string folderName = SanitizeFolderName(folder.Name ?? "ContactsFolder");
                    string currentFolderPath = Path.Combine(pdfPath, folderName);
                    if (!Directory.Exists(currentFolderPath))
                        Directory.CreateDirectory(currentFolderPath);

                    // A selected folder named "Contacts", matched without regard to case, is
                    // written under ContactBackup with its child folders, by the recursion.
                    if (folder.Name != null && folder.Name.Equals("Contacts", StringComparison.OrdinalIgnoreCase))
                    {
                        GraphContactFolder f = new GraphContactFolder
                        {
                            id = folder.folderId,
                            displayName = folder.Name
                        };

                        // The selected folder itself is written under ContactBackup, using its
                        // display name sanitized by SanitizeFileName, while currentFolderPath
                        // above uses SanitizeFolderName. The two names may differ.
                        await ProcessFolderRecursiveForPdf(f, pdfPath, user, logger);
                    }
                    else
                    {
                        GraphContactFolder f = new GraphContactFolder
                        {
                            id = folder.folderId,
                            displayName = folder.Name
                        };

                        // Any other selected folder is exported the same way, from its folderId,
                        // together with its child folders.
                        await ProcessFolderRecursiveForPdf(f, pdfPath, user, logger);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[selectiveMailBoxPst Error]: {ex.Message}", 416, "selectiveMailBoxPst");
            }
        }
        #endregion

        #region CheckUserForStop
        /// <summary>
        /// Returns true once the job should stop. It answers from m_stop when the flag is already
        /// set, and otherwise asks the execution handler for the job status. An UnAuthorized or
        /// StoppedByUser status sets m_stop, records the user as stopped in the mapping service and
        /// writes the progress record with status User Stopped.
        /// </summary>
        private bool CheckUserStopStatus(string user, LogGenerator logger)
        {
            if (m_stop)
                return true;

            try
            {
                StatusEnum st = m_objExecutionHandler.GetCurrentJobStatus();
                if (st == StatusEnum.UnAuthorized ||
                    st == StatusEnum.StoppedByUser)
                {
                    m_stop = true;

                    logger.WriteLog("Stopped by user", 431, "CheckUserStopStatus");
                    // Recorded with TypeEnum.Outlook and StatusEnum.StoppedByUser for both
                    // statuses, including UnAuthorized.
                    objMappingService.UpdateStatus(
                        m_jobid,
                        user,
                        TypeEnum.Outlook,
                        StatusEnum.StoppedByUser,
                        "stopped by user"
                    );

                    m_fileProgressStatus.Status = "User Stopped";
                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                    return true;
                }
            }
            catch (Exception chkEx)
            {
                logger.WriteLog($"[Stop Check Error]: {chkEx.Message}", 440, "CheckUserStopStatus");
            }

            // Reached for any other status or after a failed query; the result is then whatever
            // m_stop holds.
            return m_stop;
        }
        #endregion
    }

}
