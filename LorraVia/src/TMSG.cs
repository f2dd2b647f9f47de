/*
 * Backs up one user's task folders to disk as Outlook .msg task files built with Aspose.Email.
 * SaveMessage is the entry point: it creates the execution handler that stop polling reads, checks
 * the token, then either runs selectiveMailBoxPst or lists the root task folders and passes them
 * to ProcessTaskDriveItems. Folders are walked depth-first by ProcessTaskFolderRecursive, which
 * mirrors each folder name as a directory under DestinationPath/UserName/TasksBackup and uses a
 * shared visited-id set so no folder is handled twice. Each folder's items are fetched, optionally
 * filtered by creation date, and written by SaveTasksToMsgFiles. The single m_fileProgressStatus
 * object is rewritten at each step, and every loop polls CheckUserStopStatus, which latches
 * m_stop.
 */
using Aspose.Email.Mapi;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LorraVia
{
    /// <summary>
    /// One instance holds the state of a run: the stop flag, the visited-folder set and the
    /// progress record, so all methods below read and write the same fields.
    /// </summary>
    public class TMSG : IFileExtention
    {
        private TokkenHandler m_objTokenHandler;
        private LogGenerator m_objLogger;
        private CExecutionHandlerForBackend m_CExeHandler;
        /// <summary>
        /// Receives the per-user UserStopped record, tagged TypeEnum.TSK, when a stop is detected.
        /// </summary>
        private XmlUserMappingService objMappingService = new XmlUserMappingService();

        /// <summary>
        /// Created fresh in SaveMessage for the current job id; CheckUserStopStatus polls it, so
        /// SaveMessage has to run before the other entry points can see a stop.
        /// </summary>
        private CExecutionHandlerForBackend m_objExecutionHandler;

        private XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        private XmlExecutionStatusService xmlService = new XmlExecutionStatusService();

        /// <summary>
        /// Set to true only in CheckUserStopStatus and never reset in this class; once set, every
        /// loop and guard below exits. volatile makes a write from one thread visible to reads on
        /// another.
        /// </summary>
        private volatile bool m_stop;
        /// <summary>
        /// Shared progress record: SaveTasksToMsgFiles sets FileSize, SourcePath and UploadedBytes
        /// on it, and CheckUserStopStatus sets Status; the same object is written out and added to
        /// history many times.
        /// </summary>
        private FileProgressStatus m_fileProgressStatus;

        /// <summary>
        /// Demo mode: SaveTasksToMsgFiles stops after 100 items in each call, so the cap applies to
        /// each folder and not to the whole run.
        /// </summary>
        private bool m_demo;

        public string m_jobid;
        /// <summary>
        /// Gets the progress record added once per processed item, plus once when the demo cap is
        /// hit.
        /// </summary>
        private MigrationHistoryService m_HistorySave;

        /// <summary>
        /// When true, SaveMessage backs up only the entries in selectivelist and skips the full
        /// folder walk.
        /// </summary>
        private bool m_selective;

        // Selected items for selective backup
        public List<Items> selectivelist;

        // visited folder tracking for recursion (avoid repeats / cycles)
        private HashSet<string> m_visitedFolderIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Both dates are dd-MM-yyyy strings. Date filtering in ProcessTaskFolderItemsDirect runs
        /// only when both are non-blank; an empty value disables it.
        /// </summary>
        private string Enddate = string.Empty;
        private string Startdate = string.Empty;

        /// <summary>
        /// Leaves Startdate and Enddate empty, so this instance backs up every item without date
        /// filtering.
        /// </summary>
        public TMSG(TokkenHandler tokenHandler, LogGenerator logger, bool is_Bool,
            FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave,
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
        /// Same as the other constructor, but also stores the date range used to filter items by
        /// creation time.
        /// </summary>
        public TMSG(TokkenHandler tokenHandler, LogGenerator logger, bool is_Bool,
            FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave,
            bool selective, List<Items> selectivelist, string startdate, string enddate)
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
        /// Declared async void, so callers cannot await it or observe its exceptions; every failure
        /// is logged here instead, and the finally block still writes the progress record.
        /// </summary>
        public async void SaveMessage(User userInfo, LogGenerator logger)
        {
            try
            {
                // Must exist before the first CheckUserStopStatus call on the next line, which
                // reads it to poll the job status.
                m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobid);

                string ErrorMessage = "";
                string user = userInfo.UserId;

                if (m_stop || CheckUserStopStatus(user, logger))
                    return;

                // Token
                string token = m_objTokenHandler.GetToken(ref ErrorMessage);
                // Any token error aborts the whole backup before folders are listed; the token
                // itself is only passed on to ProcessTaskDriveItems.
                if (!string.IsNullOrEmpty(ErrorMessage))
                {
                    logger.WriteLog("[Error]: " + ErrorMessage);
                    return;
                }

                string extension = userInfo.fileExtension;
                // A null UserName becomes "", so for example a DestinationPath of D:\Out and a
                // UserName of jdoe give D:\Out\jdoe\TasksBackup, and no UserName gives
                // D:\Out\TasksBackup.
                string SaveFolder = Path.Combine(userInfo.DestinationPath, userInfo.UserName ?? "", "TasksBackup");

                // SELECTIVE BACKUP LOGIC - Use selectiveMailBoxPst
                if (m_selective)
                {
                    // The selective path returns here, so the visited-set clear and the
                    // root-folder listing below run only for a full backup.
                    await selectiveMailBoxPst(userInfo, SaveFolder, logger);
                    return; // Exit after selective backup only
                }

                // FULL BACKUP LOGIC
                m_visitedFolderIds.Clear();

                var taskOps = new TaskOperations(logger, m_objTokenHandler, m_CExeHandler);
                // An empty parent id asks for the top-level task folders; the recursion later
                // passes real folder ids to get children.
                var taskFolderList = taskOps.GetTaskFolders(user, "", ref ErrorMessage);

                if (!string.IsNullOrEmpty(ErrorMessage))
                {
                    logger.WriteLog("[API Error]: " + ErrorMessage);
                    return;
                }

                if (m_stop || CheckUserStopStatus(user, logger))
                    return;

                // Collect the root task folders
                List<GraphTaskFolder> taskFolders = new List<GraphTaskFolder>();
                // A null list leaves taskFolders empty, and ProcessTaskDriveItems then returns
                // right after creating the save folder.
                if (taskFolderList != null)
                {
                    foreach (var folderInfo in taskFolderList)
                    {
                        taskFolders.Add(new GraphTaskFolder
                        {
                            id = folderInfo.Id,
                            displayName = folderInfo.DisplayName
                        });
                    }
                }

                await ProcessTaskDriveItems(taskFolders, token, user, SaveFolder, extension, logger);
            }
            catch (Exception ex)
            {
                logger.WriteLog("[SaveMessage Fatal Error]: " + ex.Message);
            }
            finally
            {
                fileProgressStatusService.Write(m_fileProgressStatus, true);
            }
        }

        // ==============================================================
        // CORE METHOD: Processes Tasks folders and their items
        // ==============================================================
        public async Task ProcessTaskDriveItems(List<GraphTaskFolder> rootFolders, string token, string user, string SaveFolder, string fileEx, LogGenerator logger)
        {
            // The outer try covers directory creation and the first stop check; the inner one
            // covers the folder loop and rewrites progress in its finally block even when a folder
            // throws.
            try
            {
                if (!Directory.Exists(SaveFolder))
                    Directory.CreateDirectory(SaveFolder);

                if (m_stop || CheckUserStopStatus(user, logger))
                    return;

                try
                {
                    fileProgressStatusService.Write(m_fileProgressStatus, true);
                    // Cleared again here so a direct call, not only one through SaveMessage,
                    // starts with no folder marked visited.
                    m_visitedFolderIds.Clear();

                    if (rootFolders == null || rootFolders.Count == 0)
                        return;

                    foreach (var folder in rootFolders)
                    {
                        if (m_stop || CheckUserStopStatus(user, logger))
                            break;

                        if (folder == null || string.IsNullOrEmpty(folder.id))
                            continue;

                        // Awaited one at a time, so folders are processed in list order, and the
                        // whole subtree of one root finishes before the next root starts.
                        await ProcessTaskFolderRecursive(folder, SaveFolder, user, logger);
                    }
                }
                catch (Exception ex)
                {
                    logger?.WriteLog("[ProcessTaskDriveItems Error]: " + ex.Message);
                }
                finally
                {
                    fileProgressStatusService.Write(m_fileProgressStatus, true);
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog("[ProcessTaskDriveItems Outer Error]: " + ex.Message);
            }
        }

        // Recursively process task folders & items preserving structure + visited tracking
        private async Task ProcessTaskFolderRecursive(GraphTaskFolder folder, string parentFolderPath, string user, LogGenerator logger)
        {
            // Guards run in this order: bad input, then the stop poll, then HashSet.Add, which
            // returns false for an id already seen (compared case-insensitively) and so ends the
            // call before any work is repeated.
            if (folder == null || string.IsNullOrEmpty(folder.id))
                return;

            if (m_stop || CheckUserStopStatus(user, logger))
                return;

            // prevent infinite loops or repeated handling
            if (!m_visitedFolderIds.Add(folder.id))
                return;

            try
            {
                fileProgressStatusService.Write(m_fileProgressStatus, true);

                // If the folder has no name, it acts effectively as root
                if (string.IsNullOrWhiteSpace(folder.displayName))
                {
                    // A folder with a blank name gets no directory of its own: its items go
                    // straight into the parent path and its subfolders are not listed.
                    await ProcessTaskFolderItemsDirect(folder, parentFolderPath, user, logger);
                    return;
                }

                string currentFolderName = folder.displayName.Trim();
                // Nested folders build nested paths, so a folder "Work" holding "Q1" gives
                // SaveFolder\Work\Q1. Two siblings whose names sanitize alike share one directory,
                // and SaveTasksToMsgFiles renames clashing files.
                string currentLocalPath = Path.Combine(parentFolderPath, SanitizeFileName(currentFolderName));

                if (!Directory.Exists(currentLocalPath))
                    Directory.CreateDirectory(currentLocalPath);

                // Save all direct task items located in current folder
                await ProcessTaskFolderItemsDirect(folder, currentLocalPath, user, logger);

                // Checked after the items are saved, so a stop requested during the save skips
                // listing and descending into subfolders.
                if (m_stop || CheckUserStopStatus(user, logger))
                    return;

                string folderError = "";
                var taskOps = new TaskOperations(logger, m_objTokenHandler, m_CExeHandler);
                var subFolders = taskOps.GetTaskFolders(user, folder.id, ref folderError);

                // A listing error ends this branch without a log entry; items already saved for
                // this folder stay on disk.
                if (!string.IsNullOrEmpty(folderError) || subFolders == null || subFolders.Count == 0)
                {
                    return;
                }

                foreach (var subFolderInfo in subFolders)
                {
                    if (m_stop || CheckUserStopStatus(user, logger))
                        break;

                    if (subFolderInfo == null || string.IsNullOrEmpty(subFolderInfo.Id))
                        continue;

                    // avoid exact parent-child cycles
                    if (subFolderInfo.Id.Equals(folder.id, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Skips the object creation for ids already visited; the recursive call would
                    // also refuse them through its own Add check.
                    if (m_visitedFolderIds.Contains(subFolderInfo.Id))
                        continue;

                    GraphTaskFolder newFolder = new GraphTaskFolder
                    {
                        id = subFolderInfo.Id,
                        displayName = subFolderInfo.DisplayName
                    };

                    // recurse into subfolder
                    await ProcessTaskFolderRecursive(newFolder, currentLocalPath, user, logger);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged per folder, so one failing folder does not stop its siblings
                // in the caller's loop.
                logger?.WriteLog($"[Folder Recursive Error] Folder={folder.displayName}: {ex.Message}");
            }
        }

        // Process tasks in a specific task folder directly
        private async Task ProcessTaskFolderItemsDirect(GraphTaskFolder folder, string targetFolderPath, string user, LogGenerator logger)
        {
            // A missing target path returns as well, since the files would have nowhere to go.
            if (folder == null || string.IsNullOrEmpty(folder.id) || string.IsNullOrEmpty(targetFolderPath))
                return;

            if (m_stop || CheckUserStopStatus(user, logger))
                return;

            try
            {
                string ErrorMessage = "";
                var taskOps = new TaskOperations(logger, m_objTokenHandler, m_CExeHandler);
                var taskItemsList = taskOps.GetTaskItemsList(user, folder.id, ref ErrorMessage);

                // A listing error skips this folder's items only; the caller still goes on to its
                // subfolders.
                if (!string.IsNullOrEmpty(ErrorMessage))
                {
                    logger?.WriteLog($"[GET TASK ITEMS ERROR] Folder={folder.displayName}, Error={ErrorMessage}");
                    return;
                }

                // Date range filtering (only apply when both specified and valid)
                if (taskItemsList != null && taskItemsList.Count > 0 &&
                    !string.IsNullOrWhiteSpace(Startdate) && !string.IsNullOrWhiteSpace(Enddate))
                {
                    try
                    {
                        // Both strings must match dd-MM-yyyy exactly under the invariant culture;
                        // any other form throws and lands in the catch below.
                        DateTime startDate = DateTime.ParseExact(Startdate.Trim(), "dd-MM-yyyy",
                            System.Globalization.CultureInfo.InvariantCulture);
                        // The end date is moved to the last tick of its day, so an Enddate of the
                        // 10th keeps items created up to 23:59:59.9999999 on the 10th. The start
                        // date stays at midnight.
                        DateTime endDate = DateTime.ParseExact(Enddate.Trim(), "dd-MM-yyyy",
                            System.Globalization.CultureInfo.InvariantCulture).AddDays(1).AddTicks(-1);

                        // Both bounds are inclusive. Items with no createdTime are dropped
                        // whenever filtering applies.
                        taskItemsList = taskItemsList
                            .Where(x => x.createdTime.HasValue &&
                                  x.createdTime.Value >= startDate &&
                                  x.createdTime.Value <= endDate)
                            .ToList();
                    }
                    catch (Exception ex)
                    {
                        // taskItemsList is reassigned only after both dates parse, so a parse
                        // failure leaves the full, unfiltered list in place.
                        logger?.WriteLog($"[Task Date Filter Error]: {ex.Message}");
                        // continue without filtering if parsing fails
                    }
                }

                // Also reached when the date filter removed every item.
                if (taskItemsList == null || taskItemsList.Count == 0)
                    return;

                List<GraphTaskItem> directTasks = new List<GraphTaskItem>();
                foreach (var item in taskItemsList)
                {
                    // Returning here discards the items fetched so far in this folder; none of
                    // them are saved.
                    if (m_stop || CheckUserStopStatus(user, logger))
                        return;

                    if (item == null || string.IsNullOrEmpty(item.Id))
                        continue;

                    // Each item's full content needs one more call. A null result is dropped, and
                    // ErrorMessage is passed by ref but not checked in this loop.
                    GraphTaskItem graphTask = taskOps.GetTaskContent(user, folder.id, item.Id, ref ErrorMessage);
                    if (graphTask != null)
                    {
                        directTasks.Add(graphTask);
                    }
                }

                if (directTasks.Count > 0)
                {
                    // All items of one folder go in one call, so itemno numbering and the demo cap
                    // restart for each folder.
                    await SaveTasksToMsgFiles(directTasks, targetFolderPath, user, logger);
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[Direct Folder Items Error] {folder.displayName}: {ex.Message}");
            }
        }

        // Convert Graph Tasks to .msg Task Item Files
        private async Task SaveTasksToMsgFiles(List<GraphTaskItem> tasks, string outputFolder, string user, LogGenerator logger)
        {
            int itemno = 0;
            // FileSize holds the item count of the current folder only, so it is overwritten for
            // each folder.
            m_fileProgressStatus.FileSize = tasks.Count.ToString();

            try
            {
                if (!Directory.Exists(outputFolder))
                    Directory.CreateDirectory(outputFolder);
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[Task MSG Folder Error] Error: {ex.Message}");
                return;
            }

            foreach (var task in tasks)
            {
                if (m_stop || CheckUserStopStatus(user, logger))
                    break;

                itemno++;

                try
                {
                    fileProgressStatusService.Write(m_fileProgressStatus, true);

                    // itemno is increased before this check, so items 1 to 100 are saved and the
                    // 101st ends the loop after writing and recording progress once.
                    if (m_demo && itemno > 100)
                    {
                        fileProgressStatusService.Write(m_fileProgressStatus);
                        m_HistorySave.Add(m_fileProgressStatus);
                        break;
                    }

                    try
                    {
                        // The title becomes the progress record's source path, with "TaskItem"
                        // when the title is empty; UploadedBytes holds the running item number.
                        m_fileProgressStatus.SourcePath = !string.IsNullOrEmpty(task.title) ? task.title : "TaskItem";
                        m_fileProgressStatus.UploadedBytes = itemno.ToString();
                    }
                    catch { }

                    // Prepare Task item in Aspose.Email.Mapi
                    MapiTask msgTask = new MapiTask();
                    // Subject and body take empty strings when the source values are null, so the
                    // save never gets a null for them.
                    msgTask.MessageClass = "IPM.Task";
                    msgTask.Subject = task.title ?? "";
                    msgTask.Body = task.body?.Content ?? "";

                    // Priority / Importance mapping
                    if (!string.IsNullOrEmpty(task.importance))
                    {
                        // Importance is carried in AcceptanceState: high gives Accepted, low gives
                        // Declined and any other non-empty value gives NotAssigned; an empty
                        // importance leaves the default.
                        if (task.importance.Equals("high", StringComparison.OrdinalIgnoreCase))
                            msgTask.AcceptanceState = MapiTaskAcceptanceState.Accepted; // fallback mapping
                        else if (task.importance.Equals("low", StringComparison.OrdinalIgnoreCase))
                            msgTask.AcceptanceState = MapiTaskAcceptanceState.Declined;
                        else
                            msgTask.AcceptanceState = MapiTaskAcceptanceState.NotAssigned;
                    }

                    // Status & Progress mapping
                    if (!string.IsNullOrEmpty(task.status))
                    {
                        // completed gives 100 percent and Complete, inProgress 50 and InProgress,
                        // and any other non-empty status 0 and NotStarted. The completion date is
                        // copied only for completed tasks.
                        if (task.status.Equals("completed", StringComparison.OrdinalIgnoreCase))
                        {
                            msgTask.PercentComplete = 100;
                            msgTask.Status = MapiTaskStatus.Complete;
                            if (task.completedDateTime != null)
                            {
                                DateTime c = task.completedDateTime.DateTime;
                                // SpecifyKind keeps the clock values exactly as received and only
                                // marks them Unspecified; no time-zone conversion happens.
                                msgTask.DateCompleted = DateTime.SpecifyKind(c, DateTimeKind.Unspecified);
                            }
                        }
                        else if (task.status.Equals("inProgress", StringComparison.OrdinalIgnoreCase))
                        {
                            msgTask.PercentComplete = 50;
                            msgTask.Status = MapiTaskStatus.InProgress;
                        }
                        else
                        {
                            msgTask.PercentComplete = 0;
                            msgTask.Status = MapiTaskStatus.NotStarted;
                        }
                    }

                    // Start & Due dates
                    if (task.startDateTime != null)
                    {
                        DateTime s = task.startDateTime.DateTime;
                        msgTask.StartDate = DateTime.SpecifyKind(s, DateTimeKind.Unspecified);
                    }

                    if (task.dueDateTime != null)
                    {
                        DateTime d = task.dueDateTime.DateTime;
                        msgTask.DueDate = DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
                    }

                    // Reminder settings
                    msgTask.ReminderSet = false;
                    // The reminder is left off, but its time is still filled: the start date when
                    // one was set, otherwise the current local time.
                    if (msgTask.StartDate != DateTime.MinValue)
                    {
                        msgTask.ReminderTime = msgTask.StartDate;
                    }
                    else
                    {
                        msgTask.ReminderTime = DateTime.Now;
                    }

                    // Sanitize Filename
                    string rawName = !string.IsNullOrWhiteSpace(task.title) ? task.title : $"TaskItem_{itemno}";
                    // An empty title falls back to TaskItem_ and the item number, for example
                    // TaskItem_3, before sanitizing.
                    string cleanName = SanitizeFileName(rawName);
                    // The item number prefix keeps files of one folder in order, for example
                    // 3_Weekly report.msg for the third item.
                    string outMsgFile = $"{itemno}_{cleanName}.msg";
                    string fullOutputPath = Path.Combine(outputFolder, outMsgFile);

                    // Duplicate-check / rename if needed
                    int counter = 1;
                    // Adds a counter until the name is free: if 3_Report.msg exists,
                    // 3_Report_1.msg is tried, then 3_Report_2.msg, and so on. This also covers
                    // files left by a folder sharing the same directory.
                    while (File.Exists(fullOutputPath))
                    {
                        fullOutputPath = Path.Combine(outputFolder, $"{itemno}_{cleanName}_{counter}.msg");
                        counter++;
                    }

                    // Save MSG file
                    msgTask.Save(fullOutputPath, TaskSaveFormat.Msg);

                    // The method never awaits anything, so it runs to completion synchronously
                    // before its task returns.
                    logger?.WriteLog($"Saved Task MSG: {fullOutputPath}");
                }
                catch (Exception ex)
                {
                    logger?.WriteLog($"[Task MSG Save Error] ID: {task.id}, Error: {ex.Message}");
                }

                try
                {
                    // Runs for each item, including items whose save failed, so history gets one
                    // entry per attempted item; any error here is swallowed.
                    fileProgressStatusService.Write(m_fileProgressStatus);
                    m_HistorySave.Add(m_fileProgressStatus);
                }
                catch { }
            }
        }

        /// <summary>
        /// Keeps only ASCII letters and digits, whitespace, dash, underscore, parentheses and dot;
        /// every other character, including accented letters, becomes an underscore. For example
        /// "Q3: Plan / Review?" gives "Q3_ Plan _ Review_".
        /// </summary>
        private string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "Task_Item";

            // Allow letters, digits, spaces, dash, underscore, dot, parentheses
            name = Regex.Replace(name, "[^a-zA-Z0-9\\s\\-_().]", "_");
            // Runs of whitespace, including tabs and newlines allowed by the first pattern,
            // collapse to one space before trimming.
            name = Regex.Replace(name, "\\s+", " ").Trim();

            // Safeguard against very long file paths/names on Windows
            if (name.Length > 40)
                name = name.Substring(0, 40).Trim();

            // Whitespace-only input such as three spaces collapses to nothing and is replaced here
            // with "Task"; null or empty input returned "Task_Item" earlier.
            if (string.IsNullOrEmpty(name))
                name = "Task";

            return name;
        }

        // Selective backup of task folders
        public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
        {
            // Goes through the selected entries of this user instead of the folder listing,
            // reusing the same direct-item and recursive helpers.
            try
            {
                if (!Directory.Exists(SaveFolder))
                    Directory.CreateDirectory(SaveFolder);

                if (m_stop || CheckUserStopStatus(userInfo.UserId, logger))
                    return;

                fileProgressStatusService.Write(m_fileProgressStatus, true);

                // Filter selected items of this user
                var selectedFolders = selectivelist.Where(x =>
                    x.Id == userInfo.UserId &&
                    !string.IsNullOrEmpty(x.Paths) &&
                    x.isSelected).ToList();

                if (selectedFolders == null)
                    return;

                // selectivelist must not be null: the Where call above throws for a null list, and
                // the outer catch logs it and ends the selective backup.
                foreach (var item in selectedFolders)
                {
                    if (m_stop || CheckUserStopStatus(userInfo.UserId, logger))
                        return;

                    // Every entry's Id is the user id, so the visited set is keyed on the
                    // entry's folderId, as folder recursion keys on folder ids. The recursion
                    // marks it visited, and a "Tasks" entry is marked below.
                    if (string.IsNullOrEmpty(item.folderId) || m_visitedFolderIds.Contains(item.folderId))
                        continue;

                    // The entry's folderId and Name stand in for a listed folder, so the helpers
                    // treat it like one from the API.
                    GraphTaskFolder targetFolder = new GraphTaskFolder
                    {
                        id = item.folderId,
                        displayName = item.Name
                    };

                    // Create local path
                    string targetLocalPath = SaveFolder;
                    // A blank Name leaves the path at SaveFolder itself; otherwise the directory
                    // matches the one the recursion would build for this name.
                    if (!string.IsNullOrWhiteSpace(item.Name))
                        targetLocalPath = Path.Combine(SaveFolder, SanitizeFileName(item.Name));

                    if (!Directory.Exists(targetLocalPath))
                        Directory.CreateDirectory(targetLocalPath);

                    string apiError = "";

                    // Save direct task items
                    if (item.Name != null && item.Name.Equals("Tasks", StringComparison.OrdinalIgnoreCase))
                    {
                        // A "Tasks" entry (any letter case) is marked visited by hand because it
                        // skips the recursive entry point: its items are saved here and only its
                        // children go through the recursion.
                        m_visitedFolderIds.Add(item.folderId);
                        await ProcessTaskFolderItemsDirect(targetFolder, targetLocalPath, userInfo.UserId, logger);

                        // Recursive children handling
                        var children = new TaskOperations(logger, m_objTokenHandler, m_CExeHandler)
                            .GetTaskFolders(userInfo.UserId, item.folderId, ref apiError);

                        // A listing error leaves children null or empty, which only skips the
                        // children; apiError is not logged.
                        if (children != null && children.Count > 0)
                        {
                            foreach (var child in children)
                            {
                                if (m_stop || CheckUserStopStatus(userInfo.UserId, logger))
                                    return;

                                if (string.IsNullOrEmpty(child.Id) || m_visitedFolderIds.Contains(child.Id))
                                    continue;

                                GraphTaskFolder childFolder = new GraphTaskFolder
                                {
                                    id = child.Id,
                                    displayName = child.DisplayName
                                };

                                await ProcessTaskFolderRecursive(childFolder, targetLocalPath, userInfo.UserId, logger);
                            }
                        }
                    }
                    else
                    {
                        // SaveFolder is passed as the parent because the recursion adds the
                        // folder's own directory under it, which gives the same path created just
                        // above.
                        await ProcessTaskFolderRecursive(targetFolder, SaveFolder, userInfo.UserId, logger);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[selectiveMailBoxPst Task Error]: {ex.Message}");
            }
        }

        // Check real-time stop status from backend execution handler
        private bool CheckUserStopStatus(string user, LogGenerator logger)
        {
            // Returns right away once latched, so later calls make no more status requests.
            if (m_stop)
                return true;

            try
            {
                // A missing handler or a failing status call throws here; the catch logs it and
                // the method returns the current m_stop value, usually false.
                var status = m_objExecutionHandler.GetCurrentJobStatus();

                // Both Stopped and UserStopped count as a stop. The first one seen latches m_stop,
                // updates the user mapping, sets Status to "User Stopped" and writes the progress
                // record.
                if (status == StatusEnum.Stopped || status == StatusEnum.UserStopped)
                {
                    m_stop = true;
                    logger.WriteLog("Stopped by user");

                    objMappingService.UpdateStatus(m_jobid, user, TypeEnum.TSK, StatusEnum.UserStopped, "stopped by user");

                    m_fileProgressStatus.Status = "User Stopped";
                    fileProgressStatusService.Write(m_fileProgressStatus);

                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog("[Stop Check Error]: " + ex.Message);
            }
            // Reached when the job is still running or the status check failed.
            return m_stop;
        }
    }
}
