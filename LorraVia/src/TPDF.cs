/*
 * Backs up a user's to-do task lists to disk as PDF files, one per task, under
 * DestinationPath/UserName/TasksBackup. The folder hierarchy becomes nested directories.
 * SaveMessage creates the job-status handler and gets a token, then takes one of two paths: the
 * user's selected lists through selectiveMailBoxPst, or every top-level folder through
 * ProcessTaskDriveItems. Both descend through ProcessTaskFolderRecursive, which loads each
 * folder's items, may filter them by creation date and passes them to SaveTasksToPdfFiles. A
 * shared visited-id set keeps folders from being processed twice, and CheckUserStopStatus is
 * polled between steps so that a stop request ends the whole run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using Aspose.Email;
using Aspose.Email.Mapi;
using LorraVia;



namespace LorraVia
{
    public class TPDF : IFileExtention
    {
        private TokkenHandler m_objTokenHandler;
        private LogGenerator m_objLogger;
        private CExecutionHandlerForBackend m_CExeHandler;
        /// <summary>
        /// Created at the start of SaveMessage and read only by CheckUserStopStatus to poll the job
        /// status, so the other public entry points depend on SaveMessage having set it first.
        /// </summary>
        private CExecutionHandlerForBackend m_objExecutionHandler;
        /// <summary>
        /// Once set to true it stays true for this instance. Every loop checks it before doing more
        /// work, so a stop seen in any method unwinds the whole traversal. It is volatile so that a
        /// value set elsewhere is seen here.
        /// </summary>
        private volatile bool m_stop;
        private FileProgressStatus m_fileProgressStatus;
        /// <summary>
        /// Demo flag. When true, SaveTasksToPdfFiles saves at most 100 tasks in each folder batch
        /// and then stops that batch.
        /// </summary>
        private bool m_demo;
        public string m_jobid;
        private MigrationHistoryService m_HistorySave;
        private bool m_selective;
        /// <summary>
        /// Read by selectiveMailBoxPst. An entry is used only when its Id equals the user id, Paths
        /// is non-empty and isSelected is true. Its folderId serves as the task list id and its
        /// Name as the directory name.
        /// </summary>
        public List<CommonAPI.Items> selectivelist;

        // ---------- XML SERVICES ----------
        XmlUserMappingService objMappingService = new XmlUserMappingService();
        XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        XmlExecutionStatusService xmlService = new XmlExecutionStatusService();

        /// <summary>
        /// Ids of folders already processed in the current traversal. It compares
        /// case-insensitively, and a failed Add is how ProcessTaskFolderRecursive detects a repeat
        /// and skips it. It is cleared at the start of each full traversal, but not on the
        /// selective path.
        /// </summary>
        private HashSet<string> m_visitedFolderIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Creation-date range in dd-MM-yyyy format. It applies only when both ends are non-blank,
        /// and the first constructor leaves both empty, so no date filter is used in that case.
        /// </summary>
        private string Enddate = string.Empty;
        private string Startdate = string.Empty;

        // ---------- CONSTRUCTOR & VARIABLES ----------
        public TPDF(TokkenHandler tokenHandler, LogGenerator logger, bool is_Bool, FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<CommonAPI.Items> selectivelist)
        {
            m_objTokenHandler = tokenHandler;
            m_demo = is_Bool;
            m_fileProgressStatus = initialStatus;
            this.m_objLogger = logger;
            m_jobid = Jobid;
            m_HistorySave = historySave;
            m_selective = selective;
            this.selectivelist = selectivelist;
        }
        /// <summary>
        /// Same as the first constructor, but it also stores a start and end date, which turns on
        /// creation-date filtering in ProcessTaskFolderItemsDirect.
        /// </summary>
        public TPDF(TokkenHandler tokenHandler, LogGenerator logger, bool is_Bool, FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<CommonAPI.Items> selectivelist, string startdate, string enddate)
        {
            m_objTokenHandler = tokenHandler;
            m_demo = is_Bool;
            m_fileProgressStatus = initialStatus;
            this.m_objLogger = logger;
            m_jobid = Jobid;
            m_HistorySave = historySave;
            Enddate = enddate;
            Startdate = startdate;
            m_selective = selective;
            this.selectivelist = selectivelist;
        }

        // ---------- MAIN ENTRY POINT ----------
        public async void SaveMessage(User userInfo, LogGenerator logger)
        {
            try
            {
                // This must happen before the first CheckUserStopStatus call. Otherwise the status
                // poll throws inside that method's try, is only logged, and the stop request goes
                // unnoticed.
                m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobid);
                string errMsg = "";
                string user = userInfo.UserId;

                // Check stop before starting
                if (m_stop || CheckUserStopStatus(user, logger)) return;

                // A non-empty errMsg after this call aborts the run before any folder is touched.
                // The finally block below still writes the progress status.
                string token = m_objTokenHandler.GetToken(ref errMsg);
                if (!string.IsNullOrEmpty(errMsg))
                {
                    logger.WriteLog("[Error]: " + errMsg, 80, "SaveMessage");
                    return;
                }

                string fileExtension = userInfo.fileExtension;
                // A null UserName is replaced with an empty segment. For example, DestinationPath
                // D:\Out and user Ann give D:\Out\Ann\TasksBackup, while a null name gives
                // D:\Out\TasksBackup.
                string SaveFolder = Path.Combine(userInfo.DestinationPath, userInfo.UserName ?? "", "TasksBackup");

                // SELECTIVE MODE
                if (m_selective)
                {
                    // The selective path returns here, so the visited-id set is not cleared for
                    // it. Any ids left from an earlier run on the same instance still count as
                    // visited.
                    await selectiveMailBoxPst(userInfo, SaveFolder, logger);
                    return;
                }

                // --------------------- STARTING FOLDER TRAVERSAL ----------------------
                m_visitedFolderIds.Clear();

                // Get ALL folders under root
                List<FolderInfo> rootApiFolders = new TaskOperations(logger, m_objTokenHandler, m_CExeHandler).GetTaskFolders(user, "", ref errMsg);

                if (!string.IsNullOrEmpty(errMsg))
                {
                    logger.WriteLog("[API Error]: " + errMsg, 103, "SaveMessage");
                    return;
                }

                if (m_stop || CheckUserStopStatus(user, logger)) return;

                // The API folder records are copied into id/displayName pairs, which is the shape
                // the recursive traversal works on. A null result gives an empty list, and
                // ProcessTaskDriveItems then returns early.
                List<GraphTaskFolder> rootFolders = new List<GraphTaskFolder>();

                if (rootApiFolders != null)
                {
                    foreach (var folder in rootApiFolders)
                    {
                        rootFolders.Add(new GraphTaskFolder
                        {
                            id = folder.Id,
                            displayName = folder.DisplayName
                        });
                    }
                }

                await ProcessTaskDriveItems(rootFolders, token, user, SaveFolder, fileExtension, logger);
            }
            catch (Exception ex)
            {
                logger.WriteLog($"[SaveMessage Fatal Error]: {ex.Message}", 122, "SaveMessage");
            }
            finally
            {
                // Runs on every exit, including the early returns and caught exceptions, so the
                // last progress state is always written out.
                fileProgressStatusService.Write(m_fileProgressStatus, true);
            }
        }

        // ---------------------------------------------------------------------------------
        // ROOT FOLDERS LOOP
        // ---------------------------------------------------------------------------------
        public async Task ProcessTaskDriveItems(List<GraphTaskFolder> rootFolders, string token, string user, string SaveFolder, string fileEx, LogGenerator logger)
        {
            // The backup root is created before anything else, even when there are no folders to
            // process.
            if (!Directory.Exists(SaveFolder))
                Directory.CreateDirectory(SaveFolder);

            if (m_stop || CheckUserStopStatus(user, logger)) return;

            try
            {
                fileProgressStatusService.Write(m_fileProgressStatus, true);

                // Cleared again here, so calling this method directly also starts from an empty
                // visited set.
                m_visitedFolderIds.Clear();

                if (rootFolders == null || rootFolders.Count == 0)
                {
                    return;
                }

                foreach (var folder in rootFolders)
                {
                    if (m_stop || CheckUserStopStatus(user, logger)) return;

                    // Entries without an id are skipped rather than failing the loop. Duplicate
                    // ids are caught inside the recursive call.
                    if (folder == null || string.IsNullOrEmpty(folder.id)) continue;

                    // Recursive folder call (so nested folders also get selected traversal)
                    await ProcessTaskFolderRecursive(folder, SaveFolder, user, logger);
                }

            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[ProcessTaskDriveItems Error]: {ex.Message}", 166, "ProcessTaskDriveItems");
            }
            finally
            {
                // Progress is written with true both before the loop and in this finally block,
                // whatever the outcome.
                fileProgressStatusService.Write(m_fileProgressStatus, true);
            }
        }

        // ---------------------------------------------------------------------------------
        // RECURSIVE FOLDER TRAVERSAL (Crash-safe)
        // ---------------------------------------------------------------------------------
        private async Task ProcessTaskFolderRecursive(GraphTaskFolder folder, string parentFolderPath, string user, LogGenerator logger)
        {
            if (folder == null || string.IsNullOrEmpty(folder.id)) return;

            if (m_stop || CheckUserStopStatus(user, logger)) return;

            // HashSet.Add returns false when the id is already present. This stops a folder that
            // is reachable twice, or that lists itself as a child, from being exported again.
            if (!m_visitedFolderIds.Add(folder.id))
                return;

            try
            {
                fileProgressStatusService.Write(m_fileProgressStatus, true);

                // Root folder task items (directly in parentFolderPath, no nesting creation)
                if (string.IsNullOrWhiteSpace(folder.displayName))
                {
                    // A folder with no display name gets no subdirectory of its own. Its tasks go
                    // straight into the parent path, and its children are not fetched because of
                    // the return below.
                    await ProcessTaskFolderItemsDirect(folder, parentFolderPath, user, logger);
                    return; // Root folder handled
                }

                // Sub folder task items (separate directory for each sub folder)
                string subFolderName = folder.displayName.Trim();
                // A named folder gets its own directory, using the sanitized and possibly
                // truncated name. Two sibling folders whose names sanitize to the same text
                // therefore share one directory.
                string thisFolderPath = Path.Combine(parentFolderPath, SanitizeFileName(subFolderName));
                if (!Directory.Exists(thisFolderPath)) Directory.CreateDirectory(thisFolderPath);

                await ProcessTaskFolderItemsDirect(folder, thisFolderPath, user, logger);

                // STOP CHECK
                if (m_stop || CheckUserStopStatus(user, logger)) return;

                // LOAD CHILD REMOTE FOLDERS
                string error = "";
                // Child folders are listed by passing this folder's id as the parent. Any error, a
                // null result or an empty result ends the descent at this level without logging.
                List<FolderInfo> children = new TaskOperations(logger, m_objTokenHandler, m_CExeHandler).GetTaskFolders(user, folder.id, ref error);

                if (!string.IsNullOrEmpty(error) || children == null || children.Count == 0)
                    return;

                foreach (var child in children)
                {
                    if (m_stop || CheckUserStopStatus(user, logger)) return;

                    // Skips a child that is null, has no id, is the folder itself, or was already
                    // visited. The recursive call checks the visited set again, so this is an
                    // early filter.
                    if (child == null || string.IsNullOrEmpty(child.Id) ||
                        child.Id.Equals(folder.id, StringComparison.OrdinalIgnoreCase) ||
                        m_visitedFolderIds.Contains(child.Id))
                        continue;

                    GraphTaskFolder childGraph = new GraphTaskFolder
                    {
                        id = child.Id,
                        displayName = child.DisplayName
                    };

                    // Children are nested under this folder's directory, so the directory tree on
                    // disk mirrors the remote folder tree.
                    await ProcessTaskFolderRecursive(childGraph, thisFolderPath, user, logger);
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[Folder Recursive Error] Folder={folder.displayName}: {ex.Message}", 260, "ProcessTaskFolderRecursive");
            }
        }

        private async Task ProcessTaskFolderItemsDirect(GraphTaskFolder folder, string targetFolderPath, string user, LogGenerator logger)
        {
            // Without a target path there is nowhere to write the PDFs, so the folder is skipped
            // quietly.
            if (folder == null || string.IsNullOrEmpty(folder.id) || string.IsNullOrEmpty(targetFolderPath)) return;
            if (m_stop || CheckUserStopStatus(user, logger)) return;

            try
            {
                string err = "";
                var taskOps = new TaskOperations(logger, m_objTokenHandler, m_CExeHandler);
                var taskInfos = taskOps.GetTaskItemsList(user, folder.id, ref err);

                if (!string.IsNullOrEmpty(err))
                {
                    logger?.WriteLog($"[GET TASK ITEMS ERROR] Folder={folder.displayName}, Error={err}", 290, "ProcessTaskFolderItemsDirect");
                    return;
                }

                // The date filter runs only when both range ends are set and there are items to
                // filter.
                if (taskInfos != null && taskInfos.Count > 0 && !string.IsNullOrWhiteSpace(Startdate) && !string.IsNullOrWhiteSpace(Enddate))
                {
                    try
                    {
                        // ParseExact needs exactly the dd-MM-yyyy pattern. A value in any other
                        // format throws, the catch below only logs it, and the unfiltered list is
                        // used.
                        DateTime startDate = DateTime.ParseExact(Startdate.Trim(), "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        DateTime endDate = DateTime.ParseExact(Enddate.Trim(), "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        // Moves the end date from midnight to the last tick of that day, so a task
                        // created late on the end day is still inside the range.
                        endDate = endDate.AddDays(1).AddTicks(-1); // End of day

                        // Items with no createdTime are dropped whenever the filter runs, even if
                        // the range would have covered them.
                        taskInfos = taskInfos
                            .Where(x => x.createdTime.HasValue && x.createdTime.Value >= startDate && x.createdTime.Value <= endDate)
                            .ToList();
                    }
                    catch (Exception dateEx)
                    {
                        logger?.WriteLog($"[Task Date Filter Error]: {dateEx.Message}", 306, "ProcessTaskFolderItemsDirect");
                    }
                }

                // The list is re-checked here because the filter may have removed every item.
                if (taskInfos == null || taskInfos.Count == 0) return;

                List<GraphTaskItem> graphTasks = new List<GraphTaskItem>();

                foreach (var taskInfo in taskInfos)
                {
                    if (m_stop || CheckUserStopStatus(user, logger)) return;
                    if (taskInfo == null || string.IsNullOrEmpty(taskInfo.Id)) continue;

                    // Each task is fetched again in full, one call per item. A null result is
                    // skipped, so that task is left out of the batch without any log entry.
                    var taskFull = taskOps.GetTaskContent(user, folder.id, taskInfo.Id, ref err);
                    if (taskFull != null)
                    {
                        graphTasks.Add(taskFull);
                    }
                }

                // PDFs are written only after all tasks in the folder are loaded, so a stop during
                // loading saves nothing for this folder.
                if (graphTasks.Count > 0)
                {
                    await SaveTasksToPdfFiles(graphTasks, targetFolderPath, user, logger);
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[Direct Folder Items Error] {folder.displayName}: {ex.Message}", 344, "ProcessTaskFolderItemsDirect");
            }
        }

        // ---------------------------------------------------------------------------------
        // TASK ITEMS SAVER
        // ---------------------------------------------------------------------------------
        private async Task SaveTasksToPdfFiles(List<GraphTaskItem> tasks, string outputFolder, string user, LogGenerator logger)
        {
            int count = 0;
            // The batch size is recorded as FileSize, and the running count is stored as
            // UploadedBytes further down, so the two together show progress through the current
            // folder.
            m_fileProgressStatus.FileSize = tasks.Count.ToString();

            try
            {
                if (!Directory.Exists(outputFolder))
                    Directory.CreateDirectory(outputFolder);
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[Task PDF Folder Error] Error: {ex.Message}", 367, "SaveTasksToMsgFiles");
                return;
            }

            foreach (var task in tasks)
            {
                if (m_stop || CheckUserStopStatus(user, logger)) return;

                count++;
                try
                {
                    fileProgressStatusService.Write(m_fileProgressStatus, true);

                    // The count is incremented before this check, so the 101st task in a folder
                    // triggers it. The progress state is saved and the loop ends, and later
                    // folders start again from zero.
                    if (m_demo && count > 100)
                    {
                        fileProgressStatusService.Write(m_fileProgressStatus, false);
                        m_HistorySave.Add(m_fileProgressStatus);
                        break;
                    }

                    try
                    {
                        // Records the task title, or the fallback TaskItem, as the current source
                        // path. Any failure here is swallowed so that it cannot block the export.
                        m_fileProgressStatus.SourcePath = !string.IsNullOrEmpty(task.title) ? task.title : "TaskItem";
                        m_fileProgressStatus.UploadedBytes = count.ToString();
                    }
                    catch { }

                    // Convert to MapiTask To Word HTML To PDF
                    MapiTask mapTask = new MapiTask();
                    // An empty title or body becomes an empty string, so the MSG conversion always
                    // gets non-null text.
                    mapTask.MessageClass = "IPM.Task";
                    mapTask.Subject = task.title ?? "";
                    mapTask.Body = task.body?.Content ?? "";

                    if (!string.IsNullOrEmpty(task.importance))
                    {
                        // Importance is carried over through the acceptance state: high maps to
                        // Accepted, low to Declined, and any other non-empty value to NotAssigned.
                        // An empty importance leaves the MapiTask default unchanged.
                        if (task.importance.Equals("high", StringComparison.OrdinalIgnoreCase))
                            mapTask.AcceptanceState = MapiTaskAcceptanceState.Accepted;
                        else if (task.importance.Equals("low", StringComparison.OrdinalIgnoreCase))
                            mapTask.AcceptanceState = MapiTaskAcceptanceState.Declined;
                        else
                            mapTask.AcceptanceState = MapiTaskAcceptanceState.NotAssigned;
                    }

                    if (!string.IsNullOrEmpty(task.status))
                    {
                        // Status names are compared case-insensitively. completed gives 100
                        // percent, inProgress gives 50, and any other non-empty status gives 0 and
                        // NotStarted. An empty status leaves the defaults.
                        if (task.status.Equals("completed", StringComparison.OrdinalIgnoreCase))
                        {
                            mapTask.PercentComplete = 100;
                            mapTask.Status = MapiTaskStatus.Complete;
                            if (task.completedDateTime != null)
                            {
                                DateTime completedDateUtc = task.completedDateTime.DateTime;
                                // SpecifyKind only relabels the DateTime kind and does not shift
                                // the value. The clock time from the source is kept as it is, with
                                // no zone attached. The start and due dates below are handled the
                                // same way.
                                mapTask.DateCompleted = DateTime.SpecifyKind(completedDateUtc, DateTimeKind.Unspecified);
                            }
                        }
                        else if (task.status.Equals("inProgress", StringComparison.OrdinalIgnoreCase))
                        {
                            mapTask.PercentComplete = 50;
                            mapTask.Status = MapiTaskStatus.InProgress;
                        }
                        else
                        {
                            mapTask.PercentComplete = 0;
                            mapTask.Status = MapiTaskStatus.NotStarted;
                        }
                    }

                    if (task.startDateTime != null)
                    {
                        DateTime startUtc = task.startDateTime.DateTime;
                        mapTask.StartDate = DateTime.SpecifyKind(startUtc, DateTimeKind.Unspecified);
                    }

                    if (task.dueDateTime != null)
                    {
                        DateTime dueUtc = task.dueDateTime.DateTime;
                        mapTask.DueDate = DateTime.SpecifyKind(dueUtc, DateTimeKind.Unspecified);
                    }

                    mapTask.ReminderSet = false;
                    // The reminder stays off, but a reminder time is still set. It is the start
                    // date when StartDate differs from DateTime.MinValue, and otherwise the
                    // current local time.
                    if (mapTask.StartDate != DateTime.MinValue)
                    {
                        mapTask.ReminderTime = mapTask.StartDate;
                    }
                    else
                    {
                        mapTask.ReminderTime = DateTime.Now;
                    }

                    // An untitled task falls back to TaskItem_ plus its position in the batch. The
                    // result is then sanitized for use in a file name.
                    string subjectRaw = !string.IsNullOrWhiteSpace(task.title) ? task.title : $"TaskItem_{count}";
                    string safeSubject = SanitizeFileName(subjectRaw);
                    // The 1-based position prefix keeps tasks with the same title apart. For
                    // example, the third task titled Call back becomes 3_Call back.pdf.
                    string fileName = $"{count}_{safeSubject}.pdf";
                    string saveLocation = Path.Combine(outputFolder, fileName);

                    // Handle Duplicate File Names
                    int renameCounter = 1;
                    string finalSavePath = saveLocation;
                    // Files are never overwritten. If 3_Call back.pdf exists, the loop tries
                    // 3_Call back_1.pdf, then 3_Call back_2.pdf, and uses the first free name.
                    while (File.Exists(finalSavePath))
                    {
                        finalSavePath = Path.Combine(outputFolder, $"{count}_{safeSubject}_{renameCounter}.pdf");
                        renameCounter++;
                    }

                    // Aspose PDF Conversion
                    using (MemoryStream mapiMs = new MemoryStream())
                    {
                        // The task goes through several formats: it is saved as an MSG stream,
                        // loaded as a mail message, written out as MHTML, loaded by Aspose.Words
                        // and saved as PDF. Each stream is rewound before the next load reads it
                        // from the start.
                        mapTask.Save(mapiMs, TaskSaveFormat.Msg); // Save as MSG stream
                        mapiMs.Position = 0;

                        using (var mailMessage = Aspose.Email.MailMessage.Load(mapiMs))
                        {
                            using (MemoryStream mhtmlMs = new MemoryStream())
                            {
                                // Save MailMessage as MHTML
                                mailMessage.Save(mhtmlMs, SaveOptions.DefaultMhtml);
                                mhtmlMs.Position = 0;

                                // Load MHTML into Aspose Words Document
                                var doc = new Aspose.Words.Document(mhtmlMs);

                                // Save as PDF
                                doc.Save(finalSavePath, Aspose.Words.SaveFormat.Pdf);
                            }
                        }
                    }

                    // A success line is written for each saved PDF. A conversion failure is caught
                    // below and only logged with the task id, and the loop moves on to the next
                    // task.
                    logger?.WriteLog($"Saved Task PDF: {finalSavePath}", 512, "SaveTasksToMsgFiles");
                }
                catch (Exception ex)
                {
                    logger?.WriteLog($"[Task PDF Save Error] ID: {task.id}, Error: {ex.Message}", 516, "SaveTasksToMsgFiles");
                }

                try
                {
                    // Runs after every task whether it succeeded or failed. The status is written
                    // with false and a history entry is added, and any failure in doing so is
                    // swallowed.
                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                    m_HistorySave.Add(m_fileProgressStatus);
                }
                catch { }
            }
        }

        // Sanitize File Name
        private string SanitizeFileName(string name)
        {
            // Null or empty input returns Task_Item straight away.
            if (string.IsNullOrEmpty(name)) return "Task_Item";
            // Replaces every character that is not an ASCII letter, digit, whitespace, hyphen,
            // underscore, parenthesis or dot with an underscore. For example, Q3: plan/v2 becomes
            // Q3_ plan_v2.
            name = System.Text.RegularExpressions.Regex.Replace(name, @"[^a-zA-Z0-9\s\-_().]", "_");
            name = System.Text.RegularExpressions.Regex.Replace(name, @"\s+", " ").Trim();
            // Whitespace runs are already collapsed and trimmed at this point. The name is then
            // cut to 40 characters and trimmed again, so a cut that ends on a space does not leave
            // a trailing blank.
            if (name.Length > 40) name = name.Substring(0, 40).Trim();
            // Input made only of whitespace passes the first check, but trimming empties it, so it
            // falls back to Task.
            if (string.IsNullOrEmpty(name)) name = "Task";
            return name;
        }


        // ---------------------------------------------------------------------------------
        // SELECTIVE MIGRATION
        // ---------------------------------------------------------------------------------
        public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
        {
            string errMsg = "";
            string user = userInfo.UserId;

            try
            {
                if (!Directory.Exists(SaveFolder))
                {
                    Directory.CreateDirectory(SaveFolder);
                }

                if (m_stop || CheckUserStopStatus(user, logger)) return;

                fileProgressStatusService.Write(m_fileProgressStatus, true);

                // ToList takes a snapshot of the matching entries before the loop starts. Every
                // entry kept has the user's id as its Id, so the same user id matches all of them.
                foreach (var folder in selectivelist.Where(x =>
                    x.Id == user &&
                    !string.IsNullOrEmpty(x.Paths) &&
                    x.isSelected).ToList())
                {
                    if (m_stop || CheckUserStopStatus(user, logger)) return;

                    // Every entry's Id is the user id, so entries are deduplicated by folderId,
                    // the Graph list id used below.
                    if (string.IsNullOrEmpty(folder.folderId) || m_visitedFolderIds.Contains(folder.folderId))
                        continue;

                    GraphTaskFolder currentGraphFolder = new GraphTaskFolder
                    {
                        id = folder.folderId,
                        displayName = folder.Name
                    };

                    // An entry with a blank Name writes into the backup root itself instead of a
                    // named subdirectory.
                    string thisFolderPath = SaveFolder;
                    if (!string.IsNullOrWhiteSpace(folder.Name))
                    {
                        thisFolderPath = Path.Combine(SaveFolder, SanitizeFileName(folder.Name));
                    }

                    if (!Directory.Exists(thisFolderPath))
                    {
                        Directory.CreateDirectory(thisFolderPath);
                    }

                    // The list named Tasks, compared case-insensitively, is handled on its own
                    // path. Its items go into SaveFolder/Tasks, and its child lists are then
                    // walked under that same directory.
                    if (folder.Name != null && folder.Name.Equals("Tasks", StringComparison.OrdinalIgnoreCase))
                    {
                        // Marked as visited before its items are saved, so a later selected entry
                        // or child with the same id is skipped.
                        m_visitedFolderIds.Add(folder.folderId);
                        // Tasks items will save directly inside root folder Name
                        await ProcessTaskFolderItemsDirect(currentGraphFolder, thisFolderPath, user, logger);

                        // FETCH & TRAVERSE SUBFOLDERS IF ANY
                        var subFoldersList = new TaskOperations(logger, m_objTokenHandler, m_CExeHandler).GetTaskFolders(user, folder.folderId, ref errMsg);
                        // An error from this lookup is not checked. Only a null or empty result
                        // skips the subfolder walk.
                        if (subFoldersList != null && subFoldersList.Count > 0)
                        {
                            foreach (var subFolder in subFoldersList)
                            {
                                if (m_stop || CheckUserStopStatus(user, logger)) return;
                                // Each child goes through the recursive walk with the Tasks
                                // directory as parent, so named children get their own
                                // subdirectories inside it.
                                if (string.IsNullOrEmpty(subFolder.Id) || m_visitedFolderIds.Contains(subFolder.Id)) continue;

                                GraphTaskFolder childGraph = new GraphTaskFolder
                                {
                                    id = subFolder.Id,
                                    displayName = subFolder.DisplayName
                                };
                                await ProcessTaskFolderRecursive(childGraph, thisFolderPath, user, logger);
                            }
                        }
                        continue;
                    }
                    else
                    {
                        // Any other list is passed with SaveFolder as parent. The recursive call
                        // then creates the same sanitized subdirectory made above, adds the id to
                        // the visited set and descends into child lists. A list with a blank Name
                        // puts its tasks into SaveFolder and is not descended into.
                        await ProcessTaskFolderRecursive(currentGraphFolder, SaveFolder, user, logger);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[selectiveMailBoxPst Task Error]: {ex.Message}", 627, "selectiveMailBoxPst");
            }
        }

        // ---------------------------------------------------------------------------------
        // STOP CHECK
        // ---------------------------------------------------------------------------------
        private bool CheckUserStopStatus(string user, LogGenerator logger)
        {
            // A stop that was already seen returns at once, so the job status is read and the stop
            // is recorded only once per instance.
            if (m_stop) return true;
            try
            {
                // The stopping and stopped statuses both end the run. Setting m_stop makes every
                // later check short-circuit at the line above.
                var currentStatus = m_objExecutionHandler.GetCurrentJobStatus();
                if ((currentStatus == StatusEnum.stopping) || (currentStatus == StatusEnum.stopped))
                {
                    // On the first stop seen, the user's tasks entry is marked stopped in the
                    // mapping service, and the progress status becomes User Stopped and is written
                    // with false.
                    m_stop = true;
                    logger.WriteLog("Stopped by user", 643, "CheckUserStopStatus");
                    objMappingService.UpdateStatus(m_jobid, user, TypeEnum.tasks, StatusEnum.stopped, "stopped by user");
                    m_fileProgressStatus.Status = "User Stopped";
                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog("[Stop Check Error]: " + ex.Message, 652, "CheckUserStopStatus");
            }
            // When reading the status fails, the error is only logged and the result falls back to
            // the current m_stop, so the run goes on unless a stop was already recorded.
            return m_stop;
        }
    }
}
