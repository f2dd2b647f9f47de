/*
 * Backs up one user's task folders, read through TaskOperations, into a Unicode PST file named
 * TaskBackup.pst inside the user's destination folder. SaveMessage is the entry point. It creates
 * the execution handler that the stop check reads and gets a token. It then either walks the
 * selected folders through selectiveMailBoxPst, or lists the top-level task folders and hands them
 * to ProcessTaskDriveItems. Each source folder is matched to a PST folder of class IPF.Task by
 * case-insensitive name, or one is created, and its tasks are listed, optionally filtered by
 * creation date, fetched in full and written as MapiTask items. A shared visited-id set and a
 * sticky stop flag, checked before almost every step, stop repeat work and end the run once the
 * job is stopped.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using FolderInfo = Aspose.Email.Storage.Pst.FolderInfo;
using CommonAPI;
using LocalOprations;
using MOCommunicator;




namespace LorraVia
{
    /// <summary>
    /// One instance carries the per-run state shared by all its methods: the stop flag, the visited
    /// folder ids, the progress object and the optional date range.
    /// </summary>
    public class TPST : IFileExtention
    {
        /// <summary>
        /// Supplies the token checked in SaveMessage and is handed to every TaskOperations instance
        /// created below.
        /// </summary>
        private TokkenHandler m_objTokenHandler;
        private LogGenerator m_objLogger;

        private CExecutionHandlerForBackend m_CExeHandler;
        /// <summary>
        /// Created at the start of SaveMessage for m_jobid. CheckUserStopStatus reads the job
        /// status through it, so a stop check made before SaveMessage has run ends in that method's
        /// catch and returns only the current flag.
        /// </summary>
        private LocalOprations.CExecutionHandlerForBackend m_objExecutionHandler;

        /// <summary>
        /// Used here only to record a user stop for this job and user.
        /// </summary>
        private XmlUserMappingService objMappingService = new XmlUserMappingService();
        /// <summary>
        /// Volatile, so a value set on one thread is seen by the loops running on another. Nothing
        /// in this class sets it back to false once it is true.
        /// </summary>
        private volatile bool m_stop;
        private XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        /// <summary>
        /// A single progress object changed in place. SaveTasksToPstFolder fills FileSize,
        /// SourcePath and UploadedBytes, CheckUserStopStatus sets Status, and it is written out
        /// many times during a run.
        /// </summary>
        private FileProgressStatus m_fileProgressStatus;
        /// <summary>
        /// When true, SaveTasksToPstFolder stops each batch after 100 tasks.
        /// </summary>
        private bool m_demo;
        /// <summary>
        /// Keys both the execution handler, which the stop check reads, and the status update made
        /// when a stop is detected.
        /// </summary>
        public string m_jobid;
        /// <summary>
        /// Receives the progress object after every task processed and when the demo cap is hit.
        /// </summary>
        private MigrationHistoryService m_HistorySave;
        private XmlExecutionStatusService xmlService = new XmlExecutionStatusService();

        /// <summary>
        /// Holds Graph folder ids already processed in this run, compared ignoring case.
        /// HashSet.Add returns false for an id already present, and the folder methods use that to
        /// skip a folder a second time.
        /// </summary>
        private HashSet<string> m_visitedFolderIds =
    new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ==========================
        // Constructor
        // ==========================
        public TPST(
            TokkenHandler tokenHandler,
            LogGenerator logger, bool is_Bool,
            FileProgressStatus initialStatus, string Jobid,MigrationHistoryService historySave,bool selective,List<Items>selectivelist
        )
        {
            // This constructor sets no dates, so Startdate and Enddate keep their empty
            // initializers and ProcessTaskFolderItemsDirect skips the creation-date filter.
            m_objTokenHandler = tokenHandler;
            m_demo = is_Bool;
            m_fileProgressStatus = initialStatus;
            m_objLogger = logger;
            m_jobid = Jobid;
            this.m_HistorySave = historySave;
            m_selective = selective;
            this.selectivelist = selectivelist;
        }
        /// <summary>
        /// Inclusive end of the creation-date filter, in dd-MM-yyyy form. An empty or blank value
        /// on either bound turns the filter off.
        /// </summary>
        private string Enddate = string.Empty;
        private string Startdate = string.Empty;


        /// <summary>
        /// Same as the constructor above, plus the date range. Both strings must be non-blank and
        /// in exact dd-MM-yyyy form for the filter to take effect.
        /// </summary>
        public TPST(
            TokkenHandler tokenHandler,
            LogGenerator logger, bool is_Bool,
            FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<Items> selectivelist, string startdate, string enddate
        )
        {
            this.m_objTokenHandler = tokenHandler;
            this.m_demo = is_Bool;
            this.m_fileProgressStatus = initialStatus;
            this.m_objLogger = logger;
            this.m_jobid = Jobid;
            this.m_HistorySave = historySave;
            this.Enddate = enddate;
            this.Startdate = startdate;
            m_selective = selective;
            this.selectivelist = selectivelist;
        }
        // ==========================
        // SaveMessage – Task backup entry (PST)
        // ==========================

        private bool m_selective;
        /// <summary>
        /// Selected folders to save (each selected folder becomes a Task-folder subfolder in the PST).
        /// </summary>

        public List<Items> selectivelist;
        /// <summary>
        /// Being async void, it returns to its caller at the first await, so the caller cannot wait
        /// for the backup to finish. Exceptions are handled by the catch below, and the finally
        /// writes progress however the run ends.
        /// </summary>
        public async void SaveMessage(User userInfo, LogGenerator logger)
        {
            // The handler must exist before the first stop check, because CheckUserStopStatus
            // reads the job status from it.
            try
            {
                // Create execution handler for Backend job
                m_objExecutionHandler =
                    new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobid);

                string errorStr = "";
                string user = userInfo.UserId;

                // Stop check
                if (m_stop || CheckUserStopStatus(user, logger))
                    return;

                // Token failures come back through errorStr rather than as an exception, so a
                // non-empty string ends the run after logging.
                string token = m_objTokenHandler.GetToken(ref errorStr);

                if (!string.IsNullOrEmpty(errorStr))
                {
                    logger.WriteLog("[Error]: " + errorStr, 80, "SaveMessage");
                    return;
                }

                string fileEx = userInfo.fileExtension;
                // The target folder is DestinationPath joined with the user name. A null name
                // becomes an empty segment, which leaves DestinationPath itself, and both branches
                // below write TaskBackup.pst there.
                string saveFolderBase = System.IO.Path.Combine(
                    userInfo.DestinationPath,
                    userInfo.UserName ?? ""
                );


                // Selective → PST with selected Task folders
                if (m_selective)
                {
                    // The selective branch returns before the visited-id clear and the root-folder
                    // fetch. selectiveMailBoxPst works only from the folder ids in selectivelist.
                    await selectiveMailBoxPst(userInfo, saveFolderBase, logger);
                    return;
                }

                // Clear folder cache for this user run (prevents cache leaks across iterations)
                m_visitedFolderIds.Clear();
                // Get Task Folder list from Graph
                string folderErrorStr = "";

                // Called here with an empty parent id for the top-level folders, and elsewhere
                // with a folder id when listing that folder's children.
                List<MOCommunicator.FolderInfo> rootFoldersRaw =
                    new TaskOperations(logger, m_objTokenHandler, m_CExeHandler)
                        .GetTaskFolders(user, "", ref folderErrorStr);

                if (!string.IsNullOrEmpty(folderErrorStr))
                {
                    logger.WriteLog("[API Error]: " + folderErrorStr, 103, "SaveMessage");
                    return;
                }

                // Stop check
                if (m_stop || CheckUserStopStatus(user, logger))
                    return;

                // A null folder list becomes an empty one, so ProcessTaskDriveItems still creates
                // the PST but adds no folders to it.
                List<GraphTaskFolder> rootFolders = new List<GraphTaskFolder>();

                if (rootFoldersRaw != null)
                {
                    foreach (var f in rootFoldersRaw)
                    {
                        rootFolders.Add(new GraphTaskFolder
                        {
                            id = f.Id,
                            displayName = f.DisplayName
                        });
                    }
                }

                // Save Tasks into single PST (TaskBackup.pst) – PST root contains the Task folders
                await ProcessTaskDriveItems(
                    rootFolders,
                    token,
                    user,
                    saveFolderBase,
                    fileEx,
                    logger);
            }
            catch (Exception ex)
            {
                logger.WriteLog(
                    "[SaveMessage Fatal Error]: " + ex.Message,
                    122,
                    "SaveMessage");
            }
            finally
            {
                // Runs on every exit, including the early returns for a stop or an error.
                fileProgressStatusService.Write(m_fileProgressStatus, true);
            }
        }


        // ==========================
        // Process Task Drives/Lists → Single PST
        // ==========================
        public async Task ProcessTaskDriveItems(
            List<GraphTaskFolder> rootFolders,
            string token,
            string user,
            string SaveFolder,
            string fileEx,
            LogGenerator logger)
        {
            // CreateDirectory also builds any missing parent folders, so a new
            // DestinationPath\UserName works.
            if (!System.IO.Directory.Exists(SaveFolder))
                System.IO.Directory.CreateDirectory(SaveFolder);

            // Stop check
            if (m_stop || CheckUserStopStatus(user, logger))
                return;

            try
            {
                fileProgressStatusService.Write(m_fileProgressStatus, true);

                // The file name is fixed, so every non-selective run for a user targets the same
                // path.
                string pstFilePath = System.IO.Path.Combine(
                    SaveFolder,
                    "TaskBackup.pst");

                using (PersonalStorage pst =
                       PersonalStorage.Create(pstFilePath, FileFormatVersion.Unicode))
                {
                    // Change PST display name in Outlook
                    try
                    {
                        // The display-name step sits in its own try, so a failure here is only
                        // logged and the tasks are still saved.
                        string displayName = "TasksBackup";
                        pst.Store.ChangeDisplayName(displayName);

                        // Also stores the name as PR_DISPLAY_NAME_W on the root folder, encoded as
                        // UTF-16 bytes to match the wide-string property.
                        long tag = MapiPropertyTag.PR_DISPLAY_NAME_W;

                        var mp = new MapiProperty(
                            tag,
                            System.Text.Encoding.Unicode.GetBytes(displayName));

                        if (pst.RootFolder.Properties != null)
                            pst.RootFolder.Properties[tag] = mp;
                    }
                    catch (Exception ex)
                    {
                        logger?.WriteLog("[PST Display Name Error]: " + ex.Message, 168, "ProcessTaskDriveItems");
                    }

                    // Clear folder visited cache once per user run
                    m_visitedFolderIds.Clear();

                    // Top Task folders are created DIRECTLY under PST root
                    if (rootFolders == null || rootFolders.Count == 0)
                        return;

                    // A null or empty list returns above, leaving a PST that holds only its
                    // display name. Each folder is placed directly under the PST root, and
                    // ProcessSingleFolderToPstRoot saves that folder's own tasks without walking
                    // into its children.
                    foreach (var folder in rootFolders)
                    {
                        if (m_stop || CheckUserStopStatus(user, logger))
                            return;

                        if (folder == null || string.IsNullOrEmpty(folder.id))
                            continue;

                        // Root Tasks folder acts as PST "Tasks" folder
                        await ProcessSingleFolderToPstRoot(
                            folder,
                            pst.RootFolder,
                            user,
                            logger);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog(
                    "[ProcessTaskDriveItems Error]: " + ex.Message,
                    191,
                    "ProcessTaskDriveItems");
            }
            finally
            {
                fileProgressStatusService.Write(m_fileProgressStatus, true);
            }
        }

        // ==========================
        // Process one task folder into PST root
        // ==========================
        private async Task ProcessSingleFolderToPstRoot(
            GraphTaskFolder folder,
            FolderInfo pstRootFolder,
            string user,
            LogGenerator logger)
        {
            // A null folder, a folder without an id, or a missing PST parent is ignored without
            // logging.
            if (folder == null || string.IsNullOrEmpty(folder.id) || pstRootFolder == null)
                return;

            if (m_stop || CheckUserStopStatus(user, logger))
                return;

            // Prevent duplicate folder processing
            if (!m_visitedFolderIds.Add(folder.id))
                return;

            // Getting here means the id was new. Add both tests and records it, so a later call
            // with the same id, in any letter case, returns above.
            try
            {
                fileProgressStatusService.Write(m_fileProgressStatus, true);

                // A blank display name falls back to "TaskFolder". Other names are trimmed before
                // the lookup below.
                string folderName =
                    string.IsNullOrWhiteSpace(folder.displayName)
                        ? "TaskFolder"
                        : folder.displayName.Trim();

                FolderInfo pstFolder = null;

                // Reuse if folder already exists
                foreach (var f in pstRootFolder.GetSubFolders())
                {
                    // Matching is by trimmed name, ignoring case. Source folders named "Work" and
                    // "work " both resolve to "Work", share one PST folder, and have their tasks
                    // merged into it.
                    if (f.DisplayName.Equals(
                        folderName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        pstFolder = f;
                        break;
                    }
                }

                // Create new Task folder
                if (pstFolder == null)
                {
                    // New folders get the IPF.Task container class so they hold task items.
                    pstFolder = pstRootFolder.AddSubFolder(
                        folderName,
                        "IPF.Task");
                }
                else
                {
                    // Ensure correct type
                    if (pstFolder.ContainerClass != "IPF.Task")
                    {
                        try
                        {
                            // A failed class change is ignored. SaveTasksToPstFolder tries the
                            // same change again before adding items.
                            pstFolder.ChangeContainerClass("IPF.Task");
                        }
                        catch { }
                    }
                }

                // Save tasks inside this folder
                await ProcessTaskFolderItemsDirect(
                    folder,
                    pstFolder,
                    user,
                    logger);
            }
            catch (Exception ex)
            {
                // An exception ends only this folder. The loop in ProcessTaskDriveItems goes on
                // with the next one.
                logger?.WriteLog(
                    $"[Process Folder Error] Folder={folder.displayName}: {ex.Message}",
                    257,
                    "ProcessSingleFolderToPstRoot");
            }
        }
        // ==========================
        // Process task folder and its child folders (recursive)
        // ==========================
        private async Task ProcessTaskFolderRecursive(
    GraphTaskFolder folder,
    FolderInfo pstParentFolder,
    string user,
    LogGenerator logger)
        {
            // Same guards and duplicate check as ProcessSingleFolderToPstRoot. This method also
            // walks the folder's children depth-first, mirroring the source hierarchy inside the
            // PST.
            if (folder == null || string.IsNullOrEmpty(folder.id) || pstParentFolder == null)
                return;

            // Stop check
            if (m_stop || CheckUserStopStatus(user, logger))
                return;

            // Duplicate protection
            if (!m_visitedFolderIds.Add(folder.id))
                return;

            try
            {
                fileProgressStatusService.Write(m_fileProgressStatus, true);

                // The fallback name here is "SubTaskFolder". The lookup below searches only the
                // given parent, so equal names under different parents stay separate folders.
                string folderName = string.IsNullOrWhiteSpace(folder.displayName)
                    ? "SubTaskFolder"
                    : folder.displayName.Trim();

                FolderInfo pstFolder = null;

                // Check if already exists
                foreach (var f in pstParentFolder.GetSubFolders())
                {
                    if (f.DisplayName.Equals(folderName, StringComparison.OrdinalIgnoreCase))
                    {
                        pstFolder = f;
                        break;
                    }
                }

                if (pstFolder == null)
                {
                    pstFolder = pstParentFolder.AddSubFolder(
                        folderName,
                        "IPF.Task");
                }
                else
                {
                    if (pstFolder.ContainerClass != "IPF.Task")
                    {
                        try
                        {
                            pstFolder.ChangeContainerClass("IPF.Task");
                        }
                        catch { }
                    }
                }

                // Save items into this folder
                await ProcessTaskFolderItemsDirect(
                    folder,
                    pstFolder,
                    user,
                    logger);

                // Stop check before child folders
                if (m_stop || CheckUserStopStatus(user, logger))
                    return;

                // Get child folders
                string childError = "";

                // Children are listed only after this folder's own tasks are written, so a
                // parent's items reach the PST before any subfolder's.
                var childFoldersRaw =
                    new TaskOperations(logger, m_objTokenHandler, m_CExeHandler)
                        .GetTaskFolders(user, folder.id, ref childError);

                // A child-list error returns without logging and keeps the items already saved for
                // this folder.
                if (!string.IsNullOrEmpty(childError))
                    return;

                if (childFoldersRaw == null || childFoldersRaw.Count == 0)
                    return;

                // Recursive processing
                foreach (var child in childFoldersRaw)
                {
                    if (m_stop || CheckUserStopStatus(user, logger))
                        return;

                    if (child == null || string.IsNullOrEmpty(child.Id))
                        continue;

                    // Skip same folder / already visited
                    if (child.Id.Equals(folder.id, StringComparison.OrdinalIgnoreCase) ||
                        m_visitedFolderIds.Contains(child.Id))
                        continue;

                    // The self and visited checks above skip needless calls. The Add at the top of
                    // the recursive call still guards against duplicates in its own right.
                    GraphTaskFolder childFolder = new GraphTaskFolder
                    {
                        id = child.Id,
                        displayName = child.DisplayName
                    };

                    // Each child's PST folder is created inside this folder's PST folder, so
                    // nesting follows the source.
                    await ProcessTaskFolderRecursive(
                        childFolder,
                        pstFolder,
                        user,
                        logger);
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog(
                    $"[Folder Recursive Error] Folder={folder.displayName}: {ex.Message}",
                    359,
                    "ProcessTaskFolderRecursive");
            }
        }

        // ==========================
        // SUPPORT METHOD: Save items directly into target PST folder
        // ==========================
        private async Task ProcessTaskFolderItemsDirect(
            GraphTaskFolder folder,
            FolderInfo targetPstFolder,
            string user,
            LogGenerator logger)
        {
            // This method never adds to m_visitedFolderIds. Callers record the folder id
            // themselves when a repeat must be prevented.
            if (folder == null || string.IsNullOrEmpty(folder.id) || targetPstFolder == null)
                return;

            // Stop check
            if (m_stop || CheckUserStopStatus(user, logger))
                return;

            try
            {
                string errorStr = "";

                // One TaskOperations instance serves both the listing and the per-task detail
                // calls for this folder.
                TaskOperations taskOperations =
                    new TaskOperations(logger, m_objTokenHandler, m_CExeHandler);

                // The listing supplies only the ids and creation times used here. The full content
                // is fetched task by task further down.
                var tasks =
                    taskOperations
                        .GetTaskItemsList(user, folder.id, ref errorStr);

                if (!string.IsNullOrEmpty(errorStr))
                {
                    logger?.WriteLog(
                        $"[GET TASK ITEMS ERROR] " +
                        $"Folder={folder.displayName}, " +
                        $"Error={errorStr}",
                        403,
                        "ProcessTaskFolderItemsDirect");

                    return;
                }

                // =====================================
                // APPLY DATE FILTER
                // Uses only: createdTime
                // =====================================
                if (tasks != null
                    && tasks.Count > 0
                    && !string.IsNullOrWhiteSpace(Startdate)
                    && !string.IsNullOrWhiteSpace(Enddate))
                {
                    try
                    {
                        // Both bounds must be exact dd-MM-yyyy with two-digit day and month. Any
                        // other form throws, the catch logs it, and the unfiltered list is saved
                        // instead.
                        DateTime startDate = DateTime.ParseExact(
                            Startdate.Trim(),
                            "dd-MM-yyyy",
                            System.Globalization.CultureInfo.InvariantCulture);

                        DateTime endDate = DateTime.ParseExact(
                            Enddate.Trim(),
                            "dd-MM-yyyy",
                            System.Globalization.CultureInfo.InvariantCulture);

                        // Moves the end to the last tick of that day, making it inclusive. A task
                        // created at 18:30 on the end day passes, while one created at 00:00 the
                        // next day does not.
                        endDate = endDate.AddDays(1).AddTicks(-1);

                        // Tasks without a createdTime are dropped whenever the filter applies.
                        // DateTime comparison uses ticks only, so createdTime is compared by its
                        // clock value whatever its Kind.
                        tasks = tasks
                            .Where(x =>
                                x.createdTime.HasValue &&
                                x.createdTime.Value >= startDate &&
                                x.createdTime.Value <= endDate
                            )
                            .ToList();
                    }
                    catch (Exception ex)
                    {
                        logger?.WriteLog(
                            "[Task Date Filter Error]: " + ex.Message,
                            445,
                            "ProcessTaskFolderItemsDirect");
                    }
                }

                // The filter can leave nothing, in which case no details are fetched and nothing
                // is written.
                if (tasks == null || tasks.Count == 0)
                    return;

                // Convert lightweight task info → full task content
                List<GraphTaskItem> fullTasks = new List<GraphTaskItem>();

                // A stop during this loop returns without saving any task already fetched for this
                // folder.
                foreach (var task in tasks)
                {
                    // Stop check during detail fetch
                    if (m_stop || CheckUserStopStatus(user, logger))
                        return;

                    if (task == null || string.IsNullOrEmpty(task.Id))
                        continue;

                    // A null result leaves that one task out, and the rest of the folder is still
                    // saved.
                    GraphTaskItem fullTask =
                        taskOperations
                        .GetTaskContent(
                            user,
                            folder.id,
                            task.Id,
                            ref errorStr);

                    if (fullTask != null)
                        fullTasks.Add(fullTask);
                }

                // All details are gathered first and written to the PST in a single batch.
                if (fullTasks.Count > 0)
                {
                    await SaveTasksToPstFolder(
                        fullTasks,
                        targetPstFolder,
                        user,
                        logger);
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog(
                    $"[Direct Folder Items Error] {folder.displayName}: {ex.Message}",
                    500,
                    "ProcessTaskFolderItemsDirect");
            }
        }

        // ==========================
        // Save Tasks to PST Folder
        // ==========================
        private async Task SaveTasksToPstFolder(
    List<GraphTaskItem> tasks,
    FolderInfo targetPstFolder,
    string user,
    LogGenerator logger)
        {
            // The counter is local to each call, so the demo cap and the reported counts restart
            // for every folder.
            int tasksProcessed = 0;

            // FileSize holds the batch size as text and UploadedBytes holds the running count, so
            // a reader of the progress file sees, for example, 7 and 20 while the seventh of
            // twenty tasks is in progress.
            m_fileProgressStatus.FileSize = tasks.Count.ToString();
            // Makes sure the target holds task items before any are added. A failure here is
            // ignored.
            if (targetPstFolder != null && targetPstFolder.ContainerClass != "IPF.Task")
            {
                try { targetPstFolder.ChangeContainerClass("IPF.Task"); }
                catch { }
            }

            foreach (var task in tasks)
            {
                // Stop check
                if (m_stop || CheckUserStopStatus(user, logger))
                    break;

                // The count rises before the demo check. With 150 tasks in demo mode, tasks 1 to
                // 100 are saved, and the 101st triggers the break without being saved.
                tasksProcessed++;

                fileProgressStatusService.Write(m_fileProgressStatus, true);

                // Demo limit
                if (m_demo && tasksProcessed > 100)
                {
                    // The demo stop records progress and history once before leaving the loop.
                    fileProgressStatusService.Write(m_fileProgressStatus, false);
                    m_HistorySave.Add(m_fileProgressStatus);
                    break;
                }

                try
                {
                    try
                    {
                        // The task title, or "TaskItem" when it is empty, is shown as the current
                        // source in the progress file.
                        m_fileProgressStatus.SourcePath =
                            !string.IsNullOrEmpty(task.title)
                            ? task.title
                            : "TaskItem";

                        m_fileProgressStatus.UploadedBytes =
                            tasksProcessed.ToString();
                    }
                    catch { }

                    // Create Task Item
                    MapiTask item =
                        new MapiTask();

                    // VERY IMPORTANT
                    item.MessageClass = "IPM.Task";

                    // A null title or body becomes an empty string. body.Content is assigned
                    // without any conversion of its content type.
                    item.Subject =
                        task.title ?? "";

                    item.Body =
                        task.body?.Content ?? "";

                    // Priority / Importance
                    if (!string.IsNullOrEmpty(task.importance))
                    {
                        if (task.importance.Equals(
                            "high",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            item.AcceptanceState =
                                Aspose.Email.Mapi.
                                MapiTaskAcceptanceState.Accepted;
                        }
                        else if (task.importance.Equals(
                            "low",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            item.AcceptanceState =
                                Aspose.Email.Mapi.
                                MapiTaskAcceptanceState.Declined;
                        }
                        else
                        {
                            item.AcceptanceState =
                                Aspose.Email.Mapi.
                                MapiTaskAcceptanceState.NotAssigned;
                        }
                    }

                    // Status / Percent Complete
                    if (!string.IsNullOrEmpty(task.status))
                    {
                        // Status "completed" gives 100 percent and Complete, "inProgress" gives 50
                        // percent and InProgress, and any other non-empty status gives 0 percent
                        // and NotStarted. An empty status leaves the MapiTask defaults.
                        if (task.status.Equals(
                            "completed",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            item.PercentComplete = 100;

                            item.Status =
                                Aspose.Email.Mapi.
                                MapiTaskStatus.Complete;

                            // A completion date is set only for completed tasks that carry one.
                            if (task.completedDateTime != null)
                            {
                                DateTime dt =
                                    task.completedDateTime.DateTime;

                                // SpecifyKind keeps the clock value and only marks it Unspecified,
                                // so no time-zone shift is applied when it is stored.
                                item.DateCompleted =
                                    DateTime.SpecifyKind(
                                        dt,
                                        DateTimeKind.Unspecified);
                            }
                        }
                        else if (task.status.Equals(
                            "inProgress",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            item.PercentComplete = 50;

                            item.Status =
                                Aspose.Email.Mapi.
                                MapiTaskStatus.InProgress;
                        }
                        else
                        {
                            item.PercentComplete = 0;

                            item.Status =
                                Aspose.Email.Mapi.
                                MapiTaskStatus.NotStarted;
                        }
                    }

                    // Start Date
                    if (task.startDateTime != null)
                    {
                        DateTime dt =
                            task.startDateTime.DateTime;

                        // Like the completion date, the start date keeps its clock value and is
                        // marked Unspecified.
                        item.StartDate =
                            DateTime.SpecifyKind(
                                dt,
                                DateTimeKind.Unspecified);
                    }

                    // Due Date
                    if (task.dueDateTime != null)
                    {
                        DateTime dt =
                            task.dueDateTime.DateTime;

                        // The due date is handled in the same way as the start date.
                        item.DueDate =
                            DateTime.SpecifyKind(
                                dt,
                                DateTimeKind.Unspecified);
                    }

                    // No reminder is enabled, but a reminder time is still filled in below.
                    item.ReminderSet = false;

                    // A StartDate other than DateTime.MinValue is reused as the reminder time.
                    // Otherwise the current local time is used.
                    if (item.StartDate != DateTime.MinValue)
                    {
                        item.ReminderTime =
                            item.StartDate;
                    }
                    else
                    {
                        item.ReminderTime =
                            DateTime.Now;
                    }

                    // Save item
                    if (targetPstFolder != null)
                    {
                        // The item is written into the open PST through the folder handle. The
                        // file itself is closed when the caller's using block ends.
                        targetPstFolder
                            .AddMapiMessageItem(item);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one task is logged with its id, and the loop carries on with
                    // the next task.
                    logger?.WriteLog(
                        $"[Task Item Save Error] " +
                        $"ID: {task.id}, " +
                        $"Error: {ex.Message}",
                        796,
                        "SaveTasksToPstFolder");
                }

                // Progress update
                try
                {
                    // Progress and history are recorded after every task, including one whose save
                    // failed. Errors in this step are ignored.
                    fileProgressStatusService.Write(
                        m_fileProgressStatus,
                        false);

                    m_HistorySave.Add(
                        m_fileProgressStatus);
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Selective backup – creates a PST only for the selected Task folders,
        /// placed under a "Tasks" folder in the PST root.
        /// </summary>
        public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
        {
            // Produces the same TaskBackup.pst path as the non-selective run, but puts every
            // selected folder under one "Tasks" folder.
            string user = userInfo.UserId;
            string errorStr = "";

            try
            {
                if (!Directory.Exists(SaveFolder))
                    Directory.CreateDirectory(SaveFolder);

                // Before SaveMessage has created the execution handler, this check can only see
                // the m_stop flag.
                if (m_stop || CheckUserStopStatus(user, logger))
                    return;

                fileProgressStatusService.Write(m_fileProgressStatus, true);
                string pstFilePath = Path.Combine(SaveFolder, "TaskBackup.pst");

                using (PersonalStorage pst = PersonalStorage.Create(pstFilePath, FileFormatVersion.Unicode))
                {
                    try
                    {
                        string displayName = "TaskBackup";
                        // The display-name step is in its own try, and a failure here is ignored
                        // without logging.
                        pst.Store.ChangeDisplayName(displayName);
                        long tag = MapiPropertyTag.PR_DISPLAY_NAME_W;
                        var mp = new MapiProperty(tag, System.Text.Encoding.Unicode.GetBytes(displayName));
                        if (pst.RootFolder.Properties != null)
                            pst.RootFolder.Properties[tag] = mp;
                    }
                    catch { }

                    // Reuses an existing "Tasks" folder under the root or creates one, and makes
                    // sure it has the task container class.
                    FolderInfo tasksRoot = pst.RootFolder.GetSubFolder("Tasks", true);
                    if (tasksRoot == null)
                    {
                        tasksRoot = pst.RootFolder.AddSubFolder("Tasks", "IPF.Task");
                    }
                    else if (tasksRoot.ContainerClass != "IPF.Task")
                    {
                        try { tasksRoot.ChangeContainerClass("IPF.Task"); } catch { }
                    }

                    // Keeps only entries for this user that have a path and are marked selected.
                    // With none, the PST keeps just an empty Tasks folder, and a null
                    // selectivelist throws into the outer catch.
                    var roots = selectivelist
                        .Where(x => x.Id == user && !string.IsNullOrEmpty(x.Paths) && x.isSelected)
                        .ToList();
                    if (roots != null)
                    {
                        foreach (var root in roots)
                        {
                            if (m_stop || CheckUserStopStatus(user, logger))
                                return;

                            // Every entry in roots shares the user id as its Id, so entries are
                            // told apart by folderId. The recursive walk marks it visited, and a
                            // "Tasks" entry is marked below.
                            if (string.IsNullOrEmpty(root.folderId) || m_visitedFolderIds.Contains(root.folderId))
                                continue;

                            // The entry's folderId and Name become the source folder to process.
                            GraphTaskFolder gfolder = new GraphTaskFolder
                            {
                                id = root.folderId,
                                displayName = root.Name
                            };

                            // An entry named "Tasks" is not nested inside the PST Tasks folder.
                            // Its own items go straight into tasksRoot, and each of its children
                            // becomes a subfolder of tasksRoot.
                            if (root.Name != null && root.Name.Equals("Tasks", StringComparison.OrdinalIgnoreCase))
                            {
                                // Recorded by hand because ProcessTaskFolderItemsDirect does not
                                // touch the visited set. A later entry with the same folderId is
                                // then skipped by the check above.
                                m_visitedFolderIds.Add(root.folderId);
                                await ProcessTaskFolderItemsDirect(gfolder, tasksRoot, user, logger);

                                // Lists this folder's children by its id, and each child is walked
                                // recursively below.
                                var childFoldersRaw = new TaskOperations(logger, m_objTokenHandler, m_CExeHandler)
                                    .GetTaskFolders(user, root.folderId, ref errorStr);
                                if (childFoldersRaw != null && childFoldersRaw.Count > 0)
                                {
                                    foreach (var child in childFoldersRaw)
                                    {
                                        if (m_stop || CheckUserStopStatus(user, logger))
                                            return;

                                        if (string.IsNullOrEmpty(child.Id) || m_visitedFolderIds.Contains(child.Id))
                                            continue;

                                        GraphTaskFolder childFolder = new GraphTaskFolder
                                        {
                                            id = child.Id,
                                            displayName = child.DisplayName
                                        };

                                        // A child that another entry has already walked is skipped
                                        // both here and by the visited check inside the recursive
                                        // call.
                                        await ProcessTaskFolderRecursive(childFolder, tasksRoot, user, logger);
                                    }
                                }
                            }
                            else
                            {
                                // Any other entry becomes a subfolder of Tasks named after the
                                // entry, with its whole subtree below it. The recursive call marks
                                // its id as visited.
                                await ProcessTaskFolderRecursive(gfolder, tasksRoot, user, logger);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog("[selectiveMailBoxPst Task Error]: " + ex.Message, 602, "selectiveMailBoxPst");
            }
        }


        /// <summary>
        /// Returns true once the run should stop. It first checks the local flag, then asks the
        /// execution handler for the job status.
        /// </summary>
        private bool CheckUserStopStatus(string user, LogGenerator logger)
        {
            // The flag is sticky, so after the first detected stop no further status lookups,
            // logging or status writes happen.
            if (m_stop)
            {
                return true;
            }

            try
            {
                // A null handler or a failed lookup throws into the catch below, which logs the
                // error and returns the flag unchanged.
                var status =
                    m_objExecutionHandler.GetCurrentJobStatus();

                if (status == StatusEnum.Stop ||
                    status == StatusEnum.UserStopped)
                {
                    // Setting the flag first means any later check returns true right away, even
                    // while the steps below are still running.
                    m_stop = true;

                    logger.WriteLog(
                        "Stopped by user",
                        825,
                        "CheckUserStopStatus");

                    // Records the stop for this job and user, then marks the progress object as
                    // "User Stopped" and writes it out.
                    objMappingService.UpdateStatus(
                        m_jobid,
                        user,
                        TypeEnum.Backend,
                        StatusEnum.UserStopped,
                        "stopped by user");

                    m_fileProgressStatus.Status = "User Stopped";

                    fileProgressStatusService.Write(
                        m_fileProgressStatus,
                        false);

                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog(
                    "[Stop Check Error]: " + ex.Message,
                    834,
                    "CheckUserStopStatus");
            }

            // Reached when no stop was found or the lookup failed. It is false unless another
            // thread set the flag in the meantime.
            return m_stop;
        }


    }
}
