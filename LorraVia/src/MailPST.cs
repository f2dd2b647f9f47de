/*
 * Backs up one user's mailbox into a PST file. SaveMessage makes the user's output folder, then
 * hands off either to ProcessFolders, which walks every mail folder, or to selectiveMailBoxPst,
 * which walks only the folders marked as selected. For each folder, messages are fetched through
 * MailOperations and may be limited to a dd-MM-yyyy creation-date range. In incremental mode,
 * messages whose ids are already in the per-user SQLite metadata database are skipped, and demo
 * mode caps each folder at 100. Each message is converted from MIME to MAPI and added to a PST
 * folder that mirrors the source hierarchy through recursion. Progress lives in one shared
 * FileProgressStatus that is written repeatedly to XML and history, and every loop checks a stop
 * flag that CheckUserStopStatus raises when the job status reads stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MOCommunicator;
using Aspose.Email;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Mapi;
using System.IO;
using CommonAPI;
using System.Globalization;
using LocalOprations;
using System.Data.SQLite;
using FolderInfo = Aspose.Email.Storage.Pst.FolderInfo;

namespace LorraVia
{
    /// <summary>
    /// One instance carries the options for a run (demo, selective, incremental, date range) and
    /// the shared progress and stop state that every method below reads and updates.
    /// </summary>
    public class MailPST:IFileExtention
    {
        /// <summary>
        /// Receives the shared progress object as history entries: once per folder in
        /// ProcessFolders, and per message in selectiveMailBoxPst.
        /// </summary>
        private readonly MigrationHistoryService m_HistorySave;
        /// <summary>
        /// Both constructors bind this to the job id, and CheckUserStopStatus polls the job status
        /// through it.
        /// </summary>
        CExecutionHandlerForBackend m_objExecutionHandler;
        TokkenHandler m_objTokenHandler;
        LogGenerator m_objLogger;
        CExecutionHandlerForBackend m_CExeHandler;
        FileProgressStatus m_fileProgressStatus;
        /// <summary>
        /// When true, each folder is cut off after 100 copied messages.
        /// </summary>
        bool m_demo;
        /// <summary>
        /// Volatile so a value written on one thread is seen by others. Once set it is never
        /// cleared here, so every loop that checks it unwinds with an early return.
        /// </summary>
        private volatile bool m_stop = false;
        public string m_jobid;
        /// <summary>
        /// Selection entries; selectiveMailBoxPst uses only those whose Id equals the user id,
        /// whose Paths is non-empty and that are marked selected.
        /// </summary>
        public List<Items> selectivelist;
        bool m_selective;
        /// <summary>
        /// When true, a message is skipped if its id already appears in the FolderItems table of
        /// the user's metadata database.
        /// </summary>
        bool m_incremental = false;
        private readonly XmlUserMappingService objMappingService = new XmlUserMappingService();
        private readonly XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        XmlExecutionStatusService xmlService = new XmlExecutionStatusService();

        /// <summary>
        /// Expected as dd-MM-yyyy strings. Filtering applies only when both are non-empty, so the
        /// first constructor, which never sets them, turns date filtering off.
        /// </summary>
        string startDate = string.Empty;
        string enddate = string.Empty;
        /// <summary>
        /// Full-run constructor: no date range and no incremental mode. The status handler is
        /// created here because CheckUserStopStatus needs it.
        /// </summary>
        public MailPST(TokkenHandler tokenHandler, LogGenerator logger, bool m_bool, FileProgressStatus initialStatus,string Jobid, MigrationHistoryService historySave,bool selective, List<Items> fullbackup)
        {
            m_objTokenHandler = tokenHandler;
            m_demo = m_bool;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            m_jobid = Jobid;
            this.m_HistorySave = historySave;
            m_selective = selective;
            selectivelist = fullbackup;
            m_objExecutionHandler = new CExecutionHandlerForBackend(xmlService,m_jobid);
        }

        /// <summary>
        /// Same setup as the other constructor, plus the date range and the incremental flag.
        /// </summary>
        public MailPST(TokkenHandler tokenHandler, LogGenerator logger, bool m_bool, FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<Items> fullbackup, string startDate, string endDate, bool incremental)
        {
            this.m_incremental = incremental;
            m_objTokenHandler = tokenHandler;
            m_demo = m_bool;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            m_jobid = Jobid;
            this.m_HistorySave = historySave;
            m_selective = selective;
            selectivelist = fullbackup;
            m_objExecutionHandler = new CExecutionHandlerForBackend(xmlService, m_jobid);
            this.startDate = startDate;
            this.enddate = endDate;
        }

        /// <summary>
        /// Being async void, the caller cannot await completion or observe exceptions, so all
        /// failures are caught below and only logged. Output goes to DestinationPath/UserName; a
        /// null UserName yields DestinationPath itself.
        /// </summary>
        public async void SaveMessage(User userInfo, LogGenerator logger)
        {
            string error = "";
            try
            {
                string user = userInfo.UserId;
                // Checked before any disk or network work, so a job stopped earlier does nothing
                // for this user.
                if (m_stop || CheckUserStopStatus(user, logger))
                {
                    return;

                }

                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog($"[Error]: {error}", 88);
                    return;
                }
                // Create a directory if it doesn't exist
                string userFolder = Path.Combine(userInfo.DestinationPath, userInfo.UserName??"");
                if (!Directory.Exists(userFolder))
                {
                    Directory.CreateDirectory(userFolder);
                }
                else
                {
                    Console.WriteLine($"Folder already exists: {userFolder}");
                }
                // Selective mode opens its own PST in the same user folder; the branch below
                // handles the full mailbox.
                if (m_selective)
                {
                    await selectiveMailBoxPst(userInfo, userFolder, logger);

                }
                else
                {
                    // The file name is fixed, so a later run for the same user reopens the same
                    // PST and adds to it rather than starting a new file.
                    string pstPath = Path.Combine(userFolder, "Mailbackup.pst");
                    string pstFileName = "MailBackup";
                    MailOperations mailOperations = new MailOperations(m_objTokenHandler, logger,m_CExeHandler);

                    // An empty parent id is passed here, while ProcessFolders passes a folder's id
                    // to fetch that folder's children.
                    var mailFolders = mailOperations.GetMailFolders(ref error, user, "");
                    if (!string.IsNullOrEmpty(error))
                    {
                        logger.WriteLog($"[API Error]: {error}", 119);
                        return;
                    }
                    // An existing PST is reopened so that folders from earlier runs are found by
                    // name and reused. Only a newly created file gets the store display name set.
                    if (File.Exists(pstPath))
                    {
                        // The using declaration keeps the PST open until the awaited folder walk
                        // finishes, then disposes it.
                        using var pst = PersonalStorage.FromFile(pstPath);
                        await ProcessFolders(mailFolders, pst, user, logger);
                    }
                    else
                    {
                        using var pst = PersonalStorage.Create(pstPath, FileFormatVersion.Unicode);
                        pst.Store?.ChangeDisplayName(pstFileName);
                        await ProcessFolders(mailFolders, pst, user, logger);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[SaveMessage Exception]: {ex.Message}", 146);
            }
        }

        public void initializeDatabase()
        {
        }

        /// <summary>
        /// Walks one level of source folders and, through recursion, all their descendants. Each
        /// source folder gets a same-named PST folder under parentPstFolder, or under the root when
        /// that is null. Its messages are copied in and its progress is recorded. Exceptions for
        /// one folder are logged and the loop moves on to the next folder.
        /// </summary>
        public async Task ProcessFolders(List<GraphMailFolder> folders, PersonalStorage pst, string user, LogGenerator logger, FolderInfo parentPstFolder = null)
        {
            try
            {
                if (m_stop || CheckUserStopStatus(user, logger))
                {
                    return;
                }
                // Local to this call, so it only maps source ids within the current sibling list;
                // deeper levels get their own map.
                var folderMap = new Dictionary<string, FolderInfo>();

                foreach (var folder in folders)
                {
                    try
                    {
                        try
                        {
                            if (m_stop || CheckUserStopStatus(user, logger))
                            {
                                return;
                            }
                            // The shared status is reused per folder: FileId holds the folder
                            // name, FileSize its total item count, and UploadedBytes the number of
                            // messages handled so far.
                            m_fileProgressStatus.FileId = folder.displayName;
                            m_fileProgressStatus.FileSize = folder.totalItemCount.ToString();
                            m_fileProgressStatus.UploadedBytes = "0";
                            fileProgressStatusService.Write(m_fileProgressStatus, false);
                            string error = "";
                            var mailOperations = new MailOperations(m_objTokenHandler, logger, m_CExeHandler);
                            FolderInfo pstFolder = null;
                            if (!folderMap.ContainsKey(folder.id))
                            {
                                // Use provided parent or Root folder
                                FolderInfo parentFolder = parentPstFolder ?? pst.RootFolder;
                                // Lookup is by display name. Two source folders with the same name
                                // under one parent therefore land in the same PST folder, and a
                                // rerun reuses folders it made before.
                                pstFolder = parentFolder.GetSubFolder(folder.displayName);
                                if (pstFolder == null)
                                {
                                    pstFolder = parentFolder.AddSubFolder(folder.displayName);
                                    logger.WriteLog($"Folder '{folder.displayName}' created successfully.", 360, "ProcessFolders");
                                }
                                else
                                {
                                    logger.WriteLog($"Folder '{folder.displayName}' already exists in PST. Reusing it.", 364, "ProcessFolders");
                                }

                                folderMap[folder.id] = pstFolder;
                            }
                            else
                            {
                                pstFolder = folderMap[folder.id]; // Already created
                            }

                            string savefoldererror = "";
                            // Records the folder in the user's metadata database with INSERT OR
                            // IGNORE, so rows that clash with an existing key are skipped. The
                            // error text it returns is not checked here.
                            SaveFolderToDatabase(user,folder.displayName,folder.id,folder.displayName, logger, ref savefoldererror);
                            var messagesResult = mailOperations.GetMessages(user, folder.id, ref error);

                            // The filter runs only on a successful, non-null result when both
                            // dates are set. A date string not in dd-MM-yyyy form makes ParseExact
                            // throw, and the catch for this folder then logs it and skips the
                            // folder.
                            if (messagesResult != null && messagesResult.IsSuccess && messagesResult.Data != null && !string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(enddate))
                            {
                                string startStr = startDate.Trim();
                                string endStr = enddate.Trim();
                                DateTime start = DateTime.ParseExact(startStr, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                                DateTime end = DateTime.ParseExact(endStr, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                                // Widens the end to the last tick of its day, so an end date D
                                // keeps messages created up to D 23:59:59.9999999, and the range
                                // includes the whole end day.
                                end = end.AddDays(1).AddTicks(-1);
                                var filteredItems = messagesResult.Data.Where(x => x.CreatedDateTime >= start && x.CreatedDateTime <= end).ToList();
                                messagesResult.Data = filteredItems;
                            }
                            // A fetch error is only logged; processing continues with whatever
                            // messagesResult holds, which may be null.
                            if (!string.IsNullOrEmpty(error))
                            {
                                logger.WriteLog($"[Email Error]: {error}", 397);
                            }
                            // Counts only messages that pass the incremental skip, so the demo cap
                            // and the progress figure ignore messages already backed up.
                            int currentCount = 0;
                                if (m_stop || CheckUserStopStatus(user, logger))
                                {
                                    return;
                                }
                                if (messagesResult?.Data != null)
                            {
                                foreach (var graphMail in messagesResult.Data)
                                {
                                    if (m_stop || CheckUserStopStatus(user, logger))
                                    {
                                        return;
                                    }
                                    if (m_incremental == true)
                                    {
                                        // Opens the metadata database once per message. A missing
                                        // database file counts as "not backed up", so the first
                                        // incremental run copies everything.
                                        if (isEmailAlreadyExists(user, graphMail.MessageId))
                                        {
                                            continue;
                                        }
                                    }
                                    currentCount++;
                                    // The counter is raised before this test, so the 101st message
                                    // triggers the break and exactly 100 are attempted.
                                    if (m_demo && currentCount > 100)
                                    {
                                        m_fileProgressStatus.Remark = "Demo only 100 email par folder";
                                        fileProgressStatusService.Write(m_fileProgressStatus, false);
                                        break;
                                    }
                                    // Progress is written before each download, so the figure
                                    // shows the message being worked on rather than those
                                    // finished.
                                    m_fileProgressStatus.UploadedBytes = currentCount.ToString();
                                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                                    try
                                    {
                                        // MIME bytes are loaded as a MailMessage, converted to a
                                        // MapiMessage and added to the PST folder. The metadata
                                        // row is written only after AddMessage succeeds, so a
                                        // failed message has no row and is tried again on the next
                                        // incremental run.
                                        var mimeResult = mailOperations.GetMimeContent(user, graphMail.MessageId, ref error);
                                        if (mimeResult?.IsSuccess == true && mimeResult.MimeBytes != null)
                                        {
                                            using var ms = new MemoryStream(mimeResult.MimeBytes);
                                            var mailMessage = MailMessage.Load(ms);
                                            var outlookMessage = MapiMessage.FromMailMessage(mailMessage);
                                            pstFolder.AddMessage(outlookMessage);
                                            string messageadditionerror = "";
                                            SaveEmailItemToDatabase(user, folder.id,graphMail.MessageId,mailMessage.Subject,logger,ref messageadditionerror);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure on one message is logged by its id, and the
                                        // loop continues with the next message.
                                        logger.WriteLog($"Email Error ({graphMail.MessageId}): {ex.Message}", 446);
                                    }
                                }
                            }
                            // Final count for this folder, then one history entry, then a write
                            // with the true flag to close out the folder's status.
                            m_fileProgressStatus.UploadedBytes = currentCount.ToString();
                            fileProgressStatusService.Write(m_fileProgressStatus, false);
                            fileProgressStatusService.Write(m_fileProgressStatus, false);
                            m_HistorySave.Add(m_fileProgressStatus);
                            fileProgressStatusService.Write(m_fileProgressStatus, true);
                            // Recursively process child folders
                            var childFolders = mailOperations.GetMailFolders(ref error, user, folder.id);
                            if (childFolders != null && childFolders.Count > 0)
                            {
                                await ProcessFolders(childFolders, pst, user, logger, pstFolder); // pass parent folder here

                                // Re-checked after the recursive call so that a stop seen deep in
                                // the tree also ends this level instead of moving to the next
                                // sibling.
                                if (m_stop || CheckUserStopStatus(user, logger))
                                {
                                    return;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.WriteLog($"Folder Error ({folder.displayName}): {ex.Message}", 474);
                        }
                    }
                    finally
                    {
                        // Runs on every exit from the folder body, including the early returns on
                        // stop and caught errors, so the status is always written with the true
                        // flag.
                        fileProgressStatusService.Write(m_fileProgressStatus, true);
                    }
                }
            }
            catch (Exception e)
            {
                logger.WriteLog($"[ProcessFolders Exception]: {e.Message}", 484);
            }
        }

        /// <summary>
        /// Looks up the per-user database file BackupMetadata_&lt;userId&gt;.db in the application
        /// base directory. It returns false when the file is absent, and otherwise reports whether
        /// the Folders table has at least one row with this FolderId.
        /// </summary>
        public static bool isFolderAlreadyAvailable(string folderId, string userId)
        {
            string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackupMetadata_"+userId+".db");
            if (!File.Exists(dbPath))
            {
                return false;
            }
            string connectionString = "Data Source=" + dbPath;
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand(
                    "SELECT COUNT(1) FROM Folders WHERE FolderId = @FolderId;", conn))
                {
                    cmd.Parameters.AddWithValue("@FolderId", folderId);
                    long count = (long)cmd.ExecuteScalar();
                    return count > 0; // true if already exists
                }
            }
        }
        /// <summary>
        /// Same database lookup as above against FolderItems. The match is on ItemId alone, so a
        /// message recorded under any folder counts as existing.
        /// </summary>
        public static bool isEmailAlreadyExists(string userid, string messageID)
        {
            string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackupMetadata_" + userid + ".db");
            if (!File.Exists(dbPath))
            {
                return false;

            }
            string connectionString = "Data Source=" + dbPath;
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand(
                    "SELECT COUNT(1) FROM FolderItems WHERE ItemId = @ItemId;", conn))
                {
                    cmd.Parameters.AddWithValue("@ItemId", messageID);
                    long count = (long)cmd.ExecuteScalar();
                    return count > 0;
                }
            }
        }

        /// <summary>
        /// Unlike the lookups, this does not check that the database file exists first. Any
        /// failure, such as a missing table, is caught, logged and returned through error instead
        /// of thrown. Null arguments are stored as empty strings.
        /// </summary>
        public void SaveFolderToDatabase(string userId, string folderName,string folderId,string childFolderID,LogGenerator logger, ref string error)
        {
            string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackupMetadata_" + userId + ".db");
            string connectionString = "Data Source=" + dbPath;
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand(@"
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
                logger.WriteLog($"[Folder Insert Error]: {ex.Message}", 586);
            }
        }
        /// <summary>
        /// A plain INSERT, so each call adds a row unless a table constraint rejects it. A rejected
        /// or failed insert is logged and reported through error, and the caller goes on.
        /// </summary>
        public static void SaveEmailItemToDatabase(string userid,string folderId, string itemId, string subject,LogGenerator logger, ref string error)
        {
            string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackupMetadata_" + userid + ".db");
            string connectionString = "Data Source=" + dbPath;
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand(@"
                INSERT INTO FolderItems (FolderId, ItemId, Subject) 
                VALUES (@FolderId, @ItemId, @Subject);", conn))
                    {
                        cmd.Parameters.AddWithValue("@FolderId", folderId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@ItemId", itemId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@Subject", subject ?? string.Empty);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                logger.WriteLog($"[Item Insert Error]: {ex.Message}", 617);
            }
        }

        /// <summary>
        /// Returns true immediately once the flag is set; otherwise it asks the job status handler.
        /// A status of stopped or Processstop raises the flag, marks the user's mail mapping as
        /// Processstop, and writes "User Stopped" to the progress file. Later calls then
        /// short-circuit.
        /// </summary>
        private bool CheckUserStopStatus(string user, LogGenerator logger)
        {
            if (m_stop == true)
            {
                return true;
            }
            try
            {
                StatusEnum currentStatus = m_objExecutionHandler.GetCurrentJobStatus();
                if (currentStatus == StatusEnum.stopped || currentStatus == StatusEnum.Processstop)
                {
                    m_stop = true;
                    logger.WriteLog($"Stopped by user", 630);
                    objMappingService.UpdateStatus(m_jobid, user, TypeEnum.Mail, StatusEnum.Processstop, $"stopped by user");
                    m_fileProgressStatus.Status = "User Stopped";
                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // If reading the status fails, the error is only logged and the method falls
                // through to the current flag, so the backup keeps running.
                logger.WriteLog($"[Stop Check Error]: {ex.Message}", 639);
            }

            return m_stop;
        }

        /// <summary>
        /// Selected-folder variant. Each chosen folder becomes a top-level PST folder, its messages
        /// are copied with the same date, incremental and demo rules as ProcessFolders, and all of
        /// its subfolders are then handed to ProcessFolders unfiltered. Errors outside a single
        /// message end the whole method and are logged.
        /// </summary>
        public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
        {
            string error = "";
            var user = userInfo.UserId;

            try
            {
                // Flushes the incoming status with the true flag before any folder is touched.
                fileProgressStatusService.Write(m_fileProgressStatus, true);

                string pstPath = Path.Combine(SaveFolder, "Mailbackup.pst");

                // Open/Create Logic
                var pst = File.Exists(pstPath)
                    ? PersonalStorage.FromFile(pstPath, true)
                    : PersonalStorage.Create(pstPath, FileFormatVersion.Unicode);

                // The PST, opened if present or else created, stays open for every selected folder
                // and is disposed when the loop ends or returns early on stop.
                using (pst)
                {
                    var mailOperations = new MailOperations(m_objTokenHandler, logger, m_CExeHandler);
                    string pstFileName = "MailBackup";
                    // Unlike the full-mailbox path, the display name is set on every run,
                    // including when an existing file is reopened.
                    pst.Store.ChangeDisplayName(pstFileName);

                    // Only process folders of this user that are selected and have a path
                    var rootFolders = selectivelist
                    .Where(x => x.Id == user && !string.IsNullOrEmpty(x.Paths) && x.isSelected)
                    .ToList();

                    // Each entry is placed directly under the PST root, whatever its depth in the
                    // source mailbox.
                    foreach (var folderItem in rootFolders)
                    {
                        if (m_stop || CheckUserStopStatus(user, logger)) return;

                        fileProgressStatusService.Write(m_fileProgressStatus, true);
                        m_fileProgressStatus.FileId = folderItem.Name;
                        fileProgressStatusService.Write(m_fileProgressStatus, false);

                        // Create folder structure. If folder exists (from prev cycle), GetSubFolder resolves it.
                        FolderInfo currentPstFolder = pst.RootFolder;
                        // An entry with no name falls back to "Folder", so several unnamed
                        // selections share one PST folder.
                        string safeFolderName = string.IsNullOrEmpty(folderItem.Name) ? "Folder" : folderItem.Name;

                        // Check specific folder existence
                        FolderInfo existingFolder = currentPstFolder.GetSubFolder(safeFolderName);
                        if (existingFolder == null)
                        {
                            currentPstFolder = currentPstFolder.AddSubFolder(safeFolderName);
                            logger.WriteLog($"[PST] Created Folder at Root: {safeFolderName}", 201, "selectiveMailBoxPst");
                        }
                        else
                        {
                            currentPstFolder = existingFolder;
                            logger.WriteLog($"[PST] Reusing Root Folder: {safeFolderName}", 206, "selectiveMailBoxPst");
                        }

                        // Determine folder ID. Fallback to Paths if FolderId is empty
                        string graphFolderId = !string.IsNullOrEmpty(folderItem.folderId) ? folderItem.folderId : folderItem.Paths;

                        // Download Emails in this folder
                        var messagesResult = mailOperations.GetMessages(user, graphFolderId, ref error);

                        // The error is cleared before continuing so it does not mark the next
                        // folder as failed. The folder's messages and children are both skipped.
                        if (!string.IsNullOrEmpty(error))
                        {
                            logger.WriteLog($"[Selective API Error] Folder {folderItem.Name}: {error}", 215, "selectiveMailBoxPst");
                            error = "";
                            continue;
                        }

                        // Apply Date Filter (if date range is active)
                        if (messagesResult != null && messagesResult.IsSuccess && messagesResult.Data != null
                            && !string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(enddate))
                        {
                            string startStr = startDate.Trim();
                            string endStr = enddate.Trim();
                            DateTime start = DateTime.ParseExact(startStr, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                            DateTime end = DateTime.ParseExact(endStr, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                            end = end.AddDays(1).AddTicks(-1);

                            var filteredItems = messagesResult.Data.Where(x => x.CreatedDateTime >= start && x.CreatedDateTime <= end).ToList();
                            messagesResult.Data = filteredItems;
                        }

                        int currentCount = 0;
                        if (messagesResult?.Data != null)
                        {
                            // Unlike ProcessFolders, FileSize here is the message count after date
                            // filtering, not the folder's total item count.
                            m_fileProgressStatus.FileSize = messagesResult.Data.Count.ToString();

                            foreach (var graphMail in messagesResult.Data)
                            {
                                if (m_stop || CheckUserStopStatus(user, logger)) return;

                                // Same skip rule as the full path: in incremental mode a message
                                // id already in FolderItems is not counted or copied.
                                if (m_incremental && isEmailAlreadyExists(user, graphMail.MessageId))
                                {
                                    continue;
                                }

                                currentCount++;

                                // As in ProcessFolders, the 101st message breaks the loop. Here
                                // FileId is overwritten with "Demo Limit" until the next folder
                                // sets it again, and the child folders are still processed
                                // afterwards.
                                if (m_demo && currentCount > 100)
                                {
                                    logger.WriteLog($"Demo limit (100) reached for folder: {folderItem.Name}", 256, "selectiveMailBoxPst");
                                    m_fileProgressStatus.FileId = "Demo Limit";
                                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                                    fileProgressStatusService.Write(m_fileProgressStatus, true);
                                    break;
                                }

                                // Progress and a history entry are recorded before the download is
                                // attempted, so they count attempts rather than successful copies.
                                m_fileProgressStatus.UploadedBytes = currentCount.ToString();
                                fileProgressStatusService.Write(m_fileProgressStatus, false);
                                m_HistorySave.Add(m_fileProgressStatus);

                                try
                                {
                                    var mimeResult = mailOperations.GetMimeContent(user, graphMail.MessageId, ref error);
                                    if (mimeResult?.IsSuccess == true && mimeResult.MimeBytes != null)
                                    {
                                        using var ms = new MemoryStream(mimeResult.MimeBytes);
                                        var mailMessage = MailMessage.Load(ms);
                                        var outlookMessage = MapiMessage.FromMailMessage(mailMessage);

                                        currentPstFolder.AddMessage(outlookMessage);

                                        string subError = "";
                                        // The row is keyed by the id used for the fetch, which may
                                        // be the Paths value when folderId is empty. It is written
                                        // only after the message was added to the PST.
                                        SaveEmailItemToDatabase(user, graphFolderId, graphMail.MessageId, mailMessage.Subject, logger, ref subError);
                                    }
                                    m_HistorySave.Add(m_fileProgressStatus);
                                }
                                catch (Exception ex)
                                {
                                    logger.WriteLog($"Email Error ({graphMail.MessageId}): {ex.Message}", 289, "selectiveMailBoxPst");
                                }
                            }
                        }

                        // Recursively Check for Child Folders
                        var childFolders = mailOperations.GetMailFolders(ref error, user, graphFolderId);
                        // Children of a selected folder go through ProcessFolders in full. They
                        // are not filtered by the selection list, and the same-named PST folder is
                        // their parent.
                        if (childFolders != null && childFolders.Count > 0)
                        {
                            await ProcessFolders(childFolders, pst, user, logger, currentPstFolder);

                            if (m_stop || CheckUserStopStatus(user, logger)) return;
                        }

                        // Closes out this folder's status with the true flag before the next
                        // selected entry starts.
                        fileProgressStatusService.Write(m_fileProgressStatus, true);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"[selectiveMailBoxPst Exception]: {ex.Message}", 312, "selectiveMailBoxPst");
            }
        }
    }
}
