/*
 * Holds the schedule, run-mode and output-format choices for a backup job and turns them into a
 * saved job plus a Windows Task Scheduler task. Each option group acts like a radio group: its
 * command clears every other entry and raises change events for the properties derived from the
 * selection. SaveBackupJob builds ScheduleData, asks SchedulerService for a trigger, and writes
 * the chosen mailbox format onto the shared CJobConfig.jobDetails. CreateJob then saves the job,
 * its credentials and the selected mailbox, OneDrive and SharePoint items. Last, it either
 * registers and runs the backend executable at once or registers it under the trigger, passing the
 * job Id as the argument in both cases.
 */
using CommonAPI;
using LocalOprations;
using Microsoft.Win32.TaskScheduler;
using Solrevo.Office365Backup.Models;
using Solrevo.Office365Backup.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MOCommunicator;
namespace Solrevo.Office365Backup.ViewModels
{
    public sealed class BackupOptionsStepViewModel: ViewModelBase
    {
        /// <summary>
        /// Null-checked before each write to it.
        /// </summary>
        private readonly CreateBackupJobDraft draft;
        private bool isAllDay = false;
        private bool hasNoEndDate = false;
        private DateTime? endDate;
        private Job obj;
        private DateTime startDate = DateTime.Today;
        private TimeSpan startTime = new TimeSpan(1, 0, 0);
        private TimeSpan endTime = new TimeSpan(17, 0, 0);
        /// <summary>
        /// Taken from the shared static job at construction; SaveBackupJob reads it again so later
        /// changes to CJobConfig.jobDetails are picked up.
        /// </summary>
        private Job m_objMainJob = CJobConfig.jobDetails;
        /// <summary>
        /// The titles are compared as strings by the Is…Schedule properties and GetScheduleType, so
        /// renaming one changes which ScheduleType is built. One-Time starts selected.
        /// </summary>
        public ObservableCollection<ScheduleOption> SchedulePatterns { get; } =
           new ObservableCollection<ScheduleOption>
           {
           new ScheduleOption("One-Time", true),
           new ScheduleOption("Daily", false),
           new ScheduleOption("Weekly", false),
           new ScheduleOption("Monthly", false)
           };

        /// <summary>
        /// "Immediate" and "Schedule" are matched by string in IsImmediateMode and IsScheduleMode,
        /// which CreateJob uses to choose between running the task now and registering it with the
        /// trigger.
        /// </summary>
        public ObservableCollection<ScheduleOption> RunModes { get; } =
           new ObservableCollection<ScheduleOption>
           {
           new ScheduleOption("Immediate", true),
           new ScheduleOption("Schedule", false)
           };

        /// <summary>
        /// Each title must match a DayOfWeek name exactly for BuildScheduleData to use it; a title
        /// that does not parse is skipped.
        /// </summary>
        public ObservableCollection<ScheduleDayOption> WeekDays { get; } =
         new ObservableCollection<ScheduleDayOption>
         {
           new ScheduleDayOption("Sunday", false),
           new ScheduleDayOption("Monday", false),
           new ScheduleDayOption("Tuesday", false),
           new ScheduleDayOption("Wednesday", false),
           new ScheduleDayOption("Thursday", false),
           new ScheduleDayOption("Friday", false),
           new ScheduleDayOption("Saturday", false)
         };
        /// <summary>
        /// These hold text from the view and are parsed only in BuildScheduleData, where text that
        /// is not a number becomes 1.
        /// </summary>
        private string repeatEveryDays = "1";
        private string monthlyDay = "1";
        /// <summary>
        /// This field, not startDate above, backs StartDate.
        /// </summary>
        private DateTime _startDate = DateTime.Today;

       
        /// <summary>
        /// SelectFormat keeps one entry selected; SaveBackupJob turns the selected title into the
        /// job's BackupFormat.
        /// </summary>
        public ObservableCollection<OutputFormatOption> MailboxFormats { get; } =
           new ObservableCollection<OutputFormatOption>
           {
           new OutputFormatOption("PST", true),
           new OutputFormatOption("EML", false),
           new OutputFormatOption("MSG", false),
           new OutputFormatOption("PDF", false)
           };

        /// <summary>
        /// Kept to a single selection through SelectFileFormatCommand.
        /// </summary>
        public ObservableCollection<OutputFormatOption> FileFormats { get; } =
           new ObservableCollection<OutputFormatOption>
           {
           new OutputFormatOption("Original Files", true),
           new OutputFormatOption("ZIP", false)
           };
        /// <summary>
        /// Turns ScheduleData into a Task Scheduler trigger in SaveBackupJob.
        /// </summary>
        private readonly SchedulerService _schedulerService = new SchedulerService();
        /// <summary>
        /// Each command receives the clicked option. Both format commands share SelectFormat, and
        /// each one passes its own list.
        /// </summary>
        public BackupOptionsStepViewModel()
        {
            SelectSchedulePatternCommand = new RelayCommand<ScheduleOption>(SelectSchedulePattern);

            SelectRunModeCommand = new RelayCommand<ScheduleOption>(SelectRunMode);

            SelectMailboxFormatCommand = new RelayCommand<OutputFormatOption>(x =>
               SelectFormat(MailboxFormats, x));

            SelectFileFormatCommand = new RelayCommand<OutputFormatOption>(x =>
               SelectFormat(FileFormats, x));

        }

        /// <summary>
        /// If nothing is selected this falls back to "One-Time", so GetScheduleType then yields
        /// OneTime.
        /// </summary>
        public string SelectedSchedulePattern =>
        SchedulePatterns.FirstOrDefault(x => x.IsSelected)?.Title ?? "One-Time";

        public string SelectedRunMode =>
        RunModes.FirstOrDefault(x => x.IsSelected)?.Title ?? "Immediate";

        /// <summary>
        /// These computed flags have no setters, so SelectRunMode raises their change events
        /// itself.
        /// </summary>
        public bool IsImmediateMode => SelectedRunMode == "Immediate";
        public bool IsScheduleMode => SelectedRunMode == "Schedule";
        public bool IsSchedulerVisible => IsScheduleMode;

        /// <summary>
        /// Change events for this and the next three flags come from RefreshScheduleProperties.
        /// </summary>
        public bool IsOneTimeSchedule => SelectedSchedulePattern == "One-Time";

        public bool IsDailySchedule => SelectedSchedulePattern == "Daily";

        public bool IsWeeklySchedule => SelectedSchedulePattern == "Weekly";

        public bool IsMonthlySchedule => SelectedSchedulePattern == "Monthly";
        public DateTime StartDate
        {
            get => _startDate;
            set
            {
                // Only the date part is compared, so today at any time passes. A past date shows a
                // warning, and the stored value and change event are skipped.
                if (value.Date < DateTime.Today)
                {
                    MessageBox.Show(
                           "Start Date cannot be in the past! Please select today or a future date.",
                           "Validation Error",
                           MessageBoxButton.OK,
                           MessageBoxImage.Warning);
                    return;
                }
                _startDate = value;
                OnPropertyChanged(nameof(StartDate));
            }
        }

        public DateTime? EndDate
        {
            get
            {
                if (hasNoEndDate)
                {
                    hasNoEndDate = false;
                }
                else
                {
                    hasNoEndDate = true;

                }

                return endDate;
            }
            set
            {
                
                // Null stands for no end. BuildScheduleData passes this value as ExpireDateTime.
                endDate = value;
                if (draft != null)
                {
                    draft.EndDate = endDate.ToString();
                }
                OnPropertyChanged(nameof(EndDate));
            }
        }

        public TimeSpan StartTime
        {
            get => startTime;
            set
            {
                startTime = value;
                OnPropertyChanged(nameof(StartTime));
            }
        }

        public string SelectedStartTimeText
        {
            get
            {
                // 12-hour invariant format, e.g. a StartTime of 1 hour reads as "01:00 AM" and
                // 14:30 reads as "02:30 PM".
                return DateTime.Today.Add(startTime).ToString("hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                // Only text in exactly this shape is accepted, e.g. "02:30 PM" gives 14:30.
                // Anything else leaves startTime unchanged.
                if (DateTime.TryParseExact(
                      value,
                      "hh:mm tt",
                      System.Globalization.CultureInfo.InvariantCulture,
                      System.Globalization.DateTimeStyles.None,
                      out var parsed))
                {
                    startTime = parsed.TimeOfDay;
                    OnPropertyChanged(nameof(StartTime));
                }

                // Raised even when parsing fails, so bound views read the current formatted time
                // again.
                OnPropertyChanged(nameof(SelectedStartTimeText));
            }
        }

        public TimeSpan EndTime
        {
            get => endTime;
            set
            {
                endTime = value;
                OnPropertyChanged(nameof(EndTime));
            }
        }

        public bool IsAllDay
        {
            get => isAllDay;
            set
            {
                isAllDay = value;
                if (draft != null)
                {
                    draft.ActiveDays = "all";
                }
                OnPropertyChanged(nameof(IsAllDay));
                
            }
        }

        /// <summary>
        /// Setting this rewrites EndDate through its setter, so draft is updated too.
        /// </summary>
        public bool HasNoEndDate
        {
            get => hasNoEndDate;
            set
            {
                hasNoEndDate = value;

                
                if (hasNoEndDate)
                {
                    EndDate = null;
                   
                }
                else
                {
                    
                    // One month from today; AddMonths moves to the month's last day when the day
                    // number does not exist there.
                    EndDate = DateTime.Today.AddMonths(1);
                }

                OnPropertyChanged(nameof(EndDate));
            }
        }

        /// <summary>
        /// Kept as text; only the Daily and other ScheduleData builds read it, through
        /// int.TryParse.
        /// </summary>
        public string RepeatEveryDays
        {
            get => repeatEveryDays;
            set
            {
                repeatEveryDays = value;
          
                OnPropertyChanged(nameof(RepeatEveryDays));
            }
        }

        /// <summary>
        /// Read only when the Monthly pattern is chosen; text that is not a number becomes day 1.
        /// </summary>
        public string MonthlyDay
        {
            get => monthlyDay;
            set
            {
                monthlyDay = value;
                OnPropertyChanged(nameof(MonthlyDay));
            }
        }

        public ICommand SelectSchedulePatternCommand { get; }
        public ICommand SelectRunModeCommand { get; }

        public ICommand SelectMailboxFormatCommand { get; }

        public ICommand SelectFileFormatCommand { get; }


        /// <summary>
        /// A null argument is ignored. Otherwise the clicked pattern becomes the only selected one,
        /// and the derived flags are refreshed for the view.
        /// </summary>
        private void SelectSchedulePattern(ScheduleOption selectedPattern)
        {
            if (selectedPattern == null)
            {
                return;
            }

            foreach (var pattern in SchedulePatterns)
            {
                pattern.IsSelected = pattern == selectedPattern;
            }

            RefreshScheduleProperties();
        }

        /// <summary>
        /// Same single-selection rule as SelectSchedulePattern, for the Immediate/Schedule pair.
        /// </summary>
        private void SelectRunMode(ScheduleOption selectedMode)
        {
            if (selectedMode == null)
            {
                return;
            }

            foreach (var mode in RunModes)
            {
                mode.IsSelected = mode == selectedMode;
            }

            OnPropertyChanged(nameof(SelectedRunMode));
            OnPropertyChanged(nameof(IsImmediateMode));
            OnPropertyChanged(nameof(IsScheduleMode));
            OnPropertyChanged(nameof(IsSchedulerVisible));
        }
        /// <summary>
        /// Static and list-agnostic, so both format groups share it. The entries raise their own
        /// IsSelected events, so nothing is raised here.
        /// </summary>
        private static void SelectFormat(
       IEnumerable<OutputFormatOption> formats,
       OutputFormatOption selectedFormat)
        {
            if (selectedFormat == null)
            {
                return;
            }

            foreach (var format in formats)
            {
                format.IsSelected = format == selectedFormat;
            }
        }

        /// <summary>
        /// Lets the view re-read every property computed from the selected schedule pattern.
        /// </summary>
        private void RefreshScheduleProperties()
        {
            OnPropertyChanged(nameof(SelectedSchedulePattern));
            OnPropertyChanged(nameof(IsOneTimeSchedule));
            OnPropertyChanged(nameof(IsDailySchedule));
            OnPropertyChanged(nameof(IsWeeklySchedule));
            OnPropertyChanged(nameof(IsMonthlySchedule));
        }

        /// <summary>
        /// Combines the date part of StartDate with StartTime, e.g. today plus 01:00 gives 01:00
        /// today. RepeatEveryDays "3" gives DaysInterval 3, and "abc" gives 1. WeeklyInterval is
        /// fixed at 1.
        /// </summary>
        private ScheduleData BuildScheduleData()
        {
            var scheduleData = new ScheduleData
            {
                StartDateTime = StartDate.Date + StartTime,
                ExpireDateTime = EndDate,

                DaysInterval =
                   int.TryParse(RepeatEveryDays, out int days)
                   ? days : 1,

                WeeklyInterval = 1,

                ScheduleType = GetScheduleType()
            };

            // Days are added in WeekDays order, Sunday to Saturday. For example, ticking Friday
            // then Monday yields [Monday, Friday].
            if (scheduleData.ScheduleType == ScheduleType.Weekly)
            {
                foreach (var day in WeekDays.Where(w => w.IsSelected))
                {
                    if (Enum.TryParse<DayOfWeek>(day.Title, out var weekday))
                    {
                        scheduleData.SelectedWeekDays.Add(weekday);
                    }
                }
            }

            // For other patterns MonthlyDay stays at its default of 0.
            if (scheduleData.ScheduleType == ScheduleType.Monthly)
            {
                scheduleData.MonthlyDay =
                   int.TryParse(MonthlyDay, out int day)
                   ? day : 1;
            }

            return scheduleData;
        }

        /// <summary>
        /// Maps the selected title to ScheduleType; any unmatched title gives OneTime.
        /// </summary>
        private ScheduleType GetScheduleType()
        {
            switch (SelectedSchedulePattern)
            {
                case "Daily":
                    return ScheduleType.Daily;
                case "Weekly":
                    return ScheduleType.Weekly;
                case "Monthly":
                    return ScheduleType.Monthly;
                default:
                    return ScheduleType.OneTime;
            }
        }

        /// <summary>
        /// Only delegates to SaveBackupJob.
        /// </summary>
        public void trigger()
        {
            SaveBackupJob();
            
        }

        public void SaveBackupJob()
        {
            // The trigger is built before anything is saved, and this method has no catch. An
            // exception from CreateTrigger therefore reaches the caller, and no job files are
            // written.
            var jobTrigger = _schedulerService.CreateTrigger(BuildScheduleData());



            // Stays null, so CreateJobTaskInTaskScheduler sets no execution time limit.
            TimeSpan? maxTime = null;


            // Re-read here so the job written is the current shared instance.
            m_objMainJob = CJobConfig.jobDetails;
            // ".pst", ".eml", ".msg" or ".pdf", as Job.BackupFormat is read by the backend.
            m_objMainJob.BackupFormat = MailboxFormats.Where(f => f.IsSelected).Select(f => "." + f.Title.ToLowerInvariant()).FirstOrDefault();

            // CreateJob reports its own failures in a message box, so SaveBackupJob returns
            // normally after them.
            CreateJob(jobTrigger, maxTime);

        }
        /// <summary>
        /// Saves the job, its credentials and the selected items, then registers the task. A
        /// failure is shown in a message box; files written before it stay.
        /// </summary>
        private void CreateJob(Microsoft.Win32.TaskScheduler.Trigger jobTrigger, TimeSpan? maxTime)
        {

            try
            {

                // Saved first. The job Id that keys the credential and mapping files and names the
                // task belongs to this stored job.
                new XmlJobStorageService().SaveJob(m_objMainJob);



                // The credentials are stored under the job Id, with the source credential read
                // from the shared config.
                new XmlJobCredentialStorageService().SaveCredentials(m_objMainJob.Id, CJobConfig.jobDetails.SourceCredential, null);


                // wholeItems gets whole items for the general mapping; selectiveMailItems gets selective mailbox items;
                // selectiveDriveItems gets selective OneDrive and SharePoint items.
                List<Items> wholeItems = new List<Items>();
                List<Items> selectiveMailItems = new List<Items>();
                List<Items> selectiveDriveItems = new List<Items>();
                List<Items> siteFile = new List<Items>();


                // The OneDrive, mailbox and SharePoint blocks each have their own try. An
                // exception in one is caught there, and the next block and the mapping writes
                // still run.
                try
                {


                    // With OneDriveBackupBool false, every selected OneDrive user is backed up
                    // whole. With it true, users without Paths go whole with IsFile set, and users
                    // with Paths go to selectiveDriveItems.
                    if (CJobConfig.jobDetails.OneDriveBackupBool == false)
                    {
                        // OrderBy on a bool puts IsFile false before true and keeps the existing
                        // order within each group.
                        List<Items> oneDriveUsers = m_objMainJob.OneDriveUsersList
                     .Where(p => p.isSelected)
                     .OrderBy(p => p.IsFile)
                     .ToList();

                        // Nothing from OneDrive is added unless the job marks the drive source as
                        // selected.
                        if (m_objMainJob.isDriveSelected)
                        {
                            for (int i = 0; i < oneDriveUsers.Count; i++)
                            {
                                try
                                {
                                    oneDriveUsers[i].Type = TypeEnum.OneDrive_Online.ToString();
                                    wholeItems.Add(oneDriveUsers[i]);

                                }
                                catch (Exception ex1)
                                {

                                }
                            }
                        }
                    }
                    else
                    {
                        List<Items> oneDriveUsers = m_objMainJob.OneDriveUsersList
                    .Where(p => p.isSelected)
                    .OrderBy(p => p.IsFile)
                    .ToList();

                        if (m_objMainJob.isDriveSelected)
                        {
                            for (int i = 0; i < oneDriveUsers.Count; i++)
                            {

                                // An item with no Paths is treated as a whole backup and marked
                                // IsFile.
                                if (oneDriveUsers[i].Paths == null || oneDriveUsers[i].Paths == null)
                                {
                                    oneDriveUsers[i].Type = TypeEnum.OneDrive_Online.ToString();
                                    oneDriveUsers[i].IsFile = true;
                                    wholeItems.Add(oneDriveUsers[i]);
                                }
                                else
                                {
                                    try
                                    {
                                        oneDriveUsers[i].Type = TypeEnum.OneDrive_Online.ToString();
                                        selectiveDriveItems.Add(oneDriveUsers[i]);
                                    }
                                    catch (Exception ex1)
                                    {

                                    }
                                }




                            }
                        }
                    }
                }
                catch (Exception ex)
                {

                }
                try
                {





                    // Same split as OneDrive, keyed on MailselectiveBackup: selected users without
                    // Paths go whole, and the rest go to selectiveMailItems. Mailbox users are not
                    // reordered.
                    if (CJobConfig.jobDetails.MailselectiveBackup == false)
                    {
                        List<Items> users = m_objMainJob.MailBoxUsersList
                      .Where(p => p.isSelected)
                      .ToList();

                        if (m_objMainJob.isMailBoxSelected)
                        {
                            for (int i = 0; i < users.Count; i++)
                            {
                                try
                                {
                                    users[i].Type = TypeEnum.MailBox_Online.ToString();
                                    wholeItems.Add(users[i]);

                                }
                                catch (Exception ex1)
                                {

                                }
                            }
                        }
                    }
                    else
                    {


                        List<Items> users = m_objMainJob.MailBoxUsersList
                      .Where(p => p.isSelected)
                      .ToList();


                        if (m_objMainJob.isMailBoxSelected)
                        {
                            for (int i = 0; i < users.Count; i++)
                            {
                                if (users[i].Paths == null || users[i].Paths == null)
                                {
                                    users[i].Type = TypeEnum.MailBox_Online.ToString();
                                    users[i].IsFile = true;
                                    wholeItems.Add(users[i]);

                                }
                                else
                                {
                                    try
                                    {
                                        users[i].Type = TypeEnum.MailBox_Online.ToString();
                                        selectiveMailItems.Add(users[i]);
                                    }
                                    catch (Exception ex1)
                                    {

                                    }
                                }




                            }
                        }

                    }
                }
                catch (Exception ex)
                {

                }


                try
                {

                    // Same split keyed on SharePointBool. In selective mode a null Paths or "//"
                    // counts as the whole site.
                    if (CJobConfig.jobDetails.SharePointBool == false)
                    {
                        List<Items> sites = m_objMainJob.SitesList
                     .Where(p => p.isSelected)
                     .OrderBy(p => p.IsFile)
                     .ToList();

                        if (m_objMainJob.isSitesSelected)
                        {
                            for (int i = 0; i < sites.Count; i++)
                            {
                                try
                                {
                                    sites[i].Type = TypeEnum.SharePoint_Online.ToString();
                                    wholeItems.Add(sites[i]);

                                }
                                catch (Exception ex1)
                                {

                                }
                            }
                        }
                    }
                    else
                    {
                        List<Items> sites = m_objMainJob.SitesList
                     .Where(p => p.isSelected)
                     .OrderBy(p => p.IsFile)
                     .ToList();

                        if (m_objMainJob.isSitesSelected)
                        {
                            for (int i = 0; i < sites.Count; i++)
                            {
                                try
                                {
                                    if (sites[i].Paths == null || sites[i].Paths == "//")
                                    {
                                        sites[i].Type = TypeEnum.SharePoint_Online.ToString();
                                        sites[i].IsFile = true;
                                        wholeItems.Add(sites[i]);
                                    }
                                    else
                                    {
                                        try
                                        {
                                            sites[i].Type = TypeEnum.SharePoint_Online.ToString();
                                            // SharePoint selective items share the list with
                                            // selective OneDrive items, so they are written
                                            // together by XmlUserSelectiveforOneDrive.
                                            selectiveDriveItems.Add(sites[i]);
                                        }
                                        catch (Exception ex1)
                                        {

                                        }
                                    }

                                }
                                catch (Exception ex2)
                                {

                                }


                            }
                        }
                    }
                }
                catch (Exception ex)
                {

                }



                // The general mapping for wholeItems is written in both branches here and again below, so
                // the last write is the one kept; selectiveMailItems is written only in selective mail mode.
                if (CJobConfig.jobDetails.MailselectiveBackup == false)
                {
                    XmlUserMappingService  objXmlUserMappingService = new XmlUserMappingService();
                    objXmlUserMappingService.Write(m_objMainJob.Id, wholeItems);


                }
                else
                {

                    XmlUserMappingService objXmlUserMappingService = new XmlUserMappingService();
                    objXmlUserMappingService.Write(m_objMainJob.Id, wholeItems);
                    XmlUserSelectiveMapping objXmlUserSelectiveMapping = new XmlUserSelectiveMapping();
                    objXmlUserSelectiveMapping.Write(m_objMainJob.Id, selectiveMailItems);

                }



                if (CJobConfig.jobDetails.OneDriveBackupBool == false)
                {
                    XmlUserMappingService objXmlUserMappingService = new XmlUserMappingService();
                    objXmlUserMappingService.Write(m_objMainJob.Id, wholeItems);


                }
                else
                {

                    XmlUserMappingService objXmlUserMappingService = new XmlUserMappingService();
                    objXmlUserMappingService.Write(m_objMainJob.Id, wholeItems);
                    XmlUserSelectiveforOneDrive objXmlUserSelectiveMapping = new XmlUserSelectiveforOneDrive();
                    // selectiveDriveItems, holding both OneDrive and SharePoint selective items,
                    // is written only in this branch, when OneDriveBackupBool is true.
                    objXmlUserSelectiveMapping.Write(m_objMainJob.Id, selectiveDriveItems);

                }

                JobsOverviewOperations objJobsOverviewOperations = new JobsOverviewOperations();
                objJobsOverviewOperations.SaveIntValue(1);



                // Immediate mode registers a task with no trigger and starts it once. Schedule
                // mode registers the task with the trigger built in SaveBackupJob.
                if (IsImmediateMode)
                {
                    try
                    {
                        using (TaskService ts = new TaskService())
                        {
                            TaskDefinition td = ts.NewTask();
                            td.RegistrationInfo.Description = "Solrevo Backup Job";

                            td.Principal.RunLevel = TaskRunLevel.Highest; // run with admin rights
                            td.Settings.DisallowStartIfOnBatteries = false;
                            td.Settings.StopIfGoingOnBatteries = false;
                            td.Settings.DisallowStartIfOnBatteries = false;
                            td.Settings.StopIfGoingOnBatteries = false;

                            string exePath = PathHelper.GetBackendExePath();
                            string arguments = m_objMainJob.Id; // pass job ID to EXE

                            td.Actions.Add(new ExecAction(exePath, arguments, null));

                            // Run the task immediately
                            string taskName = m_objMainJob.Id; // use job ID
                            // The task is named after the job Id with CreateOrUpdate, so saving
                            // the same job again replaces its task. InteractiveToken runs it in
                            // the logged-on user's session, and Run starts it right after
                            // registration.
                            ts.RootFolder.RegisterTaskDefinition(
                                taskName,
                                td,
                                TaskCreation.CreateOrUpdate,
                                null,
                                null,
                                TaskLogonType.InteractiveToken,
                                null).Run();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Caught here, apart from the outer handler. Job, credential and mapping
                        // files written above stay on disk.
                        MessageBox.Show(ex.Message, "Solrevo Office 365 Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                else
                {
                

                    // Errors from the scheduled path are shown inside that method, not by the
                    // outer catch.
                    CreateJobTaskInTaskScheduler(jobTrigger, maxTime);
                }


            }
            catch (Exception ex)
            {
                // Reached for failures outside the per-source blocks, such as saving the job, its
                // credentials or its mappings. Files written before the failure stay.
                MessageBox.Show(ex.Message, "Solrevo Office 365 Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

        }

        /// <summary>
        /// Registers the backend executable under the job Id with high priority and the highest run
        /// level, and does not start it; it runs only when its trigger fires.
        /// </summary>
        private void CreateJobTaskInTaskScheduler(Microsoft.Win32.TaskScheduler.Trigger jobTrigger, TimeSpan? maxTime)
        {
            try
            {
                using (var ts = new TaskService())
                {
                    var taskDefinition = ts.NewTask();
                    taskDefinition.RegistrationInfo.Description = "Solrevo Backup Job";

                    string exePath = PathHelper.GetBackendExePath();
                    taskDefinition.Actions.Add(new ExecAction(exePath, m_objMainJob.Id, null));

                    taskDefinition.Settings.Priority = ProcessPriorityClass.High;
                    taskDefinition.Principal.RunLevel = TaskRunLevel.Highest;
                    taskDefinition.Settings.DisallowStartIfOnBatteries = false;
                    taskDefinition.Settings.StopIfGoingOnBatteries = false;

                    taskDefinition.Settings.StopIfGoingOnBatteries = false;
                    taskDefinition.Settings.DisallowStartIfOnBatteries = false;




                    // SaveBackupJob passes null, so this limit is left at the Task Scheduler
                    // default.
                    if (maxTime.HasValue)
                    {
                        taskDefinition.Settings.ExecutionTimeLimit = maxTime.Value;
                    }



                    // With a null trigger the task is still registered, but without a trigger.
                    if (jobTrigger != null)
                    {
                        taskDefinition.Triggers.Add(jobTrigger);
                    }
                    ts.RootFolder.RegisterTaskDefinition(m_objMainJob.Id, taskDefinition);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Solrevo Office 365 Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

        }



    }
}
