/*
 * Exports a user's mailbox as one PDF per message, mirroring the mail folder tree as directories
 * on disk. SaveMessage picks one of two paths: the user's selected items (selectiveMailBoxPst) or
 * the full top-level folder list. Both paths end in ProcessFoldersToPdf, which walks child folders
 * recursively. Each message is fetched as MIME, loaded as a mail message, saved to MHTML in memory
 * and rendered to PDF. One shared progress record is updated throughout and snapshotted per
 * folder, and a per-user SQLite file records folders and feeds the incremental skip. Stop requests
 * are polled before each folder and each message.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Words;
using Aspose.Words.Drawing;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Serialization;
using static LocalOprations.EntityRelationHandler;

namespace LorraVia
{
    /// <summary>
    /// One instance carries the job's progress record, stop flag, demo limit and date and
    /// incremental settings, which every method below reads or mutates.
    /// </summary>
    public class mailPDF : IFileExtention
    {
        // =========================================================================
        // Core Fields & Services
        // =========================================================================
        private XmlUserMappingService objMappingService = new XmlUserMappingService();
        /// <summary>
        /// Persists m_fileProgressStatus. Passing true as the second argument marks the record
        /// completed; that call is made before the record is repointed at the next folder or item.
        /// </summary>
        private XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        private XmlExecutionStatusService xmlService = new XmlExecutionStatusService();

        /// <summary>
        /// Built in both constructors from xmlService and the job id. CheckUserStopStatus polls it
        /// for the job's current status.
        /// </summary>
        private CExecutionHandlerForBackend m_objExecutionHandler;
        private MOCommunicator.TokkenHandler m_objTokenHandler;
        private LogGenerator m_objLogger;
        private CExecutionHandlerForBackend m_CExeHandler;
        private MigrationHistoryService m_HistorySave;

        /// <summary>
        /// Single mutable record shared by every folder and message step. FileId, FileSize,
        /// UploadedBytes and Remark are overwritten as the run advances, and copies are taken for
        /// m_HistorySave.
        /// </summary>
        private CommonAPI.FileProgressStatus m_fileProgressStatus;

        /// <summary>
        /// When true, each folder stops after 100 counted messages.
        /// </summary>
        private bool m_demo;
        /// <summary>
        /// Volatile so that a stop seen on one thread is visible to others. Once set it is never
        /// cleared here, so every later check short-circuits.
        /// </summary>
        private volatile bool m_stop;
        public string m_jobid;

        /// <summary>
        /// In selective mode, only entries whose Id equals the user id, whose Paths is non-empty
        /// and that are marked selected are exported.
        /// </summary>
        public List<Items> selectivelist;
        private bool m_selective;
        /// <summary>
        /// Only the second constructor sets these. With the defaults, no message is skipped as
        /// already saved and no date filter applies.
        /// </summary>
        bool m_incremental = false;
        /// <summary>
        /// Expected as dd-MM-yyyy. The date filter runs only when both this and startDate are
        /// non-empty.
        /// </summary>
        string startDate = string.Empty;
        string enddate = string.Empty;

        // =========================================================================
        // Constructors
        // =========================================================================
        public mailPDF(
            TokkenHandler tokenHandler,
            LogGenerator logger,
            bool m_bool,
            FileProgressStatus initialStatus,
            string Jobid,
            MigrationHistoryService historySave,
            bool selective,
            List<Items> fullbackup)
        {
            // This constructor leaves incremental off and both dates empty, so it always produces
            // a full, unfiltered export.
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

        public mailPDF(TokkenHandler tokenHandler, LogGenerator logger, bool m_bool, FileProgressStatus initialStatus,
            string Jobid, MigrationHistoryService historySave, bool selective, List<Items> fullbackup, string startDate, string endDate, bool incremental)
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
            // Dates are stored exactly as given and parsed later, per folder. An ill-formed value
            // therefore fails during export, not here.
            this.startDate = startDate;
            this.enddate = endDate;
        }
        // =========================================================================
        // Entry Points
        // =========================================================================
        public async void SaveMessage(User userInfo, LogGenerator logger)
        {
            string error = "";
            try
            {
                string userId = userInfo.UserId;

                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog($"[Error]: {error}", 91, "SaveMessage");
                    return;
                }

                // The output root is DestinationPath/UserName/Mailbackup, and every exported
                // folder becomes a subdirectory beneath it.
                string EmailSavePath = Path.Combine(userInfo.DestinationPath, userInfo.UserName, "Mailbackup");
                if (!Directory.Exists(EmailSavePath))
                    Directory.CreateDirectory(EmailSavePath);

                // Selective mode exports only the chosen items and their subfolders. Otherwise the
                // top-level folders are listed with an empty parent id and walked recursively.
                if (m_selective)
                {
                    await selectiveMailBoxPst(userInfo, EmailSavePath, logger);
                }
                else
                {
                    var mails_operations = new MailOperations(m_objTokenHandler, logger, m_CExeHandler);
                    var folders = mails_operations.GetMailFolders(ref error, userId, "");

                    // A failure listing the top-level folders abandons the whole export for this
                    // user.
                    if (!string.IsNullOrEmpty(error))
                    {
                        logger.WriteLog($"[API Error]: {error}", 121, "SaveMessage");
                        return;
                    }
                    await ProcessFoldersToPdf(folders, EmailSavePath, userId, logger);
                }
            }
            catch (Exception ex) { logger.WriteLog($"[SaveMessageAsEml Exception]: {ex.Message}", 130, "SaveMessage"); }
        }
        /// <summary>
        /// For each selected item, in order: repoint the progress record, create the folder
        /// directory, fetch and optionally date-filter its messages, and convert each message to
        /// PDF. It then records a history snapshot and hands the item's child folders to
        /// ProcessFoldersToPdf. Exceptions outside the per-message try propagate to SaveMessage's
        /// catch and end the remaining items; a date that fails to parse is one such exception.
        /// </summary>
        public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
        {
            string user = userInfo.UserId;
            var itemsToSave = selectivelist.Where(x => x.Id == user && !String.IsNullOrEmpty(x.Paths) && x.isSelected).ToList();
            string error = "";

            foreach (var item in itemsToSave)
            {
                if (m_stop || CheckUserStopStatus(user, logger)) break;
                // Closes out the previous item's record as completed before FileId switches to
                // this item.
                fileProgressStatusService.Write(m_fileProgressStatus, true);
                m_fileProgressStatus.FileId = item.Name;
                fileProgressStatusService.Write(m_fileProgressStatus);

                var mails_operations = new MailOperations(m_objTokenHandler, logger, m_CExeHandler);

                string folderPath = Path.Combine(SaveFolder, SanitizeFolderName(item.Name));
                if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);

                var result = mails_operations.GetMessages(user, item.folderId, ref error);




                // Keeps messages whose CreatedDateTime falls inside a whole-day range, compared as
                // returned with no time-zone conversion. If start and end are the same day, every
                // message created on that day passes.
                if (result is not null && result.IsSuccess && result.Data is not null && !string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(enddate))
                {
                    const string Fmt = "dd-MM-yyyy";
                    var invariant = CultureInfo.InvariantCulture;

                    string s = startDate.Trim();
                    string e = enddate.Trim();

                    DateTime start = DateTime.ParseExact(s, Fmt, invariant);
                    // Adding one day and subtracting one tick moves end to the last tick of the
                    // end day, which makes the end date inclusive.
                    DateTime end = DateTime.ParseExact(e, Fmt, invariant).AddDays(1).AddTicks(-1);

                    var filtered = result.Data
                        .Where(x => x.CreatedDateTime >= start && x.CreatedDateTime <= end)
                        .ToList();

                    result.Data = filtered;
                }




                if (!string.IsNullOrEmpty(error)) logger.WriteLog($"[Email Error]: {error}", 185, "selectiveMailBoxPst");

                // Rechecked after the fetch so that a stop requested while messages were loading
                // is honoured before any conversion.
                if (m_stop || CheckUserStopStatus(user, logger)) break;

                int count = 0;
                if (result?.Data is not null)
                {
                    foreach (var msg in result.Data)
                    {
                        try
                        {
                            // This returns rather than breaks. A stop here skips this item's final
                            // count, its history snapshot, its child folders and every remaining
                            // item.
                            if (m_stop || CheckUserStopStatus(user, logger)) return;


                            // The incremental skip comes before count++, so messages already saved
                            // count toward neither the demo limit nor UploadedBytes.
                            if (m_incremental)
                            {
                                if (isEmailAlreadyExists(user, msg.MessageId)) continue;


                            }

                            count++;
                            // count is 101 on the message that triggers this, so at most 100 PDFs
                            // are written per folder in demo mode.
                            if (m_demo && count > 100)
                            {
                                m_fileProgressStatus.Remark = "Demo only 100 email par folder";
                                fileProgressStatusService.Write(m_fileProgressStatus);
                                break;
                            }

                            // UploadedBytes holds the running message count as text, not a byte
                            // total.
                            m_fileProgressStatus.UploadedBytes = count.ToString();
                            fileProgressStatusService.Write(m_fileProgressStatus);

                            var mimeResult = mails_operations.GetMimeContent(user, msg.MessageId, ref error);
                            if (mimeResult?.IsSuccess == true && mimeResult.MimeBytes is not null)
                            {
                                using (var mimeMemoryStream = new MemoryStream(mimeResult.MimeBytes))
                                {
                                    // The MIME bytes become an Aspose.Email message. It is written
                                    // to MHTML, which Aspose.Words loads and renders as PDF.
                                    var mailMessage = Aspose.Email.MailMessage.Load(mimeMemoryStream);

                                    string subject = SanitizeFileName(mailMessage.Subject);
                                    if (string.IsNullOrEmpty(subject)) subject = "Email_Message";

                                    string fileName = Path.Combine(folderPath, subject + ".pdf");


                                    // Existing files are never overwritten. If "Report.pdf"
                                    // exists, "Report_1.pdf" is tried, then "Report_2.pdf", and
                                    // the first free name wins.
                                    int counter = 1;
                                    string outputPath = fileName;
                                    while (File.Exists(outputPath))
                                    {
                                        outputPath = Path.Combine(folderPath, $"{subject}_{counter}.pdf");
                                        counter++;
                                    }

                                    using (var finalMemoryStream = new MemoryStream())
                                    {
                                        mailMessage.Save(finalMemoryStream, SaveOptions.DefaultMhtml);
                                        // Save leaves the stream positioned at its end, and
                                        // Document reads from the current position, so the stream
                                        // is rewound first.
                                        finalMemoryStream.Position = 0;

                                        Aspose.Words.Document doc = new Aspose.Words.Document(finalMemoryStream);
                                        doc.Save(outputPath, Aspose.Words.SaveFormat.Pdf);
                                    }
                                    logger.WriteLog($"Saved Email PDF: {outputPath}", 251, "selectiveMailBoxPst");
                                    string dbError = "";
                                    // Runs only after the PDF is written. Its error string lands
                                    // in dbError and is not inspected, so a database failure
                                    // leaves the PDF in place.
                                    MailPST.SaveEmailItemToDatabase(user, item.folderId, msg.MessageId, mailMessage.Subject, logger, ref dbError);
                                }
                            }
                        }
                        catch (Exception ex) { logger.WriteLog($"Email Error ({msg.MessageId}): {ex.Message}", 257, "selectiveMailBoxPst"); }
                    }
                }

                // The final count is written even when the loop ended at the demo limit.
                m_fileProgressStatus.UploadedBytes = count.ToString();
                fileProgressStatusService.Write(m_fileProgressStatus);

                // A separate object is built because m_fileProgressStatus keeps changing; this
                // copy freezes the item's name, size and count.
                var destinationHistory = new CommonAPI.FileProgressStatus
                {
                    SourcePath = m_fileProgressStatus.SourcePath,
                    DestinationPath = m_fileProgressStatus.DestinationPath,
                    FileId = item.Name,
                    FileSize = m_fileProgressStatus.FileSize,
                    UploadedBytes = m_fileProgressStatus.UploadedBytes,
                    Remark = ""
                };
                m_HistorySave.Add(destinationHistory);

                // Children of a selected item are exported beneath its directory. Their own
                // entries in selectivelist are not consulted.
                var childFolders = mails_operations.GetMailFolders(ref error, user, item.folderId);
                if (childFolders?.Count > 0)
                    await ProcessFoldersToPdf(childFolders, folderPath, user, logger);
            }
        }

        /// <summary>
        /// Depth-first export. Each folder gets a directory under parentPath, a Folders row, its
        /// messages as PDFs and a history snapshot, and its children are processed before the next
        /// sibling. A failing folder is logged by its own catch and the loop moves on. A stop
        /// returns from the current level, and each caller's loop then breaks on its next check.
        /// </summary>
        public async Task ProcessFoldersToPdf(List<GraphMailFolder> folders, string parentPath, string user, LogGenerator logger)
        {
            try
            {
                if (m_stop || CheckUserStopStatus(user, logger)) return;
                // Marks the record completed as this level starts, before the loop repoints it at
                // a folder.
                fileProgressStatusService.Write(m_fileProgressStatus, true);

                foreach (var folder in folders)
                {
                    try
                    {
                        if (m_stop || CheckUserStopStatus(user, logger)) break;
                        fileProgressStatusService.Write(m_fileProgressStatus, true);
                        m_fileProgressStatus.FileId = folder.displayName;
                        // FileSize is the folder's totalItemCount, while UploadedBytes counts
                        // exported messages. Date filtering, incremental skips or the demo limit
                        // leave UploadedBytes below FileSize.
                        m_fileProgressStatus.FileSize = folder.totalItemCount.ToString();
                        m_fileProgressStatus.UploadedBytes = "0";

                        string error = "";
                        var mails_operations = new MailOperations(m_objTokenHandler, logger, m_CExeHandler);

                        string currentPath = Path.Combine(parentPath, SanitizeFolderName(folder.displayName));
                        if (!Directory.Exists(currentPath)) Directory.CreateDirectory(currentPath);



                        string dbError = "";
                        // The display name is passed as ChildFolderId as well. The row is written
                        // before messages are fetched, so it exists even if fetching fails.
                        this.SaveFolderToDatabase(user, folder.displayName, folder.id, folder.displayName, logger, ref dbError);
                        var result = mails_operations.GetMessages(user, folder.id, ref error);






                        // Same filter as the selective path. Here a date that fails to parse is
                        // caught by the folder's catch, so that folder gets no PDFs and the next
                        // sibling is tried.
                        if (result is not null && result.IsSuccess && result.Data is not null && !string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(enddate))
                        {
                            const string Fmt = "dd-MM-yyyy";
                            var invariant = CultureInfo.InvariantCulture;

                            string s1 = startDate.Trim();
                            string e = enddate.Trim();

                            DateTime start = DateTime.ParseExact(s1, Fmt, invariant);
                            DateTime end = DateTime.ParseExact(e, Fmt, invariant).AddDays(1).AddTicks(-1);

                            var filtered = result.Data
                                .Where(x => x.CreatedDateTime >= start && x.CreatedDateTime <= end)
                                .ToList();

                            result.Data = filtered;
                        }






                        if (!string.IsNullOrEmpty(error)) logger.WriteLog($"[Email Error]: {error}", 343, "ProcessFoldersToEml");

                        // Rechecked after the possibly slow fetch so that a stop takes effect
                        // before any conversion.
                        if (m_stop || CheckUserStopStatus(user, logger)) break;

                        int count = 0;
                        if (result?.Data is not null)
                        {
                            foreach (var msg in result.Data)
                            {

                                try
                                {
                                    if (m_stop || CheckUserStopStatus(user, logger)) return;

                                    if (m_incremental)
                                    {
                                        if (isEmailAlreadyExists(user, msg.MessageId)) continue;


                                    }

                                    count++;
                                    // The same per-folder demo cap as the selective path: the
                                    // 101st counted message ends the loop.
                                    if (m_demo && count > 100)
                                    {
                                        m_fileProgressStatus.Remark = "Demo only 100 email par folder";
                                        fileProgressStatusService.Write(m_fileProgressStatus);
                                        break;
                                    }

                                    m_fileProgressStatus.UploadedBytes = count.ToString();
                                    fileProgressStatusService.Write(m_fileProgressStatus);

                                    var mimeResult = mails_operations.GetMimeContent(user, msg.MessageId, ref error);

                                    if (mimeResult?.IsSuccess == true && mimeResult.MimeBytes is not null)
                                    {

                                        using (var mimeMemoryStream = new MemoryStream(mimeResult.MimeBytes))
                                        {

                                            var mailMessage = Aspose.Email.MailMessage.Load(mimeMemoryStream);


                                            string subject = SanitizeFileName(mailMessage.Subject);
                                            if (string.IsNullOrEmpty(subject)) subject = "Email_Message";


                                            string fileName = Path.Combine(currentPath, subject + ".pdf");


                                            int counter = 1;
                                            string outputPath = fileName;
                                            while (File.Exists(outputPath))
                                            {
                                                outputPath = Path.Combine(currentPath, $"{subject}_{counter}.pdf");
                                                counter++;
                                            }


                                            using (var finalMemoryStream = new MemoryStream())
                                            {
                                                mailMessage.Save(finalMemoryStream, SaveOptions.DefaultMhtml);
                                                finalMemoryStream.Position = 0;

                                                Aspose.Words.Document doc = new Aspose.Words.Document(finalMemoryStream);
                                                doc.Save(outputPath, Aspose.Words.SaveFormat.Pdf);
                                            }

                                            logger.WriteLog($"Saved Email PDF: {outputPath}", 409, "ProcessFoldersToEml");
                                            // dbError is shared with the folder insert above, so
                                            // it may still hold that earlier message.
                                            MailPST.SaveEmailItemToDatabase(user, folder.id, msg.MessageId, mailMessage.Subject, logger, ref dbError);
                                        }
                                    }
                                }
                                catch (Exception ex) { logger.WriteLog($"Email Error ({msg.MessageId}): {ex.Message}", 415, "ProcessFoldersToEml"); }
                            }
                        }

                        m_fileProgressStatus.UploadedBytes = count.ToString();
                        fileProgressStatusService.Write(m_fileProgressStatus);




                        // A snapshot, because the shared record is repointed at child folders
                        // right after this.
                        var destinationHistory = new CommonAPI.FileProgressStatus
                        {
                            SourcePath = m_fileProgressStatus.SourcePath,
                            DestinationPath = m_fileProgressStatus.DestinationPath,
                            FileId = folder.displayName,
                            FileSize = m_fileProgressStatus.FileSize,
                            UploadedBytes = m_fileProgressStatus.UploadedBytes,
                            Remark = ""
                        };
                        m_HistorySave.Add(destinationHistory);




                        // Children are listed with the current folder id as parent. Recursion
                        // depth equals the folder nesting depth.
                        var childFolders = mails_operations.GetMailFolders(ref error, user, folder.id);

                        if (childFolders?.Count > 0)
                        {
                            await ProcessFoldersToPdf(childFolders, currentPath, user, logger);
                        }
                    }
                    catch (Exception fex) { logger.WriteLog($"Folder Error ({folder.displayName}): {fex.Message}", 445, "ProcessFoldersToEml"); }
                }
            }
            catch (Exception ex) { logger.WriteLog($"[ProcessFoldersToEml Exception]: {ex.Message}", 451, "ProcessFoldersToEml"); }
        }
        /// <summary>
        /// Uses one SQLite file per user, BackupMetadata_{userId}.db in the application base
        /// directory, opened anew on each call. INSERT OR IGNORE drops a row that conflicts with a
        /// constraint on Folders instead of failing. Null arguments are stored as empty strings.
        /// Failures are reported through error and the log and are never thrown.
        /// </summary>
        public void SaveFolderToDatabase(string userId, string folderName, string folderId, string childFolderID, LogGenerator logger, ref string error)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string dbPath = Path.Combine(baseDir, $"BackupMetadata_{userId}.db");
            string connectionString = $"Data Source={dbPath}";

            try
            {
                using (var conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    using (var cmdFolder = new SQLiteCommand(@"
                INSERT OR IGNORE INTO Folders (UserId, FolderName, FolderId, ChildFolderId) 
                VALUES (@UserId, @FolderName, @FolderId, @ChildFolderId);", conn))
                    {
                        cmdFolder.Parameters.AddWithValue("@UserId", userId ?? string.Empty);
                        cmdFolder.Parameters.AddWithValue("@FolderName", folderName ?? string.Empty);
                        cmdFolder.Parameters.AddWithValue("@FolderId", folderId ?? string.Empty);
                        cmdFolder.Parameters.AddWithValue("@ChildFolderId", childFolderID ?? string.Empty);

                        cmdFolder.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                logger.WriteLog($"[Folder Insert Error]: {ex.Message}", 483, "SaveFolderToDatabase");
            }
        }

        /// <summary>
        /// Returns false when the user's metadata file does not exist yet, so a first incremental
        /// run saves everything. Exceptions from opening or querying are not caught here; callers
        /// catch them per message.
        /// </summary>
        public static bool isEmailAlreadyExists(string userid, string messageID)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string dbPath = Path.Combine(baseDir, $"BackupMetadata_{userid}.db");
            string connectionString = $"Data Source={dbPath}";

            if (!File.Exists(dbPath))
            {
                return false;
            }

            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(@"SELECT COUNT(1) FROM FolderItems WHERE ItemId = @ItemId;", conn))
                {
                    cmd.Parameters.AddWithValue("@ItemId", messageID);
                    // The provider returns COUNT as a 64-bit integer, hence the cast to long. Any
                    // count above zero means the message was saved before.
                    long count = (long)cmd.ExecuteScalar();
                    return count > 0;
                }
            }

        }






        // =========================================================================
        // Helpers
        // =========================================================================
        private bool CheckUserStopStatus(string user, LogGenerator logger)
        {
            // The cached flag avoids querying the execution handler again once a stop has been
            // seen.
            if (m_stop) return true;
            try
            {
                var currentStatus = m_objExecutionHandler.GetCurrentJobStatus();
                // Either Stop or Stopped counts. On first detection this sets m_stop, marks the
                // user's Mail mapping Stopped and writes a non-completed "User Stopped" record.
                // Later calls return at the cached check above, so these side effects happen once
                // per instance.
                if (currentStatus == StatusEnum.Stop || currentStatus == StatusEnum.Stopped)
                {
                    m_stop = true;
                    logger.WriteLog("Stopped by user", 530, "CheckUserStopStatus");
                    objMappingService.UpdateStatus(m_jobid, user, TypeEnum.Mail, StatusEnum.Stopped, "stopped by user");
                    m_fileProgressStatus.Status = "User Stopped";
                    fileProgressStatusService.Write(m_fileProgressStatus, isCompleted: false);
                    return true;
                }
            }
            catch (Exception ex) { logger.WriteLog($"[Stop Check Error]: {ex.Message}", 539, "CheckUserStopStatus"); }
            // If reading the status throws before m_stop is set, this returns false and the export
            // continues.
            return m_stop;
        }

        /// <summary>
        /// Colons become '-' before the invalid-character pass, so "Inbox: Archive" becomes "Inbox-
        /// Archive" rather than getting an underscore. Non-ASCII letters are kept here. A name made
        /// only of spaces trims to empty, and Path.Combine with an empty segment yields the parent
        /// path, so such a folder's PDFs land in the parent directory.
        /// </summary>
        private string SanitizeFolderName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Folder";
            name = name.Replace(":", "-");
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            foreach (var c in Path.GetInvalidPathChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        /// <summary>
        /// Invalid file-name characters become '_' first. On Windows ':' is among them, so the
        /// colon replacement only acts where ':' is valid. Next, only ASCII letters, digits, space,
        /// '-', '_', '.', '(' and ')' survive, so "Re: Q3 plan?" becomes "Re_ Q3 plan_" on Windows.
        /// A subject written entirely in non-Latin script empties out and falls back to "Email".
        /// The result is cut to 30 characters and trimmed, and it is never empty.
        /// </summary>
        private string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Email_Message";

            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = name.Replace(":", "-");


            var cleaned = new StringBuilder();
            foreach (char c in name)
            {
                if ((c >= 'a' && c <= 'z') ||
                    (c >= 'A' && c <= 'Z') ||
                    (c >= '0' && c <= '9') ||
                    c == ' ' || c == '-' || c == '_' || c == '.' || c == '(' || c == ')')
                {
                    cleaned.Append(c);
                }
            }
            name = cleaned.ToString().Trim();


            if (name.Length > 30)
            {
                name = name.Substring(0, 30).Trim();
            }


            if (string.IsNullOrEmpty(name)) name = "Email";

            return name;
        }

    }
}
