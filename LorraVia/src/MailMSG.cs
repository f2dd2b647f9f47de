/*
 * Backs up one user's mailbox as one .msg file per message, in a folder tree under
 * DestinationPath/UserName/Mailbackup. SaveMessage picks the route: selective mode walks the
 * chosen entries in selectivelist, and full mode fetches the top-level folders. Both routes hand
 * child folders to the recursive ProcessFoldersToMsg. For each message the MIME bytes are fetched,
 * converted to a MAPI message and saved, and folder and item rows go into a per-user SQLite file
 * that incremental runs read to skip messages already saved. One shared FileProgressStatus is
 * rewritten as work moves, and the loops poll CheckUserStopStatus so a stop or pause ends the run
 * early.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Options;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.JavaScript;
using System.Threading.Tasks;

namespace LorraVia
{

    /// <summary>
    /// Implements IFileExtention for the .msg output format; an instance carries one job's settings
    /// (demo cap, selection list, date range, incremental flag). Progress and stop state live in
    /// instance fields shared by all its methods, so once a stop is latched every later check on
    /// the instance sees it.
    /// </summary>
    public class MailMSG : IFileExtention
    {
        /// <summary>
        /// Updates the per-user job status record when CheckUserStopStatus detects a stop or pause.
        /// </summary>
        private readonly XmlUserMappingService objMappingService = new XmlUserMappingService();
        /// <summary>
        /// Persists m_fileProgressStatus; callers write it with isCompleted true to close the
        /// folder just done before switching FileId to the next one.
        /// </summary>
        private readonly XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        private CExecutionHandlerForBackend m_objExecutionHandler;
        private TokkenHandler m_objTokenHandler;
        /// <summary>
        /// Backs m_objExecutionHandler, which CheckUserStopStatus polls for the job's current
        /// status.
        /// </summary>
        private readonly XmlExecutionStatusService xmlService = new XmlExecutionStatusService();
        private readonly LogGenerator m_objLogger;
        private readonly CExecutionHandlerForBackend m_CExeHandler;
        private readonly MigrationHistoryService m_HistorySave;

        /// <summary>
        /// Single progress record changed in place by every folder pass; FileSize and UploadedBytes
        /// hold message counts, not byte counts.
        /// </summary>
        private FileProgressStatus m_fileProgressStatus;
        private bool m_demo;
        /// <summary>
        /// Latched to true by CheckUserStopStatus and not reset in this class; volatile so reads in
        /// the loops see the latest write.
        /// </summary>
        private volatile bool m_stop = false;
        public string m_jobid;
        /// <summary>
        /// Date range bounds as dd-MM-yyyy text; the filter applies only when both are non-empty,
        /// and the first constructor leaves them empty.
        /// </summary>
        private string startDate = string.Empty;
        private string enddate = string.Empty;

        /// <summary>
        /// In selective mode only entries whose Id matches the user, with non-empty Paths and
        /// isSelected set, are backed up.
        /// </summary>
        public List<Items> selectivelist;
        private bool m_selective;
        /// <summary>
        /// When true, messages whose id is already in the user's FolderItems table are skipped.
        /// </summary>
        private bool m_incremental;

        /// <summary>
        /// Constructor for runs without a date range or incremental skipping: startDate and enddate
        /// stay empty and m_incremental stays false.
        /// </summary>
        public MailMSG(TokkenHandler tokenHandler,
                       LogGenerator logger,
                       bool m_bool,
                       FileProgressStatus initialStatus,
                       string Jobid,
                       MigrationHistoryService historySave,
                       bool selective,
                       List<Items> fullbackup)
        {
            m_objTokenHandler = tokenHandler;
            m_demo = m_bool;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            m_jobid = Jobid;
            m_HistorySave = historySave;
            m_selective = selective;
            selectivelist = fullbackup;

            m_objExecutionHandler = new CExecutionHandlerForBackend(xmlService, m_jobid);
            
        }

        /// <summary>
        /// Same as the other constructor, plus a date range parsed later as dd-MM-yyyy and the
        /// incremental flag.
        /// </summary>
        public MailMSG(TokkenHandler tokenHandler,
                       LogGenerator logger,
                       bool m_bool,
                       FileProgressStatus initialStatus,
                       string Jobid,
                       MigrationHistoryService historySave,
                       bool selective,
                       List<Items> fullbackup,
                        string startDate,string endDate,bool incremental)
        {
            m_incremental = incremental;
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
        /// Entry point for one user: creates the Mailbackup root, then runs either the selective or
        /// the full path. Exceptions, including those from the awaited selective path, are logged
        /// and not rethrown; because the method is async void, callers get no task to await.
        /// </summary>
        public async void SaveMessage(User userInfo, LogGenerator logger)
        {
            try
            {
                var error = "";

                string user = userInfo.UserId;
            

                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog("[Error]: " + error, 88, "SaveMessage"); return;
                }

                    

                // CreateDirectory also makes any missing parent directories.
                string baseFolder = Path.Combine(userInfo.DestinationPath, userInfo.UserName, "Mailbackup");
                if (!Directory.Exists(baseFolder)) Directory.CreateDirectory(baseFolder);

                    // Selective runs end here and never fetch the top-level folder list.
                    if (m_selective)
                    {
                    // SELECTIVE backup → MSG
                    await selectiveMailBoxPst(userInfo, baseFolder, logger);
                    return;
                    }

                // FULL backup → MSG
                var folders = new MailOperations(m_objTokenHandler, logger, m_CExeHandler).GetMailFolders(ref error, user, "");
                // A non-empty error from GetMailFolders ends the full backup before any folder is
                // touched.
                if (!string.IsNullOrEmpty(error)) { logger.WriteLog("[API Error]: " + error, 118, "SaveMessage"); return; }

                await ProcessFoldersToMsg(folders, baseFolder, user, logger);
            }
            catch (Exception ex)
            {
                logger.WriteLog("[SaveMessage Exception]: " + ex.Message, 127, "SaveMessage");
            }
        }

        /// <summary>
        /// Backs up each selected folder, then all of its child folders through
        /// ProcessFoldersToMsg, so children are taken in full whatever their own selection state. A
        /// bad date string makes ParseExact throw, which ends this method, and SaveMessage logs it.
        /// </summary>
        public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
        {
            var user = userInfo.UserId;
            var error = "";

            var mailFolders = selectivelist.Where(x => x.Id == user && !string.IsNullOrEmpty(x.Paths) && x.isSelected).ToList();


            foreach (var folder in mailFolders)
            {
                // Checked before each folder so a stop latched during the previous folder's
                // children ends the loop.
                if (m_stop || CheckUserStopStatus(user, logger))
                    break;

                // Marks the previous folder's record completed before FileId is switched; on the
                // first pass this closes whatever the initial status held.
                fileProgressStatusService.Write(m_fileProgressStatus, isCompleted: true);
                m_fileProgressStatus.FileId = folder.Name;
                fileProgressStatusService.Write(m_fileProgressStatus, isCompleted: false);

                var mailops = new MOCommunicator.MailOperations(m_objTokenHandler, logger, m_CExeHandler);
                string folderPath = Path.Combine(SaveFolder, SanitizeFolderName(folder.Name));
                if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);

                // Save folder metadata
                string dbError = "";
                // The folder name is also passed as the ChildFolderId value; a failure only fills
                // dbError and is logged, so the backup continues.
                SaveFolderToDatabase(user, folder.Name, folder.folderId, folder.Name, logger, ref dbError);


                var msgRes = mailops.GetMessages(user, folder.folderId, ref error);

               

                // Date filtering runs only when the fetch succeeded and both bounds are set;
                // otherwise every returned message is kept.
                if (msgRes != null && msgRes.IsSuccess && msgRes.Data != null && !string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(enddate))
                {
                    string startInput = startDate.Trim();
                    string endInput = enddate.Trim();

                    DateTime start = DateTime.ParseExact(startInput, "dd-MM-yyyy", CultureInfo.InvariantCulture);

                    DateTime end = DateTime.ParseExact(endInput, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                    // Moves the end to the last tick of that day so the range is inclusive: an end
                    // of day D admits messages created up to 23:59:59.9999999 on D.
                    end = end.AddDays(1).AddTicks(-1);

                    var filtered = msgRes.Data
                                        .Where(x => x.CreatedDateTime >= start &&
                                                    x.CreatedDateTime <= end)
                                        .ToList();

                    msgRes.Data = filtered;

                }



                if (!string.IsNullOrEmpty(error)) logger.WriteLog("[Email Error]: " + error, 180, "selectiveMailBoxPst");

                if (m_stop || CheckUserStopStatus(user, logger)) break;

                // Counts messages taken from this folder after incremental skips; it feeds
                // UploadedBytes and the demo cap.
                int maiseaded = 0;

                if (msgRes?.Data != null)
                {
                    foreach (var mail in msgRes.Data)
                    {
                        try
                        {
                            // This returns rather than breaks, so a stop in mid-folder also skips
                            // this folder's history entry and its children.
                            if (m_stop || CheckUserStopStatus(user, logger)) return;
                            if(m_incremental)
                            {
                                // Already-saved messages are skipped before the counter moves, so
                                // they count toward neither progress nor the demo cap. A database
                                // error here lands in the catch below and skips only this message.
                                if (isEmailAlreadyExists(user, mail.MessageId))
                                {
                                    continue;
                                }
                            }

                            maiseaded++;
                            // The counter rises before this check, so the 101st message triggers
                            // the break and at most 100 are saved per folder.
                            if (m_demo && maiseaded > 100)
                            {
                                m_fileProgressStatus.Remark = "Demo only 100 email par folder";
                                fileProgressStatusService.Write(m_fileProgressStatus, isCompleted: false);
                           
                                break;
                            }

                            // FileSize is the count after date filtering, while the full path uses
                            // the folder's totalItemCount.
                            m_fileProgressStatus.FileSize = msgRes.Data.Count().ToString();
                            m_fileProgressStatus.UploadedBytes = maiseaded.ToString();
                            fileProgressStatusService.Write(m_fileProgressStatus, isCompleted: false);

                            // A failed or empty MIME fetch skips the message without a log entry,
                            // though it has already been counted.
                            var mimeRes = mailops.GetMimeContent(user, mail.MessageId, ref error);

                            if (mimeRes?.IsSuccess == true && mimeRes.MimeBytes != null)
                            {
                                using var stream = new MemoryStream(mimeRes.MimeBytes);
                                var mailMsg = Aspose.Email.MailMessage.Load(stream);

                                MapiMessage msgOut = MapiMessage.FromMailMessage(mailMsg);

                                // The name comes from the sanitized subject; on a clash _1, _2 and
                                // so on are tried until no .msg of that name exists, e.g. a second
                                // "Hello" becomes Hello_1.msg.
                                string filePath = Path.Combine(folderPath, SanitizeFileName(mailMsg.Subject ?? ""));
                                for (int n = 1; File.Exists(filePath + ".msg"); n++)
                                    filePath = Path.Combine(folderPath, SanitizeFileName(mailMsg.Subject ?? "") + "_" + n);

                                // No \\?\ prefix is added on this path, so the plain full path is
                                // passed to Save.
                                string fullMsgPath = Path.GetFullPath(filePath + ".msg");

                                msgOut.Save(fullMsgPath);
                                // Records the saved item so later incremental runs find its
                                // MessageId; dbError is reused for every message.
                                MailPST.SaveEmailItemToDatabase(user, folder.folderId, mail.MessageId, mailMsg.Subject, logger, ref dbError);

                                logger.WriteLog("Saved Email: " + filePath, 231, "selectiveMailBoxPst");
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.WriteLog("Email Error (" + mail.MessageId + "): " + ex.Message, 237, "selectiveMailBoxPst");
                        }
                    }

                }

                // Final count for the folder, which also covers a demo-cap break.
                m_fileProgressStatus.UploadedBytes = maiseaded.ToString();
                fileProgressStatusService.Write(m_fileProgressStatus, isCompleted: false);

             

                // Snapshot of this folder's counts, copied into a new object because
                // m_fileProgressStatus keeps changing.
                var historyItem = new FileProgressStatus
                {
                    SourcePath = m_fileProgressStatus.SourcePath,
                    DestinationPath = m_fileProgressStatus.DestinationPath,
                    FileId = folder.Name,
                    FileSize = m_fileProgressStatus.FileSize,
                    UploadedBytes = m_fileProgressStatus.UploadedBytes,
                    Remark = "",

                };

                m_HistorySave.Add(historyItem);


                // Children are fetched with the parent's folderId and saved under this folder's
                // directory.
                var childFolders = mailops.GetMailFolders(ref error, user, folder.folderId);
                if (childFolders != null && childFolders.Count > 0)
                {
                    await ProcessFoldersToMsg(childFolders, folderPath, user, logger);
                }
            }
        }

        /// <summary>
        /// Recursive walk over a folder list: for each folder it saves the messages, adds a history
        /// entry, then descends into the children. A stop at any level returns from that call, and
        /// each enclosing level's own check then returns too, unwinding the walk. Exceptions are
        /// caught per message, per folder and for the whole call, so one bad folder does not end
        /// its siblings.
        /// </summary>
        public async Task ProcessFoldersToMsg(List<GraphMailFolder> folders,string parentPath, string user, LogGenerator logger)
        {
            try
            {
                if (m_stop || CheckUserStopStatus(user, logger)) return;
                // Closes the record left by the caller's folder before this level starts.
                fileProgressStatusService.Write(m_fileProgressStatus, isCompleted: true);

                foreach (var folder in folders)
                {
                    try
                    {
                        if (m_stop || CheckUserStopStatus(user, logger)) return;
                        fileProgressStatusService.Write(m_fileProgressStatus, isCompleted: true);

                        m_fileProgressStatus.FileId = folder.displayName;
                        // FileSize is the folder's reported totalItemCount, taken before any date
                        // filter, and UploadedBytes restarts at 0.
                        m_fileProgressStatus.FileSize = folder.totalItemCount.ToString();
                        m_fileProgressStatus.UploadedBytes = "0";
                        logger.WriteLog("Processing Folder: " + folder.displayName, 293, "ProcessFoldersToMsg");

                        var error = "";
                        var mailops = new MOCommunicator.MailOperations(m_objTokenHandler, logger, m_CExeHandler);

                        string folderName = folder.displayName;
                        string folderPath = Path.Combine(parentPath, SanitizeFolderName(folderName));
                        if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);

                        // Save folder metadata
                        string dbError = "";
                        SaveFolderToDatabase(user, folder.displayName, folder.id, folder.displayName, logger, ref dbError);

                        // Get messages for this folder
                        var msgRes = mailops.GetMessages(user, folder.id, ref error);



                        // Same inclusive day range as in selectiveMailBoxPst; here a bad date
                        // string is caught by the folder-level catch, so each folder logs it and
                        // is skipped along with its children.
                        if (msgRes != null && msgRes.IsSuccess && msgRes.Data != null && !string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(enddate))
                        {
                            string startInput = startDate.Trim();
                            string endInput = enddate.Trim();

                            DateTime start = DateTime.ParseExact(startInput, "dd-MM-yyyy", CultureInfo.InvariantCulture);

                            DateTime end = DateTime.ParseExact(endInput, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                            end = end.AddDays(1).AddTicks(-1);

                            var filtered = msgRes.Data
                                                .Where(x => x.CreatedDateTime >= start &&
                                                            x.CreatedDateTime <= end)
                                                .ToList();

                            msgRes.Data = filtered;

                        }



                        if (!string.IsNullOrEmpty(error)) logger.WriteLog("[Email Error]: " + error, 327, "ProcessFoldersToMsg");

                        if (m_stop || CheckUserStopStatus(user, logger)) return;
                        int maiseaded = 0;
                        if (msgRes?.Data != null)
                        {
                            foreach (var mail in msgRes.Data)
                            {
                                try
                                {
                                    if (m_stop || CheckUserStopStatus(user, logger)) return;

                                    if(m_incremental)
                                    {
                                        if (isEmailAlreadyExists(user, mail.MessageId))
                                        {
                                            continue;
                                        }
                                    }
                                    maiseaded++;

                                    // Same cap as the selective path: at most 100 saved messages
                                    // per folder, with each subfolder counted on its own.
                                    if(m_demo && maiseaded > 100)
                                    {
                                        m_fileProgressStatus.Remark = "Demo only 100 email par folder";
                                        fileProgressStatusService.Write(m_fileProgressStatus, isCompleted: false);
                                        break;
                                    }

                                    m_fileProgressStatus.UploadedBytes = maiseaded.ToString();
                                    fileProgressStatusService.Write(m_fileProgressStatus, isCompleted: false);

                                    var mimeRes = mailops.GetMimeContent(user, mail.MessageId, ref error);
                                    if (mimeRes?.IsSuccess == true && mimeRes.MimeBytes != null)
                                    {
                                        using var stream = new MemoryStream(mimeRes.MimeBytes);
                                        var mailMsg = Aspose.Email.MailMessage.Load(stream);

                                        MapiMessage msgOut = MapiMessage.FromMailMessage(mailMsg);

                                        // The .msg extension is part of the candidate path from
                                        // the start, so the clash loop checks filePath directly.
                                        string filePath = Path.Combine(folderPath,SanitizeFileName(mailMsg.Subject ?? "") + ".msg");
                                        for (int n = 1; File.Exists(filePath); n++)
                                            filePath = Path.Combine(folderPath, SanitizeFileName(mailMsg.Subject ?? "") + "_" + n + ".msg");
                                        // The \\?\ prefix asks Windows for extended-length path
                                        // handling, so deep folder nesting can pass the usual path
                                        // limit; GetFullPath is needed because the prefix only
                                        // works with absolute paths.
                                        string finalPath = filePath.StartsWith(@"\\?\") ? filePath : ("\\\\?\\" + Path.GetFullPath(filePath));
                                        msgOut.Save(finalPath);
                                        // Stores the Graph folder id, the same id
                                        // SaveFolderToDatabase recorded for this folder.
                                        MailPST.SaveEmailItemToDatabase(user, folder.id, mail.MessageId, mailMsg.Subject, logger, ref dbError);

                                        logger.WriteLog("Saved Email: " + filePath, 378, "ProcessFoldersToMsg");
                                    }
                                }
                                catch (Exception exInner)
                                {
                                    logger.WriteLog("Email Error (" + mail.MessageId + "): " + exInner.Message, 384, "ProcessFoldersToMsg");
                                }
                            }
                        }

                        m_fileProgressStatus.UploadedBytes = maiseaded.ToString();
                        fileProgressStatusService.Write(m_fileProgressStatus, isCompleted: false);

                        // Snapshot of this folder's counts, kept apart from the shared record that
                        // the next folder overwrites.
                        var historyItem = new FileProgressStatus
                        {
                            SourcePath = m_fileProgressStatus.SourcePath,
                            DestinationPath = m_fileProgressStatus.DestinationPath,
                            FileId = folder.displayName,
                            FileSize = m_fileProgressStatus.FileSize,
                            UploadedBytes = m_fileProgressStatus.UploadedBytes,
                            Remark = "",

                        };

                        m_HistorySave.Add(historyItem);

                        // Recurse into child folders
                        var childFolders = mailops.GetMailFolders(ref error, user, folder.id);
                        // Children are saved inside this folder's directory, so the tree on disk
                        // mirrors the mailbox.
                        if (childFolders != null && childFolders.Count > 0)
                        {
                            await ProcessFoldersToMsg(childFolders, folderPath, user, logger);
                        }
                    }
                    catch (Exception exFolder)
                    {
                        logger.WriteLog("Folder Error (" + folder.displayName + "): " + exFolder.Message, 413, "ProcessFoldersToMsg");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog("[ProcessFoldersToMsg Exception]: " + ex.Message, 419, "ProcessFoldersToMsg");
            }
        }

        /// <summary>
        /// Writes one Folders row into BackupMetadata_&lt;userId&gt;.db in the application's base
        /// directory, opening a new connection per call. INSERT OR IGNORE drops a row that would
        /// break a key or unique constraint instead of raising, so a re-run does not fail on
        /// folders already recorded. Nulls become empty strings, and any exception goes to error
        /// and the log, not to the caller.
        /// </summary>
        public void SaveFolderToDatabase(string userId, string folderName, string folderId, string childFolderID, LogGenerator logger, ref string error)
        {
            string backupDir = AppDomain.CurrentDomain.BaseDirectory;
            string dbPath = Path.Combine(backupDir, $"BackupMetadata_{userId}.db");
            string connectionString = $"Data Source={dbPath}";

            try
            {
                using (var conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(@"
                INSERT OR IGNORE INTO Folders (UserId, FolderName, FolderId, ChildFolderId) 
                VALUES (@UserId, @FolderName, @FolderId, @ChildFolderId);", conn))
                    {
                        cmd.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@FolderName", folderName ?? string.Empty);
                        cmd.Parameters.AddWithValue("@FolderId", folderId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@ChildFolderId", childFolderID ?? string.Empty);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                logger.WriteLog("[Folder Insert Error]: " + ex.Message,452, "SaveFolderToDatabase");
            }
        }

        /// <summary>
        /// Static lookup for incremental runs: with no database file nothing has been saved yet, so
        /// it returns false and every message is backed up. Otherwise it counts FolderItems rows
        /// with this ItemId across all folders, so a message saved from any folder counts as
        /// existing. Exceptions are left to the caller.
        /// </summary>
        public static bool isEmailAlreadyExists(string userid,string messageID)
        {
            string backupDir = AppDomain.CurrentDomain.BaseDirectory;
            string dbPath = Path.Combine(backupDir, $"BackupMetadata_{userid}.db");

            if (!File.Exists(dbPath))
            {
                return false;
            }

            string connectionString = $"Data Source={dbPath}";
        
            using (var conn = new SQLiteConnection(connectionString))
       
            {
                conn.Open();
       
                using (var cmd = new SQLiteCommand("SELECT COUNT(1) FROM FolderItems WHERE ItemId = @ItemId;", conn))    
                {
       
                    cmd.Parameters.AddWithValue("@ItemId", messageID);
                    // SQLite returns COUNT as a 64-bit integer, hence the cast to long.
                    long count = (long)cmd.ExecuteScalar();

                    return count > 0;
                }
            }

        }

        /// <summary>
        /// Returns true once a stop is latched. It polls the job status and treats Paused the same
        /// as StoppedbyUser: both latch m_stop, record StoppedbyUser in the mapping service and
        /// mark the progress record "User Stopped". A failed status read is logged and counts as
        /// not stopped unless m_stop was already set.
        /// </summary>
        bool CheckUserStopStatus(string user,LogGenerator logger)
        {
            if (m_stop) return true;
            try
            {
                var status = m_objExecutionHandler.GetCurrentJobStatus();
                if (status == CommonAPI.StatusEnum.StoppedbyUser || status == StatusEnum.Paused)
                {
                    m_stop = true;
                    logger.WriteLog("Stopped by user",499, "CheckUserStopStatus");
                    objMappingService.UpdateStatus(m_jobid, user, TypeEnum.Mail, CommonAPI.StatusEnum.StoppedbyUser, "stopped by user");
                    m_fileProgressStatus.Status = "User Stopped";
                    fileProgressStatusService.Write(m_fileProgressStatus,false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog("[Stop Check Error]: " + ex.Message,508,"CheckUserStopStatus");
            }
            return m_stop;
        }

        /// <summary>
        /// Turns a folder display name into one path segment. ':' becomes '-' first, so the
        /// invalid-character loop does not turn it into '_' on platforms where it is invalid; other
        /// invalid characters become '_', and the result is trimmed. Null or empty gives "Folder",
        /// but a name of only spaces trims to an empty string, which Path.Combine drops, so that
        /// folder's mail lands in its parent directory.
        /// </summary>
        private string SanitizeFolderName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "Folder";

            // Replace colon with dash
            name = name.Replace(':', '-');

            // Remove invalid filename chars
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');

            // Remove invalid folder path chars (extra safety)
            foreach (char c in Path.GetInvalidPathChars())
                name = name.Replace(c, '_');

            // Trim spaces
            return name.Trim();
        }

        /// <summary>
        /// Builds a file name from a subject: anything outside ASCII letters, digits, whitespace
        /// and - _ ( ) . becomes '_', whitespace runs collapse to one space, and the result is cut
        /// to 40 characters and trimmed. For example "Re: Q3 plan" becomes "Re_ Q3 plan"; a subject
        /// in a non-Latin script becomes a run of underscores, not an empty string.
        /// </summary>
        private string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "Email_Message";    // a safe fallback

            // Replace invalid filename characters
            name = System.Text.RegularExpressions.Regex.Replace(
                name,
                @"[^a-zA-Z0-9\s\-_().]",   // allow basic safe characters
                "_"
            );

            // Collapse whitespace and trim
            name = System.Text.RegularExpressions.Regex.Replace(name, @"\s+", " ").Trim();

            // Limit file length (Windows max path issue)
            if (name.Length > 40)
                name = name.Substring(0, 40).Trim();

            // Reached only when the subject held nothing but whitespace, which the trim removes.
            if (string.IsNullOrEmpty(name))
                name = "Email";

            return name;
        }


    }
}
