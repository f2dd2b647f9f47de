/*
 * Backs up one user's mailbox to .eml files on disk under a per-user Mailbackup folder. In
 * selective mode it walks only the folders picked in the selective list; otherwise it walks every
 * folder from the mail API, recursing into subfolders in both cases. For each folder it fetches
 * the messages and, when both dates are set, keeps only those created in the dd-MM-yyyy range. In
 * incremental mode it skips messages already in the per-user SQLite metadata database. It then
 * downloads each MIME body, saves it under a free file name and records it. One shared
 * FileProgressStatus object is changed and rewritten as work moves on, and a history entry is
 * added per folder, while a stop flag latched from the job status is checked before each folder
 * and message.
 */
using Aspose.Email;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace LorraVia
{
    /// <summary>
    /// Holds the settings of one backup job; both constructors store the same services, and only
    /// the second sets the date range and incremental mode.
    /// </summary>
    public class MailEml : IFileExtention
    {
        XmlUserMappingService objMappingService = new XmlUserMappingService();
        XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        /// <summary>
        /// m_objExecutionHandler is built for this job id in both constructors and is what
        /// CheckUserStopStatus polls for Stopped or Cancelled.
        /// </summary>
        CExecutionHandlerForBackend m_objExecutionHandler, m_CExeHandler;
        XmlExecutionStatusService xmlService = new XmlExecutionStatusService();
        MigrationHistoryService m_HistorySave;

        TokkenHandler m_objTokenHandler;
        LogGenerator m_objLogger;
        /// <summary>
        /// Shared by every folder in the walk: each folder overwrites FileId, FileSize and
        /// UploadedBytes, so per-folder history entries must copy its values rather than keep the
        /// object.
        /// </summary>
        FileProgressStatus m_fileProgressStatus;
        /// <summary>
        /// When true, at most 100 messages are saved per folder and the Remark field notes the
        /// limit.
        /// </summary>
        bool m_demo = false;
        public  string m_jobid;
        /// <summary>
        /// In selective mode only entries whose Id equals the user id, whose Paths is non-empty and
        /// whose isSelected is true are processed.
        /// </summary>
        public    List<CommonAPI.Items> selectivelist;
        bool m_selective=false; 
        bool m_incremental=false;
        /// <summary>
        /// Once CheckUserStopStatus sets this, it is never cleared, so every remaining loop and
        /// recursive call returns at its next check.
        /// </summary>
        private volatile bool m_stop = false;

        /// <summary>
        /// Both dates use the dd-MM-yyyy format; if either is empty no date filter is applied.
        /// </summary>
        private string startDate = string.Empty;
        private string enddate = string.Empty;
        /// <summary>
        /// Leaves startDate and enddate empty and m_incremental false, so this form saves every
        /// message with no date filter and no skip of known items.
        /// </summary>
        public MailEml(TokkenHandler tokenHandler, LogGenerator logger, bool m_bool, FileProgressStatus initialStatus, String Jobid,MigrationHistoryService historySave, bool selective, List<CommonAPI.Items> fullbackup)
        {
            m_objTokenHandler = tokenHandler;
            m_demo = m_bool;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            m_jobid = Jobid;
            m_HistorySave = historySave;
            m_selective = selective;
            selectivelist = fullbackup;
            m_objExecutionHandler = new CExecutionHandlerForBackend(xmlService,m_jobid);
        }

        /// <summary>
        /// Same setup as the first constructor plus an inclusive date range and the incremental
        /// flag that skips messages already in the metadata database.
        /// </summary>
        public MailEml(TokkenHandler tokenHandler, LogGenerator logger, bool m_bool, FileProgressStatus initialStatus, String Jobid, MigrationHistoryService historySave, bool selective, List<CommonAPI.Items> fullbackup,string startDate,string endDate,bool incremental)
        {
            m_incremental= incremental;
            m_objTokenHandler = tokenHandler;
            m_demo = m_bool;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            m_jobid = Jobid;
            m_HistorySave = historySave;
            m_selective = selective;
            selectivelist = fullbackup;
            m_objExecutionHandler = new CExecutionHandlerForBackend(xmlService, m_jobid);
            this.startDate = startDate;
            this.enddate = endDate;
        }
        /// <summary>
        /// As an async void method its caller cannot await it or see its exceptions, so every
        /// failure is caught and logged here and the method just returns.
        /// </summary>
        public async void SaveMessage(User userInfo, LogGenerator logger)
        {
            try
            {
                string error = "";

                string user = userInfo.UserId;


                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog($"[Error]: {error}", 85, nameof(SaveMessage));
                    return;
                }


                string baseFolder = Path.Combine(userInfo.DestinationPath, userInfo.UserName, "Mailbackup");
                if (!Directory.Exists(baseFolder))
                {
                    Directory.CreateDirectory(baseFolder);
                }

                // Selective mode returns after its own walk, so the full folder listing below is
                // never fetched.
                if (m_selective)
                {

                    await selectiveMailBoxPst(userInfo, baseFolder, logger);
                    return;

                }
                string apiError = "";


                MailOperations mailOperations = new MailOperations(m_objTokenHandler, logger, m_CExeHandler);
                // Called without a parent folder id, unlike the subfolder lookups further down,
                // which pass the current folder's id.
                List<GraphMailFolder> folders = mailOperations.GetMailFolders(ref apiError, user);
                if (!string.IsNullOrEmpty(apiError))
                {
                    logger.WriteLog($"[API Error]: {apiError}", 115, nameof(SaveMessage));
                    return;
                }


                await ProcessFoldersToEml(folders, baseFolder, user, logger);
            }
            catch (Exception ex)
            {
                logger.WriteLog($"[SaveMessageAsEml Exception]: {ex.Message}", 124, nameof(SaveMessage));
            }
        }

        /// <summary>
        /// Saves only the user's selected folders, then hands each one's subfolders to
        /// ProcessFoldersToEml, so those children are saved in full and named by subject rather
        /// than by message id.
        /// </summary>
        public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
        {
            var user = userInfo.UserId;
            string apierror = "";
            // Filtering happens once before the loop; a user with no matching selected entries
            // produces no folders and no files.
            var selectedFolders = selectivelist
                .Where(x => x.Id == user && !string.IsNullOrEmpty(x.Paths) && x.isSelected)
                .ToList();

            foreach (var folder in selectedFolders)
            {
                try
                {
                    if (m_stop || CheckUserStopStatus(user, logger))
                    {
                        return;
                    }

                    fileProgressStatusService.Write(m_fileProgressStatus, true);

                    m_fileProgressStatus.FileId = folder.Name;

                    fileProgressStatusService.Write(m_fileProgressStatus, false);

                    MailOperations mailOperations = new MailOperations(m_objTokenHandler, logger, m_CExeHandler);

                    // Each selected folder gets its own directory straight under SaveFolder, named
                    // from the item's Name after SanitizeFolderName.
                    string folderpath = Path.Combine(SaveFolder, SanitizeFolderName(folder.Name));
                    if (!Directory.Exists(folderpath))
                        Directory.CreateDirectory(folderpath);

                    var messagesResult = mailOperations.GetMessages(user, folder.folderId, ref apierror);      
                    // The range is inclusive of whole days: start "01-03-2024" and end
                    // "05-03-2024" keep messages created from 1 March 00:00 up to 5 March
                    // 23:59:59.9999999. A date in any other format makes ParseExact throw, and the
                    // folder catch below logs it and skips the folder.
                    if (messagesResult != null && messagesResult.IsSuccess && messagesResult.Data != null
    && !string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(enddate))
                    {
                        var dateFormat = "dd-MM-yyyy";
                        var cultureInfo = CultureInfo.InvariantCulture;

                        string startString = startDate.Trim();
                        string endDateString = enddate.Trim();

                        DateTime start = DateTime.ParseExact(startString, dateFormat, cultureInfo);
                        DateTime end = DateTime
                            .ParseExact(endDateString, dateFormat, cultureInfo)
                            .AddDays(1).AddTicks(-1);

                        var filteredData = messagesResult.Data
                            .Where(x => x.CreatedDateTime >= start && x.CreatedDateTime <= end)
                            .ToList();

                        messagesResult.Data = filteredData;
                    }
                    if (!string.IsNullOrEmpty(apierror))
                        logger.WriteLog($"[Email Error]: {apierror}", 179, nameof(selectiveMailBoxPst));



                    if (m_stop || CheckUserStopStatus(user, logger))
                    {
                        return;
                    }

                    // Counts messages that got past the incremental skip, so in demo mode the
                    // break fires on the 101st and exactly 100 are handled.
                    int count = 0;
                    if (messagesResult?.Data != null)
                    {
                        foreach (var msg in messagesResult.Data)
                        {

                            try
                            {
                                if (m_stop || CheckUserStopStatus(user, logger))
                                {
                                    return;
                                }
                                // The lookup matches the message id against the whole user
                                // database, not only this folder.
                                if (m_incremental && isEmailAlreadyExists(user, msg.MessageId))
                                {
                                    continue;
                                }
                                count++;

                                if (m_demo && count > 100)
                                {
                                    m_fileProgressStatus.Remark = "Demo only 100 email par folder";
                                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                                    break;
                                }
                                // UploadedBytes holds a running message count as text, not a byte
                                // total.
                                m_fileProgressStatus.UploadedBytes = count.ToString();

                                fileProgressStatusService.Write(m_fileProgressStatus, false);

                                // If the MIME fetch fails or returns no bytes, the message still
                                // counts toward the total but no file is written.
                                var mimeResult = mailOperations.GetMimeContent(user, msg.MessageId, ref apierror);
                                if (mimeResult?.IsSuccess == true && mimeResult.MimeBytes != null)
                                {
                                    using (var stream = new MemoryStream(mimeResult.MimeBytes))
                                    {
                                        var mail = Aspose.Email.MailMessage.Load(stream);
                                        // Names come from the message id, cut to 30 characters, so
                                        // different ids can share a base name. The loop then tries
                                        // base_1, base_2 and so on: with abc.eml and abc_1.eml
                                        // present, the file becomes abc_2.eml.
                                        string fileSafeName = SanitizeFileName(msg.MessageId);
                                        string filePath = Path.Combine(folderpath, fileSafeName + ".eml");
                                        int suffix = 1;
                                        while (File.Exists(filePath))
                                        {
                                            filePath = Path.Combine(folderpath, $"{fileSafeName}_{suffix}.eml");
                                            suffix++;
                                        }
                                        mail.Save(filePath, Aspose.Email.SaveOptions.DefaultEml);
                                        string dbError = "";
                                        // Records the saved message in the metadata database
                                        // through MailPST with this folder's id.
                                        MailPST.SaveEmailItemToDatabase(user, folder.folderId, msg.MessageId, mail.Subject, logger, ref dbError);
                                        logger.WriteLog($"Saved Email: {filePath}", 228, nameof(selectiveMailBoxPst));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.WriteLog($"Email Error ({msg.MessageId}): {ex.Message}", 236, nameof(selectiveMailBoxPst));
                            }
                        }
                    }
                    m_fileProgressStatus.UploadedBytes = count.ToString();
                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                    // A new object copies the current fields, so later changes to the shared
                    // progress object do not alter the saved history entry.
                    var historyItem = new FileProgressStatus
                    {
                        SourcePath = m_fileProgressStatus.SourcePath,
                        DestinationPath = m_fileProgressStatus.DestinationPath,
                        FileId = folder.Name,
                        FileSize = m_fileProgressStatus.FileSize,
                        UploadedBytes = m_fileProgressStatus.UploadedBytes,
                        Remark = ""
                    };
                    m_HistorySave.Add(historyItem);
                    // Subfolders are walked in full mode with this folder's directory as parent,
                    // so the disk tree mirrors the mailbox tree under it.
                    List<GraphMailFolder> subFolders = mailOperations.GetMailFolders(ref apierror, user, folder.folderId);
                    if (subFolders != null && subFolders.Count > 0)
                    {
                        await ProcessFoldersToEml(subFolders, folderpath, user, logger);

                    }
                }
                catch (Exception ex)
                {
                    logger.WriteLog($"Folder Error ({folder.Name}): {ex.Message}", 257, nameof(selectiveMailBoxPst));
                }
            }
        }
        /// <summary>
        /// Walks the folder list depth first, saving each folder's messages before recursing into
        /// its children. Each folder has its own try, so one failing folder is logged and the loop
        /// moves on. A stop seen anywhere returns from the current call, and every caller up the
        /// chain sees the same flag on its next check.
        /// </summary>
        public async Task ProcessFoldersToEml(List<GraphMailFolder> folders, string parentPath, string user, LogGenerator logger)
        {
            if (m_stop || CheckUserStopStatus(user, logger))
            {
                return;
            }
            fileProgressStatusService.Write(m_fileProgressStatus, true);
            try
            {
                foreach (var folder in folders)
                {
                    try
                    {
                        if (m_stop || CheckUserStopStatus(user, logger))
                        {
                            return;
                        }

                        fileProgressStatusService.Write(m_fileProgressStatus, true);

                        // Sets the progress fields for the folder now being processed;
                        // UploadedBytes restarts at "0" so the count reflects this folder only.
                        m_fileProgressStatus.FileId = folder.displayName;
                        // FileSize holds the folder's item total as reported by the API, not a
                        // byte size.
                        m_fileProgressStatus.FileSize = folder.totalItemCount.ToString();
                        m_fileProgressStatus.UploadedBytes = "0";


                        string error = "";


                        MailOperations mailOperations = new MailOperations(m_objTokenHandler, logger, m_CExeHandler);

                        string folderPath = Path.Combine(parentPath, SanitizeFolderName(folder.displayName));
                        if (!Directory.Exists(folderPath))
                            Directory.CreateDirectory(folderPath);
                        string dbError = "";

                        // The folder's display name is passed both as FolderName and as
                        // ChildFolderId, with its id as FolderId.
                        SaveFolderToDatabase(user, folder.displayName, folder.id, folder.displayName, logger, ref dbError);

                        var messagesResult = mailOperations.GetMessages(user, folder.id, ref error);
                        // Same inclusive day-range filter as in selectiveMailBoxPst; a badly
                        // formatted date sends control to this folder's catch.
                        if (messagesResult != null && messagesResult.IsSuccess && messagesResult.Data != null
    && !string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(enddate))
                        {
                            var dateFormat = "dd-MM-yyyy";
                            var cultureInfo = CultureInfo.InvariantCulture;

                            string startString = startDate.Trim();
                            string endDateString = enddate.Trim();

                            DateTime start = DateTime.ParseExact(startString, dateFormat, cultureInfo);
                            DateTime end = DateTime
                                .ParseExact(endDateString, dateFormat, cultureInfo)
                                .AddDays(1).AddTicks(-1);

                            var filteredData = messagesResult.Data
                                .Where(x => x.CreatedDateTime >= start && x.CreatedDateTime <= end)
                                .ToList();

                            messagesResult.Data = filteredData;
                        }
                        if (!string.IsNullOrEmpty(error))
                            logger.WriteLog($"[Email Error]: {error}", 322, nameof(ProcessFoldersToEml));



                        if (m_stop || CheckUserStopStatus(user, logger))
                        {
                            return;
                        }

                        int savedCount = 0;
                        if (messagesResult?.Data != null)
                        {
                            foreach (var msg in messagesResult.Data)
                            {
                                try
                                {
                                    if (m_stop || CheckUserStopStatus(user, logger))
                                    {
                                        return;
                                    }
                                    if (m_incremental&& isEmailAlreadyExists(user,msg.MessageId))
                                    {
                                        continue;
                                    }

                                    // Counts messages past the incremental skip; the demo limit
                                    // stops the folder after 100 of them.
                                    savedCount++;

                                    if (m_demo && savedCount > 100)
                                    {
                                        m_fileProgressStatus.Remark = "Demo only 100 email par folder";
                                        fileProgressStatusService.Write(m_fileProgressStatus, false);
                                        break;
                                    }
                                    m_fileProgressStatus.UploadedBytes = savedCount.ToString();
                                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                                    var mimeResult = mailOperations.GetMimeContent(user, msg.MessageId, ref error);
                                    if (mimeResult?.IsSuccess == true && mimeResult.MimeBytes != null)
                                    {
                                        using (var stream = new MemoryStream(mimeResult.MimeBytes))
                                        {
                                            var mail = Aspose.Email.MailMessage.Load(stream);

                                            // Files are named after the subject here, whereas the
                                            // selective walk names them after the message id.
                                            string fileSafeSubject = SanitizeFileName(mail.Subject);
                                            if (string.IsNullOrEmpty(fileSafeSubject))
                                                fileSafeSubject = "Email_Message";

                                            string filePath = Path.Combine(folderPath, fileSafeSubject + ".eml");
                                            // Tries Subject.eml first, then Subject_1.eml,
                                            // Subject_2.eml and so on until a free name is found,
                                            // so messages with the same subject never overwrite
                                            // each other.
                                            int count = 1;
                                            string checkPath = filePath;
                                            while (File.Exists(checkPath))
                                            {
                                                checkPath = Path.Combine(folderPath, $"{fileSafeSubject}_{count}.eml");
                                                count++;
                                            }

                                            mail.Save(checkPath, Aspose.Email.SaveOptions.DefaultEml);
                                            MailPST.SaveEmailItemToDatabase(user, folder.id, msg.MessageId, mail.Subject, logger, ref dbError);
                                            logger.WriteLog($"Saved Email EML: {checkPath}", 383, nameof(ProcessFoldersToEml));
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.WriteLog($"Email Error ({msg.MessageId}): {ex.Message}", 389, nameof(ProcessFoldersToEml));
                                }
                            }
                        }
                        m_fileProgressStatus.UploadedBytes = savedCount.ToString();
                        fileProgressStatusService.Write(m_fileProgressStatus, false);
                        var historyItem = new FileProgressStatus
                        {
                            SourcePath = m_fileProgressStatus.SourcePath,
                            DestinationPath = m_fileProgressStatus.DestinationPath,
                            FileId = folder.displayName,
                            FileSize = m_fileProgressStatus.FileSize,
                            UploadedBytes = m_fileProgressStatus.UploadedBytes,
                            Remark = ""
                        };
                        m_HistorySave.Add(historyItem);
                        // Recursion passes this folder's path as the parent, so children land in
                        // nested directories; depth is bounded only by the mailbox's folder tree.
                        List<GraphMailFolder> subFolders = mailOperations.GetMailFolders(ref error, user, folder.id);
                        if (subFolders != null && subFolders.Count > 0)
                        {
                            await ProcessFoldersToEml(subFolders, folderPath, user, logger);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog($"Folder Error ({folder.displayName}): {ex.Message}", 419, nameof(ProcessFoldersToEml));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"[ProcessFoldersToEml Exception]: {ex.Message}", 425, nameof(ProcessFoldersToEml));
            }
        }

        /// <summary>
        /// Writes one folder row to a per-user SQLite file named BackupMetadata_&lt;userId&gt;.db
        /// in the application's base directory. INSERT OR IGNORE skips a row that would break a
        /// uniqueness constraint on Folders instead of raising. Any failure, including a missing
        /// table, is returned through error and logged rather than thrown.
        /// </summary>
        public void SaveFolderToDatabase(string userId, string folderName, string folderId, string childFolderID, LogGenerator logger, ref string error)
        {


            try
            {
                string dbName = $"BackupMetadata_{userId}.db";
                string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbName);

                string connectionString = $"Data Source={dbPath}";

                using (var connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    string sql = @"
                INSERT OR IGNORE INTO Folders (UserId, FolderName, FolderId, ChildFolderId) 
                VALUES (@UserId, @FolderName, @FolderId, @ChildFolderId);";

                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        // Null arguments are stored as empty strings instead of database NULLs.
                        command.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
                        command.Parameters.AddWithValue("@FolderName", folderName ?? string.Empty);
                        command.Parameters.AddWithValue("@FolderId", folderId ?? string.Empty);
                        command.Parameters.AddWithValue("@ChildFolderId", childFolderID ?? string.Empty);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                logger.WriteLog($"[Folder Insert Error]: {ex.Message}", 457, nameof(SaveFolderToDatabase));
            }
        }
        /// <summary>
        /// Reports whether a message id already appears in the user's FolderItems table. A missing
        /// database file returns false, so a first run treats every message as new. Database errors
        /// are not caught here; they reach the caller's per-message catch, which logs them and
        /// skips that message.
        /// </summary>
        public static bool isEmailAlreadyExists(string userid, string messageID)
        {
            string dbName = $"BackupMetadata_{userid}.db";
            string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbName);

            if (!File.Exists(dbPath))
            {
                return false;
            }

            string connectionString = $"Data Source={dbPath}";

            using (var connection = new System.Data.SQLite.SQLiteConnection(connectionString))
            {
                connection.Open();

                string query = "SELECT COUNT(1) FROM FolderItems WHERE ItemId = @ItemId;";

                using (var command = new System.Data.SQLite.SQLiteCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@ItemId", messageID);

                    // SQLite returns COUNT as a 64-bit integer, hence the cast to long.
                    long count = (long)command.ExecuteScalar();

                    return count > 0;
                }
            }
        }

        

        /// <summary>
        /// Answers true once a stop is known, checking the job status only while the flag is still
        /// clear. On Stopped or Cancelled it latches m_stop, marks the user's mail mapping
        /// Cancelled and writes "User Stopped" to the progress file.
        /// </summary>
        private bool CheckUserStopStatus(string user, LogGenerator logger)
        {
            if (m_stop)
            {
                return true;
            }

            try
            {
                StatusEnum latestStatus = m_objExecutionHandler.GetCurrentJobStatus();

                if (latestStatus == StatusEnum.Stopped || latestStatus == StatusEnum.Cancelled)
                {
                    m_stop = true;
                    logger.WriteLog("Stopped by user", 504, nameof(CheckUserStopStatus));

                    // The mapping is set to Cancelled whether the job reported Stopped or
                    // Cancelled.
                    objMappingService.UpdateStatus(m_jobid, user, TypeEnum.Mail, StatusEnum.Cancelled, "stopped by user");
                    m_fileProgressStatus.Status = "User Stopped";
                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"[Stop Check Error]: {ex.Message}", 513, nameof(CheckUserStopStatus));
            }

            // If the status query throws, the error is logged and the current flag is returned,
            // which is false at this point, so the backup keeps going.
            return m_stop;
        }

        /// <summary>
        /// Turns a mailbox folder name into a directory name. Colons become hyphens first, then any
        /// remaining invalid file-name or path characters become underscores. For example "Re:
        /// Inbox/Old" becomes "Re- Inbox_Old"; null or empty becomes "Folder".
        /// </summary>
        private string SanitizeFolderName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Folder";
            name = name.Replace(':', '-');
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            foreach (char c in Path.GetInvalidPathChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }

        /// <summary>
        /// Builds a short ASCII file name. Invalid file-name characters become underscores, then
        /// only letters, digits, space, hyphen, underscore, dot and parentheses are kept, and the
        /// result is trimmed and cut to 30 characters. For example "Q3 Report: Final ✓" becomes "Q3
        /// Report_ Final" on Windows.
        /// </summary>
        private string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Email_Message";

            foreach (var invalid in Path.GetInvalidFileNameChars())
                name = name.Replace(invalid, '_');

            name = name.Replace(":", "-");

            var sb = new StringBuilder();
            foreach (char c in name)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
                    c == ' ' || c == '-' || c == '_' || c == '.' || c == '(' || c == ')')
                {
                    sb.Append(c);
                }
            }

            name = sb.ToString().Trim();

            if (name.Length > 30)
                name = name.Substring(0, 30).Trim();

            // A name made only of dropped characters, such as a fully non-Latin subject, ends up
            // empty here and falls back to "Email", while null or empty input returns
            // "Email_Message" at the top.
            if (string.IsNullOrEmpty(name))
                name = "Email";

            return name;
        }

    }
}
