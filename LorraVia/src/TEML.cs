/*
 * Backs up one user's task lists to disk, writing each task as its own .eml file in a directory
 * tree that mirrors the task folders. SaveMessage creates the job-status handler and gets a token.
 * It then takes one of two paths: a walk of every folder from the root through
 * ProcessTaskDriveItems and ProcessTaskFolderRecursive, or a walk of only the entries picked in
 * selectivelist through selectiveMailBoxPst. Either way, ProcessTaskFolderItemsDirect lists and
 * date-filters a folder's tasks and fetches each one in full, and SaveTasksToEmlFiles converts
 * them to MIME files. Calls share m_visitedFolderIds, so no folder is saved twice. They also share
 * m_stop, which ends every loop once a stop is seen, and one progress-status object that is
 * rewritten and added to history as tasks are saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using CommonAPI;
using LocalOprations;
using MOCommunicator;

namespace LorraVia
{
    public class TEML : IFileExtention
    {
        /// <summary>
        /// Used only by CheckUserStopStatus, to mark this user as Stopped in the job's user
        /// mapping.
        /// </summary>
        private XmlUserMappingService objMappingService = new XmlUserMappingService();
        private TokkenHandler m_objTokenHandler;
        private LogGenerator m_objLogger;
        private CExecutionHandlerForBackend m_CExeHandler;
        /// <summary>
        /// Created afresh by each SaveMessage call and read by every CheckUserStopStatus call, so
        /// SaveMessage must run before the other public entry points; otherwise each stop check
        /// fails into its catch, logs an error and returns m_stop.
        /// </summary>
        private CExecutionHandlerForBackend m_objExecutionHandler;

        private XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        /// <summary>
        /// One shared status object: SaveTasksToEmlFiles overwrites FileSize, SourcePath and
        /// UploadedBytes for each task, and CheckUserStopStatus sets Status, so it always reflects
        /// the most recent folder and task.
        /// </summary>
        private FileProgressStatus m_fileProgressStatus;
        /// <summary>
        /// When true, SaveTasksToEmlFiles stops after 100 tasks, and because its counter is local
        /// this cap applies per folder, not per run.
        /// </summary>
        private bool m_demo;
        public string m_jobid;
        private XmlExecutionStatusService xmlService = new XmlExecutionStatusService();
        private MigrationHistoryService m_HistorySave;
        /// <summary>
        /// Set to true only by CheckUserStopStatus and never reset here, so after a stop every
        /// later check on this instance returns at once without reading the job status again.
        /// </summary>
        private volatile bool m_stop = false;
        private bool m_selective;
        /// <summary>
        /// Folder ids already handled in this run, compared case-insensitively; a failed Add in
        /// ProcessTaskFolderRecursive is what stops cycles and repeated folders.
        /// </summary>
        private HashSet<string> m_visitedFolderIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public List<Items> selectivelist;
        /// <summary>
        /// Startdate and Enddate are dd-MM-yyyy strings that stay empty unless the second
        /// constructor is used; tasks are filtered by date only when both are non-blank.
        /// </summary>
        private string Enddate = string.Empty;
        private string Startdate = string.Empty;
        /// <summary>
        /// Leaves both date strings empty, so every task in a folder is kept regardless of its
        /// creation time.
        /// </summary>
        public TEML(TokkenHandler tokenHandler, LogGenerator logger, bool is_Bool,
                              FileProgressStatus initialStatus, string Jobid,
                              MigrationHistoryService historySave,
                              bool selective, List<Items> selectivelist)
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
        /// Same as the other constructor, but also stores the date range that
        /// ProcessTaskFolderItemsDirect applies to each folder's task list.
        /// </summary>
        public TEML(TokkenHandler tokenHandler, LogGenerator logger, bool is_Bool,
                              FileProgressStatus initialStatus, string Jobid,
                              MigrationHistoryService historySave,
                              bool selective, List<Items> selectivelist,
                              string startdate, string enddate)
        {
            m_objTokenHandler = tokenHandler;
            m_demo = is_Bool;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            m_jobid = Jobid;
            m_HistorySave = historySave;
            Enddate = enddate;
            Startdate = startdate;
            m_selective = selective;
            this.selectivelist = selectivelist;
        }

        /// <summary>
        /// Entry point for one user. Errors come back through a ref string, so each API call is
        /// followed by an error check that logs and returns. The finally block writes the progress
        /// status even after a stop, an error or an exception.
        /// </summary>
        public async void SaveMessage(User userInfo, LogGenerator logger)
        {
            try
            {
                // Must come before the first stop check, because CheckUserStopStatus reads this
                // handler.
                m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobid);

                string error = "";
                string user = userInfo.UserId;

                // Stop check before any operation
                if (m_stop || CheckUserStopStatus(user, logger))
                    return;

                // A non-empty error aborts the whole user before any folder or directory is
                // touched.
                string token = m_objTokenHandler.GetToken(ref error);
                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog("[Error]: " + error, 81);
                    return;
                }

                string fileEx = userInfo.fileExtension;
                // Tasks are stored under: DestinationPath\UserName\TasksBackup\<task items/folders>
                string savePath = System.IO.Path.Combine(
                userInfo.DestinationPath, userInfo.UserName ?? "", "TasksBackup");

                // Selective backup
                if (m_selective)
                {
                    // The selective path returns here, so it neither clears m_visitedFolderIds nor
                    // requests the root folder list.
                    await selectiveMailBoxPst(userInfo, savePath, logger);
                    return;
                }

                // Full TaskDrive backup (recursive) using direct Get Tasks API
                m_visitedFolderIds.Clear();

                // The empty parent id passed below is what asks for the top-level folders.
                var taskApi = new TaskOperations(logger, m_objTokenHandler, m_CExeHandler);

                List<FolderInfo> rootFolders = taskApi.GetTaskFolders(user, "", ref error); // returns root folders
                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog("[API Error]: " + error, 104);
                    return;
                }

                if (m_stop || CheckUserStopStatus(user, logger))
                    return;

                var folderList = new List<GraphTaskFolder>();

                // A null root list becomes an empty list, which ProcessTaskDriveItems treats as
                // nothing to do.
                if (rootFolders != null)
                {
                    foreach (var f in rootFolders)
                        folderList.Add(new GraphTaskFolder { id = f.Id, displayName = f.DisplayName });
                }

                await ProcessTaskDriveItems(folderList, token, user, savePath, fileEx, logger);
            }
            catch (Exception ex)
            {
                logger.WriteLog("[SaveMessage Fatal Error]: " + ex.Message, 123);
            }
            finally
            {
                // Exceptions from this final write are swallowed so the finally block cannot throw
                // out of the method.
                try { fileProgressStatusService.Write(m_fileProgressStatus, true); } catch { }
            }
        }
        /// <summary>
        /// Walks each root folder in order under SaveFolder, skipping null entries or ones without
        /// an id. It writes the progress status before and after the walk, and any exception is
        /// logged instead of thrown.
        /// </summary>
        public async Task ProcessTaskDriveItems(List<GraphTaskFolder> rootFolders, string token, string user, string SaveFolder, string fileEx, LogGenerator logger)
        {
            try
            {
                if (!System.IO.Directory.Exists(SaveFolder))
                    System.IO.Directory.CreateDirectory(SaveFolder);

                if (m_stop || CheckUserStopStatus(user, logger)) return;

                fileProgressStatusService.Write(m_fileProgressStatus, true);
                // Reset here as well because this method is public; ids from an earlier walk would
                // otherwise make folders look already saved.
                m_visitedFolderIds.Clear();

                if (rootFolders == null || rootFolders.Count == 0)
                    return;

                foreach (var rootFolder in rootFolders)
                {
                    if (m_stop || CheckUserStopStatus(user, logger)) return;

                    if (rootFolder == null || string.IsNullOrEmpty(rootFolder.id))
                        continue;

                    await ProcessTaskFolderRecursive(rootFolder, SaveFolder, user, logger);
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog("[ProcessTaskDriveItems Error]: " + ex.Message, 167, "ProcessTaskDriveItems");
            }
            finally
            {
                fileProgressStatusService.Write(m_fileProgressStatus, true);
            }
        }
        /// <summary>
        /// Depth-first walk. A named folder becomes a sub-directory of parentFolderPath, its tasks
        /// are saved there, and its sub-folders are walked beneath it. For example, root "Work"
        /// with child "Q1" gives SaveFolder\Work\Q1.
        /// </summary>
        private async Task ProcessTaskFolderRecursive(GraphTaskFolder folder, string parentFolderPath, string user, LogGenerator logger)
        {
            try
            {
                if (folder == null || string.IsNullOrEmpty(folder.id) || m_stop || CheckUserStopStatus(user, logger))
                    return;

                // HashSet.Add returns false for an id already present, which ends this branch and
                // keeps cycles or repeated references from saving a folder twice.
                if (!m_visitedFolderIds.Add(folder.id))
                    return;

                fileProgressStatusService.Write(m_fileProgressStatus, true);

                // Save tasks of THIS folder into parentFolderPath.
                // If the folder itself has a displayName, create a sub-directory.
                string currentPath = parentFolderPath;

                // A folder with a blank name saves its tasks straight into parentFolderPath, and
                // the return below means its sub-folders are never requested.
                if (string.IsNullOrWhiteSpace(folder.displayName))
                {
                    // Root drive container without name, don't create an extra folder level
                    await ProcessTaskFolderItemsDirect(folder, parentFolderPath, user, logger);
                    return;
                }
                else
                {
                    string safeName = folder.displayName.Trim();
                    // The name is trimmed and sanitized before use as a directory, e.g. "Q1/Plan:
                    // A" becomes "Q1_Plan_ A".
                    currentPath = System.IO.Path.Combine(parentFolderPath, SanitizeFileName(safeName));

                    if (!System.IO.Directory.Exists(currentPath))
                        System.IO.Directory.CreateDirectory(currentPath);

                    await ProcessTaskFolderItemsDirect(folder, currentPath, user, logger);
                }

                if (m_stop || CheckUserStopStatus(user, logger)) return;

                // Get sub-folders recursively
                string error = "";
                var taskApi = new TaskOperations(logger, m_objTokenHandler, m_CExeHandler);

                // A new TaskOperations is built for each folder. An API error here ends this
                // branch quietly, without a log entry, unlike the item-list error in
                // ProcessTaskFolderItemsDirect.
                List<FolderInfo> subFolders = taskApi.GetTaskFolders(user, folder.id, ref error);

                if (!string.IsNullOrEmpty(error) || subFolders == null || subFolders.Count == 0)
                    return;

                foreach (var sub in subFolders)
                {
                    if (m_stop || CheckUserStopStatus(user, logger)) return;

                    if (sub == null || string.IsNullOrEmpty(sub.Id))
                        continue;

                    // Skips a child that reports the parent's own id, which would otherwise
                    // recurse into the same folder.
                    if (sub.Id.Equals(folder.id, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Checked here to avoid building a folder object; the Add at the top of the
                    // recursive call repeats this guard.
                    if (m_visitedFolderIds.Contains(sub.Id))
                        continue;

                    var subFolder = new GraphTaskFolder
                    {
                        id = sub.Id,
                        displayName = sub.DisplayName
                    };

                    await ProcessTaskFolderRecursive(subFolder, currentPath, user, logger);
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog("[Folder Recursive Error] Folder=" + folder.displayName + ": " + ex.Message, 261);
            }
        }
        /// <summary>
        /// Saves one folder's tasks into targetFolderPath, with no recursion. It lists the items
        /// and applies the optional date range. It then makes one GetTaskContent call per surviving
        /// item to get the full task, and hands the non-null results to SaveTasksToEmlFiles in one
        /// batch.
        /// </summary>
        private async Task ProcessTaskFolderItemsDirect(GraphTaskFolder folder, string targetFolderPath, string user, LogGenerator logger)
        {
            try
            {
                if (folder == null || string.IsNullOrEmpty(folder.id) || string.IsNullOrEmpty(targetFolderPath) ||
                    m_stop || CheckUserStopStatus(user, logger))
                    return;

                string error = "";
                var taskApi = new TaskOperations(logger, m_objTokenHandler, m_CExeHandler);

                List<TaskInfo> taskItems = taskApi.GetTaskItemsList(user, folder.id, ref error);
                if (!string.IsNullOrEmpty(error))
                {
                    logger?.WriteLog("[GET TASK ITEMS ERROR] Folder=" + folder.displayName + ", Error=" + error, 291);
                    return;
                }

                // Date Filtering Fallback
                if (taskItems != null && taskItems.Count > 0 && !string.IsNullOrWhiteSpace(Startdate) && !string.IsNullOrWhiteSpace(Enddate))
                {
                    // If either date fails to parse, the catch logs it and the unfiltered list is
                    // kept, so a bad range backs up everything instead of nothing.
                    try
                    {
                        DateTime startDate = DateTime.ParseExact(Startdate.Trim(), "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        DateTime endDate = DateTime.ParseExact(Enddate.Trim(), "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        // Moves the end to the last tick of that day. The filter compares calendar
                        // dates only (.Date), so both ends are inclusive by day.
                        endDate = endDate.AddDays(1).AddTicks(-1);

                        // Tasks with no createdTime are dropped whenever the filter applies.
                        taskItems = taskItems.Where(x => x.createdTime != null &&
                                                         ((DateTime)x.createdTime).Date >= startDate.Date &&
                                                         ((DateTime)x.createdTime).Date <= endDate.Date).ToList();
                    }
                    catch (Exception dateEx)
                    {
                        logger?.WriteLog("[Task Date Filter Error]: " + dateEx.Message, 307);
                    }
                }

                if (taskItems == null || taskItems.Count == 0)
                    return;

                // Fetch full task content for each item (captures detailed Body)
                var fullTasks = new List<GraphTaskItem>();
                // The stop check inside this loop returns before anything is written, so tasks
                // already fetched for this folder are discarded on a stop.
                foreach (var tInfo in taskItems)
                {
                    if (m_stop || CheckUserStopStatus(user, logger)) return;
                    if (tInfo == null || string.IsNullOrEmpty(tInfo.Id)) continue;

                    // The same error variable is reused. Only a null result skips an item, and the
                    // error text is not checked here.
                    var tContent = taskApi.GetTaskContent(user, folder.id, tInfo.Id ?? "", ref error);
                    if (tContent != null)
                    {
                        fullTasks.Add(tContent);
                    }
                }

                // Write .eml immediately to disk
                if (fullTasks.Count > 0)
                {
                    await SaveTasksToEmlFiles(fullTasks, targetFolderPath, user, logger);
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog("[Direct Folder Items Error] " + folder.displayName + ": " + ex.Message, 345);
            }
        }
        private async Task SaveTasksToEmlFiles(List<GraphTaskItem> tasks, string outputFolder,string user, LogGenerator logger)
        {
            int processedCount = 0;
            // FileSize holds the number of tasks in this batch (one folder), and UploadedBytes
            // below holds the running count within it.
            m_fileProgressStatus.FileSize = tasks.Count.ToString();

            try
            {
                if (!System.IO.Directory.Exists(outputFolder))
                    System.IO.Directory.CreateDirectory(outputFolder);
            }
            catch (Exception dirEx)
            {
                logger?.WriteLog("[Task EML Folder Error] Error: " + dirEx.Message, 368);
                return;
            }

            foreach (var task in tasks)
            {
                if (m_stop || CheckUserStopStatus(user, logger)) return;

                // The count rises before the try, so a task that fails still uses up its number,
                // and file-name prefixes can have gaps.
                processedCount++;

                try
                {
                    fileProgressStatusService.Write(m_fileProgressStatus, true);
                    // In demo mode the 101st task triggers a final status write and a history
                    // entry, then leaves the loop, so at most 100 files are written per folder.
                    if (m_demo && processedCount > 100)
                    {
                        fileProgressStatusService.Write(m_fileProgressStatus, false);
                        m_HistorySave.Add(m_fileProgressStatus);
                        break;
                    }

                    try
                    {
                        // Records the current task's title (or "TaskItem") as the source, and the
                        // running count as the progress value.
                        m_fileProgressStatus.SourcePath = !string.IsNullOrEmpty(task.title) ? task.title : "TaskItem";
                        m_fileProgressStatus.UploadedBytes = processedCount.ToString();
                    }
                    catch { }

                    // Set properties on MapiTask object: Subject (task.title), Body (body.content), StartDate/DueDate (start/dueDateTime)
                    MapiTask mapiTask = new MapiTask();
                    mapiTask.MessageClass = ("IPM.Task");
                    mapiTask.Subject = (task.title ?? "");
                    mapiTask.Body = (task.body?.Content ?? "");
                    // Importance is mapped onto AcceptanceState: "high" to Accepted, "low" to
                    // Declined, any other non-empty value to NotAssigned. An empty value leaves
                    // the property unset.
                    if (!string.IsNullOrEmpty(task.importance))
                    {
                        if (task.importance.Equals("high", StringComparison.OrdinalIgnoreCase))
                            mapiTask.AcceptanceState = MapiTaskAcceptanceState.Accepted;
                        else if (task.importance.Equals("low", StringComparison.OrdinalIgnoreCase))
                            mapiTask.AcceptanceState = MapiTaskAcceptanceState.Declined;
                        else
                            mapiTask.AcceptanceState = MapiTaskAcceptanceState.NotAssigned;
                    }

                    // Map Task Status and Percent Complete
                    if (!string.IsNullOrEmpty(task.status))
                    {
                        // "completed" gives 100% and Complete, plus DateCompleted when present;
                        // "inProgress" gives 50% and InProgress; any other non-empty status gives
                        // 0% and NotStarted.
                        if (task.status.Equals("completed", StringComparison.OrdinalIgnoreCase))
                        {
                            mapiTask.PercentComplete = 100;
                            mapiTask.Status = MapiTaskStatus.Complete;
                            if (task.completedDateTime != null)
                            {
                                DateTime parsedTime = task.completedDateTime.DateTime;
                                // SpecifyKind does not convert the value; it only marks it
                                // Unspecified, so the clock time from the source is written as-is.
                                mapiTask.DateCompleted = DateTime.SpecifyKind(parsedTime, DateTimeKind.Unspecified);
                            }
                        }
                        else if (task.status.Equals("inProgress", StringComparison.OrdinalIgnoreCase))
                        {
                            mapiTask.PercentComplete = 50;
                            mapiTask.Status = MapiTaskStatus.InProgress;
                        }
                        else
                        {
                            mapiTask.PercentComplete = 0;
                            mapiTask.Status = MapiTaskStatus.NotStarted;
                        }
                    }

                    if (task.startDateTime != null)
                    {
                        DateTime parsedTime = task.startDateTime.DateTime;
                        mapiTask.StartDate = DateTime.SpecifyKind(parsedTime, DateTimeKind.Unspecified);
                    }

                    if (task.dueDateTime != null)
                    {
                        DateTime parsedTime = task.dueDateTime.DateTime;
                        mapiTask.DueDate = DateTime.SpecifyKind(parsedTime, DateTimeKind.Unspecified);
                    }

                    // Disable the reminder and give it a valid time
                    mapiTask.ReminderSet = false;
                    // With no start date, the reminder time falls back to the current local time.
                    if (mapiTask.StartDate != DateTime.MinValue)
                    {
                        mapiTask.ReminderTime = mapiTask.StartDate;
                    }
                    else
                    {
                        mapiTask.ReminderTime = DateTime.Now;
                    }

                    // Save each task into an individual EML file (prefix: counter + filename)
                    string rawTitle = !string.IsNullOrWhiteSpace(task.title) ? task.title : $"TaskItem_{processedCount}";
                    // File names are "<count>_<title>.eml". For example, the third task titled
                    // "Buy milk!" becomes "3_Buy milk_.eml", and if that exists, "3_Buy
                    // milk__1.eml", then "_2", and so on.
                    string safeTitle = SanitizeFileName(rawTitle);
                    string outputFilename = $"{processedCount}_{safeTitle}.eml";

                    string outputPath = System.IO.Path.Combine(outputFolder, outputFilename);
                    int duplicateIndex = 1;
                    // Probes suffixes until a free name is found, so existing files from an
                    // earlier run are never overwritten.
                    while (System.IO.File.Exists(outputPath))
                    {
                        string fileNameWithSuffix = $"{processedCount}_{safeTitle}_{duplicateIndex}.eml";
                        outputPath = System.IO.Path.Combine(outputFolder, fileNameWithSuffix);
                        duplicateIndex++;
                    }

                    // Save MSG into stream and construct .eml file (MIME format)
                    using (var msgStream = new System.IO.MemoryStream())
                    {
                        // The task is first saved as MSG into memory, and the stream is rewound
                        // because Save leaves the position at the end.
                        mapiTask.Save(msgStream, TaskSaveFormat.Msg);
                        msgStream.Position = 0;

                        // Loading the MSG bytes as a MailMessage is what turns the task into MIME,
                        // which is then written as the .eml file.
                        using (var exchMsg = Aspose.Email.MailMessage.Load(msgStream))
                        {
                            exchMsg.Save(outputPath, Aspose.Email.SaveOptions.DefaultEml);
                        }
                    }

                    logger?.WriteLog("Saved Task EML: " + outputPath, 504);
                }
                catch (Exception taskEx)
                {
                    // A failure is logged with the task id, and the loop continues with the next
                    // task.
                    logger?.WriteLog("[Task EML Save Error] ID: " + task.id + ", Error: " + taskEx.Message, 508);
                }

                // Write status after processing each task item
                try
                {
                    // Runs for every task, including failed ones, and adds the shared status
                    // object to history each time; errors here are swallowed.
                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                    m_HistorySave.Add(m_fileProgressStatus);
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds a file or directory name of at most 40 characters. Null or empty input gives
        /// "Task_Item". Any character other than a letter, digit, whitespace, '-', '_', '(', ')' or
        /// '.' becomes '_'.
        /// </summary>
        private string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Task_Item";
            name = System.Text.RegularExpressions.Regex.Replace(name, @"[^a-zA-Z0-9\s\-_().]", "_");
            // Runs of whitespace collapse to one space and the ends are trimmed, so an input of
            // only spaces ends up empty here.
            name = System.Text.RegularExpressions.Regex.Replace(name, @"\s+", " ").Trim();
            // The cut can end on a space, so the result is trimmed again; a 45-character name
            // keeps its first 40.
            if (name.Length > 40)
            {
                name = name.Substring(0, 40).Trim();
            }
            // Reached only when sanitizing emptied the name, e.g. whitespace-only input.
            if (string.IsNullOrEmpty(name)) name = "Task";
            return name;
        }

        /// <summary>
        /// Saves only the folders picked for this user. An entry named "Tasks" (any case) has its
        /// items saved into SaveFolder\Tasks and its sub-folders walked beneath that. Any other
        /// entry goes through ProcessTaskFolderRecursive, which builds its own sub-directory.
        /// </summary>
        public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
        {
            try
            {
                string user = userInfo.UserId;
                if (!System.IO.Directory.Exists(SaveFolder))
                    System.IO.Directory.CreateDirectory(SaveFolder);

                if (m_stop || CheckUserStopStatus(user, logger)) return;

                fileProgressStatusService.Write(m_fileProgressStatus, true);

                // Keeps entries for this user that have a non-empty Paths and are selected. A null
                // selectivelist makes Where throw, and the catch below logs it.
                var filteredList = selectivelist.Where(x => x.Id == user && !string.IsNullOrEmpty(x.Paths) && x.isSelected).ToList();
                if (filteredList != null)
                {
                    foreach (var selectedFolder in filteredList)
                    {
                        if (m_stop || CheckUserStopStatus(user, logger)) return;
                        // Every entry's Id is the user id, so entries are told apart by their
                        // folderId. The recursive walk marks that folderId visited, and a "Tasks"
                        // entry is marked below, so a list selected twice is saved once.
                        if (string.IsNullOrEmpty(selectedFolder.folderId) || m_visitedFolderIds.Contains(selectedFolder.folderId))
                            continue;

                        var folder = new GraphTaskFolder { id = selectedFolder.folderId, displayName = selectedFolder.Name };

                        // For non-"Tasks" entries this creates the same directory that
                        // ProcessTaskFolderRecursive later builds from SaveFolder, because the
                        // sanitizer trims anyway.
                        string currentPath = SaveFolder;
                        if (!string.IsNullOrWhiteSpace(selectedFolder.Name))
                        {
                            currentPath = System.IO.Path.Combine(SaveFolder, SanitizeFileName(selectedFolder.Name));
                        }

                        if (!System.IO.Directory.Exists(currentPath))
                            System.IO.Directory.CreateDirectory(currentPath);

                        if (selectedFolder.Name != null && selectedFolder.Name.Equals("Tasks", StringComparison.OrdinalIgnoreCase))
                        {
                            // Marked before its items are saved, so a repeated "Tasks" entry or a
                            // sub-folder reporting this id is skipped.
                            m_visitedFolderIds.Add(selectedFolder.folderId);
                            // Save tasks items of this folder directly without making sub-folder
                            await ProcessTaskFolderItemsDirect(folder, currentPath, user, logger);

                            // Read recursively sub folders and save each in its own sub folder
                            string error = "";
                            var taskApi = new TaskOperations(logger, m_objTokenHandler, m_CExeHandler);

                            // An API error here is not checked; a null or empty list just means no
                            // sub-folders are walked.
                            var subFolders = taskApi.GetTaskFolders(user, selectedFolder.folderId, ref error);
                            if (subFolders != null && subFolders.Count > 0)
                            {
                                foreach (var sub in subFolders)
                                {
                                    if (m_stop || CheckUserStopStatus(user, logger)) return;
                                    if (string.IsNullOrEmpty(sub.Id) || m_visitedFolderIds.Contains(sub.Id))
                                        continue;

                                    var subFolder = new GraphTaskFolder { id = sub.Id, displayName = sub.DisplayName };
                                    // Sub-folders of "Tasks" are placed under SaveFolder\Tasks,
                                    // each in its own directory.
                                    await ProcessTaskFolderRecursive(subFolder, currentPath, user, logger);
                                }
                            }
                        }
                        else
                        {
                            // Save each selective folder in its own sub folder
                            await ProcessTaskFolderRecursive(folder, SaveFolder, user, logger);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog("[selectiveMailBoxPst Task Error]: " + ex.Message, 620);
            }
        }

        /// <summary>
        /// Returns true once a stop is requested. A job status of UserStopped or Stopped sets
        /// m_stop, logs it, marks the user Stopped in the mapping and writes the "User Stopped"
        /// status. Because m_stop is then set, these steps run only once per instance.
        /// </summary>
        private bool CheckUserStopStatus(string user, LogGenerator logger)
        {
            if (m_stop) return true;
            try
            {
                // Reads the job status again on every call, and callers call this before nearly
                // every folder and task.
                var currentStatus = m_objExecutionHandler.GetCurrentJobStatus();
                if (currentStatus == StatusEnum.UserStopped || currentStatus == StatusEnum.Stopped)
                {
                    m_stop = true;
                    logger.WriteLog("Stopped by user", 636);
                    objMappingService.UpdateStatus(m_jobid, user, TypeEnum.User, StatusEnum.Stopped, "stopped by user");
                    m_fileProgressStatus.Status = "User Stopped";
                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog("[Stop Check Error]: " + ex.Message, 645);
            }
            // After an exception, this returns the current flag, which is false unless a stop was
            // seen earlier, so the work goes on.
            return m_stop;
        }
    }
}
