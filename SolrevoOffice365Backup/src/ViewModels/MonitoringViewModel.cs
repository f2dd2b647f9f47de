/*
 * Backs the job list page. Initialize rebuilds BackupItems from the stored jobs. For each job it
 * reads the registration date, state and last run time of the Windows Task Scheduler task named by
 * the job id, and it counts running tasks into the static countRunning. A ten-second
 * DispatcherTimer repeats Initialize. Row commands take a job id and fall back to the last id
 * stored by SelectRow. start and stop confirm with the user and then run or stop the task.
 * RemoveJobfromlist deletes the stored job and its task, and OpenBackupHistory asks the shell to
 * show the detail page.
 */
using CommonAPI;
using LocalOprations;
using Microsoft.Win32.TaskScheduler;
using Action = System.Action;
using Solrevo.Office365Backup.Views;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace Solrevo.Office365Backup.ViewModels
{
    public class MonitoringViewModel : ViewModelBase
    {
        private readonly ShellViewModel _shell;

        public ICommand BackupHistoryCommand { get; set; }

        public ObservableCollection<BackupItem> BackupItems { get; set; }
        /// <summary>
        /// Static, so every instance shares it. Each Initialize resets it to zero and recounts it.
        /// </summary>
        public static int countRunning { get; set; }
        public ICommand StartCommand { get; set; }
        public ICommand StopCommand { get; set; }
        public ICommand RemoveJob { get; set; }
        public ICommand SelectRowCommand { get; set; }
        public ICommand backJobPage { get; set; }


        public string SelectedJobId;

        
        private XmlUserMappingService objMappingService = new XmlUserMappingService();

        private readonly Action _navigateToMonitoring;


        public MonitoringViewModel(ShellViewModel shell)
        {

            _shell = shell;
            BackupItems = new ObservableCollection<BackupItem>();
            SelectRowCommand = new RelayCommand<string>(SelectRow);
            StartCommand = new RelayCommand<string>(start);
            StopCommand = new RelayCommand<string>(stop);
            RemoveJob = new RelayCommand<string>(RemoveJobfromlist);
            backJobPage = new RelayCommand(backJob);
            BackupHistoryCommand = new RelayCommand<string>(OpenBackupHistory);
            Initialize();
            SetupTimer();
        }

        public void backJob() => _navigateToMonitoring?.Invoke();

        public void RemoveJobfromlist(string Jobid)
        {


            // The stored job is removed first. Then the scheduled task named after the job id is
            // deleted.
            new XmlJobStorageService().Remove(Jobid);

            using (TaskService ts = new TaskService())
            {
                var task = ts.FindTask(Jobid, true);
                if (task != null)
                {
                    // Deletes by name from the task's own folder. false suppresses the exception
                    // when the task no longer exists.
                    task.Folder.DeleteTask(task.Name, false);

                }
            }
            // Refreshes the list right away instead of waiting for the next timer tick.
            Initialize();
        }

        /// <summary>
        /// Null or empty ids are ignored, so the previous selection is kept.
        /// </summary>
        public void SelectRow(string jobId)
        {
            if (!string.IsNullOrEmpty(jobId))
            {
                SelectedJobId = jobId; // store selected Job ID
            }
        }

        /// <summary>
        /// Resolves the id from the argument or the selection, then looks up the job name and the
        /// scheduler state. It refuses when the task reports Running; otherwise it runs the task
        /// after a Yes. If no stored job matches, the prompt shows an empty name, and the task is
        /// still run if it exists.
        /// </summary>
        public void start(string jobId)
        {
            List<Job> Jobs = new XmlJobStorageService().GetJobs();
            string finalJobId = !string.IsNullOrEmpty(jobId) ? jobId : SelectedJobId;
            if (string.IsNullOrEmpty(finalJobId))
            {
                System.Windows.MessageBox.Show("Please Select Job First");
                return;
            }
            var matchingJobs = Jobs.Where(x => x.Id == finalJobId);

            string JobName = string.Empty;
            string schedulerStatus = null;

            foreach (var job in matchingJobs)
            {
                JobName = job.Name;
                // TaskScheduler se status padho
                using (var ts = new Microsoft.Win32.TaskScheduler.TaskService())
                {
                    var task = ts.FindTask(job.Id, true);
                    if (task != null)
                    {
                        schedulerStatus = task.State.ToString();
                    }
                }
            }
            // Compares the state's enum name as text. Any other state, or no task at all (null),
            // falls through to the prompt.
            if (schedulerStatus == "Running")
            {
                System.Windows.MessageBox.Show("You Cannot Run this " + JobName + " ",
                     "Solrevo Office 365 Backup ",
                     MessageBoxButton.OK,
                     MessageBoxImage.Warning);
                return;
            }

            var result = System.Windows.MessageBox.Show("Do you want to Run this " + JobName + "?", "Solrevo Office 365 Backup ", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {

                using (TaskService ts = new TaskService())
                {
                    var task = ts.FindTask(finalJobId, true);
                    if (task != null)
                    {
                        task.Run();

                    }
                }
            }
        }

        /// <summary>
        /// Mirrors start. It refuses only when the state is Ready. After a Yes, it stops the task
        /// only if it is still Running at that moment, so a task that ended in the meantime is left
        /// alone.
        /// </summary>
        public void stop(string jobId)
        {
            string finalJobId = !string.IsNullOrEmpty(jobId) ? jobId : SelectedJobId;
            List<Job> Jobs = new XmlJobStorageService().GetJobs();
            if (string.IsNullOrEmpty(finalJobId))
            {
                System.Windows.MessageBox.Show("Please Select Job First");
                return;
            }
            var matchingJobs = Jobs.Where(x => x.Id == finalJobId);

            string JobName = string.Empty;
            string schedulerStatus = null;

            foreach (var job in matchingJobs)
            {
                JobName = job.Name;
                // TaskScheduler se status padho
                using (var ts = new Microsoft.Win32.TaskScheduler.TaskService())
                {
                    var task = ts.FindTask(job.Id, true);
                    if (task != null)
                    {
                        schedulerStatus = task.State.ToString();
                    }
                }
            }
            // Only Ready is rejected here. Other non-running states reach the prompt, where the
            // Running check below then does nothing.
            if (schedulerStatus == "Ready")
            {
                System.Windows.MessageBox.Show("Your Cannot Stop this " + JobName + " ",
                     "Solrevo Office 365 Backup ",
                     MessageBoxButton.OK,
                     MessageBoxImage.Warning);
                return;
            }
            var result = System.Windows.MessageBox.Show("Do you want to Stop this " + JobName + " ?", "Solrevo Office 365 Backup ", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {

                using (TaskService ts = new TaskService())
                {
                    var task = ts.FindTask(finalJobId, true);
                    if (task != null && task.State == TaskState.Running)
                    {
                        task.Stop();

                    }
                }
            }
        }
        
        /// <summary>
        /// Ignores empty ids. Otherwise it records the id as the selection and passes it, with an
        /// empty error text, to the shell.
        /// </summary>
        private void OpenBackupHistory(string jobId)
        {
            if (string.IsNullOrEmpty(jobId))
                return;

            string error = "";
            SelectedJobId = jobId;
            _shell.ShowMonitoringDetail(SelectedJobId, error);
        }
        private System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Polls every ten seconds on the UI thread. Nothing here stops this timer, and there is no
        /// guard against a second call.
        /// </summary>
        void SetupTimer()
        {
            _timer = new System.Windows.Threading.DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(10);
            _timer.Tick += (s, e) =>
            {
                Initialize();
            };
            _timer.Start();
        }

        public TaskState State { get; set; }
        /// <summary>
        /// Each job is handled in its own try block, so a job that throws is left out of the list
        /// while the rest still appear. State is a shared property reset to Unknown for each job,
        /// so after the loop it holds the last job's state.
        /// </summary>
        public void Initialize()
        {
            countRunning = 0;
            List<Job> Jobs = new XmlJobStorageService().GetJobs();
            BackupItems.Clear();

            // A null job list returns after clearing, leaving an empty list and countRunning at 0.
            if (Jobs == null) { return; }

            foreach (var job in Jobs)
            {
                try
                {
                    var isSitesSelected = job.isSitesSelected;
                    DateTime? registrationDate = null;
                    DateTime? lastRunTime = null;
                    State = TaskState.Unknown;
                    using (TaskService ts = new TaskService())
                    {
                        var task = ts.FindTask(job.Id, true);
                        if (task != null)
                        {
                            registrationDate = task.Definition.RegistrationInfo.Date;
                            State = task.State;
                            lastRunTime = task.LastRunTime;
                        }
                    }
                    if (State == TaskState.Running)
                    {
                        countRunning++;
                    }
                    // DateTime.MaxValue and the two fixed dates below all count as no last run and
                    // are shown as N/A.
                    if (lastRunTime == DateTime.MaxValue ||
        lastRunTime == new DateTime(1999, 12, 31) ||
        lastRunTime == new DateTime(1999, 11, 30))
                    {
                        lastRunTime = null;
                    }
                    // BackupPath holds the task registration date and BackupType holds the last
                    // run time, both in the short general format, or N/A. A stored ScheduleStatus
                    // of Paused overrides the scheduler state in Status. OnlyGet is always Ready.
                    BackupItems.Add(new BackupItem
                    {
                        backid = job.Id,
                        BackupName = job.Name,
                        BackupPath = registrationDate?.ToString("g") ?? "N/A",
                        BackupType = lastRunTime?.ToString("g") ?? "N/A",
                        OnlyGet = "Ready",
                        Status = job.ScheduleStatus == "Paused" ? "Paused" : State.ToString()
                    });
                }
                catch (Exception)
                {

                }
            }
        }
    }

    /// <summary>
    /// Its auto properties raise no change notification, so refreshed values reach the grid only
    /// because Initialize clears the rows and adds them again.
    /// </summary>
    public class BackupItem : ViewModelBase
    {

        public string BackupName { get; set; }
        public string BackupType { get; set; }
        public string backid { get; set; }
        public string BackupPath { get; set; }
        public string OnlyGet { get; set; }
        public string Status { get; set; }
        public string Remark { get; set; }
        
    }
}
