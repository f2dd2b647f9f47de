/*
 * Backs the detail page for one scheduled backup job. The constructor loads the job's per-item
 * status from the user mapping store. It then starts a five-second DispatcherTimer that reloads
 * file progress and item status. Start, Pause and Stop write a new ExecutionStatus for the job to
 * the execution status store, set the IsJobstop, IsPaused and IsJobRunning flags, and then reload
 * item status. ReadJobdetail reads those flags to decide what each row shows. The file also holds
 * the row types and the ICommand wrappers that the views bind to.
 */
using CommonAPI;
using LocalOprations;
using Microsoft.Win32.TaskScheduler;
using Action = System.Action;
using Solrevo.Office365Backup.Views;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Task = Microsoft.Win32.TaskScheduler.Task;

namespace Solrevo.Office365Backup.ViewModels
{
    /// <summary>
    /// Only backJob stops the timer that the constructor starts.
    /// </summary>
    public class MonitotingDetail : ViewModelBase
    {
        private string jobId;

        public ICommand StartCommand { get; set; }
        public ICommand StopCommand { get; set; }
        public ICommand PauseCommand { get; set; }
        public ICommand backJobPage { get; set; }

        public string JobId
        {
            get => jobId;
            set
            {
                jobId = value;
                OnPropertyChanged(nameof(JobId));
            }
        }

        /// <summary>
        /// The paused flag of this job's monitor. The constructor derives IsJobRunning from it.
        /// </summary>
        private bool _isPaused;

        /// <summary>
        /// Holds the last Task Scheduler state seen by ReadJobdetail. If no task is found in a
        /// call, it keeps its previous value. It also decides whether unfinished rows are reset to
        /// JobStopped.
        /// </summary>
        public TaskState StatusC { get; set; }

        private bool _isJobRunning;

        public ObservableCollection<Jobdetail> Backjobdetail { get; set; } = new ObservableCollection<Jobdetail>();
        public ObservableCollection<Backups> backitem { get; set; } = new ObservableCollection<Backups>();

        public ObservableCollection<Jobdetail> backitemAv { get; set; } = new ObservableCollection<Jobdetail>();

        /// <summary>
        /// The job id is added only when missing, so repeated timer ticks never duplicate it.
        /// </summary>
        public ObservableCollection<string> JobidDisplay { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<string> StatusDisplay { get; set; } = new ObservableCollection<string>();

        private bool _isJobStop;

        public bool IsJobstop
        {
            get => _isJobStop;
            set
            {
                _isJobStop = value;
                OnPropertyChanged(nameof(IsJobstop));
            }
        }
        private readonly Action _navigateToMonitoring;

        public bool IsPaused
        {
            get => _isPaused;
            set
            {
                _isPaused = value;
                OnPropertyChanged(nameof(IsPaused));
                // PauseButtonText is computed from IsPaused, so its change must be raised here or
                // the bound button label would stay stale.
                OnPropertyChanged(nameof(PauseButtonText));
            }
        }

        // Button ka text change karne ke liye
        public string PauseButtonText => IsPaused ? "Resume" : "Pause";

        public bool IsJobRunning
        {
            get => _isJobRunning;
            set
            {
                _isJobRunning = value;
                OnPropertyChanged(nameof(IsJobRunning));
            }
        }

        public MonitotingDetail(string jobId, string error, Action navigateToMonitoring)
        {
            JobId = jobId;
            _navigateToMonitoring = navigateToMonitoring;
            IsJobstop = false;
            // IsPaused is still false at this point, so the job starts out marked running until
            // ReadJobdetail checks the scheduler state.
            IsJobRunning = !IsPaused;
            // Loads the rows before the timer exists, so the page has content before the first
            // tick five seconds later.
            ReadJobdetail(jobId);
            StartCommand = new RelayCommand(Start);
            StopCommand = new RelayCommand(Stop);
            backJobPage = new RelayCommand(backJob);
            PauseCommand = new RelayCommand(Pause);

            SetupTimer();
        }
        
       
        public void backJob()
        {
            // The timer is stopped first; otherwise ticks would keep reloading both stores after
            // navigation.
            _timer?.Stop();
            _navigateToMonitoring?.Invoke();
        }

        /// <summary>
        /// Acts only when a scheduled task named by the job id exists. It stores Resuming for the
        /// job, runs the task, then clears the stop and pause flags. Item rows are reloaded whether
        /// or not the task was found.
        /// </summary>
        public void Start()
        {


            using (TaskService ts = new())
            {
                Task task = ts.FindTask(jobId, true);
                if (task != null)
                {

                    ExecutionStatus executionStatus = new ExecutionStatus
                    {

                        JobId = JobId,
                        Status = StatusEnum.Resuming
                    };

                    new XmlExecutionStatusService().Update(JobId, executionStatus);
                    task.Run();

                    IsJobstop = false;
                    IsPaused = false;
                    IsJobRunning = true;

                }

            }

            ReadJobdetail(JobId);

        }

        /// <summary>
        /// Toggles on IsPaused. When paused, it asks to resume and stores Resuming; otherwise it
        /// asks to pause and stores Paused. Unlike Start, it never touches the scheduled task: only
        /// the stored status and the local flags change. Answering No changes nothing, but rows are
        /// reloaded either way.
        /// </summary>
        public void Pause()
        {
            

            if (IsPaused)
            {
                // Resume logic
                var result = MessageBox.Show(
                    "Do you want to Resume your job?",
                    "Confirm",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    ExecutionStatus executionStatus = new ExecutionStatus
                    {

                        JobId = JobId,
                        Status = StatusEnum.Resuming
                    };
                    new XmlExecutionStatusService().Update(JobId, executionStatus);
                    IsPaused = false;
                    IsJobRunning = true;
                    IsJobstop = false;
                }
            }
            else
            {
                // Pause logic
                var result = MessageBox.Show(
                    "Do you want to Pause your job?",
                    "Confirm",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    ExecutionStatus executionStatus = new ExecutionStatus
                    {

                        JobId = JobId,
                        Status = StatusEnum.Paused
                    };
                    new XmlExecutionStatusService().Update(JobId, executionStatus);

                    IsPaused = true;
                    IsJobRunning = false;
                }
            }
            ReadJobdetail(JobId);
        }

        


        /// <summary>
        /// After a Yes, stores Stopped, sets IsJobstop and clears the run and pause flags; the
        /// scheduled task itself is not stopped here. While IsJobstop is set, ReadJobdetail no
        /// longer lets the scheduler state change IsJobRunning, and ReadProgress shows no file
        /// rows.
        /// </summary>
        public void Stop()
        {
            var result = MessageBox.Show(
                    "Do you want to Stop Job?",
                    "Confirm",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {

                ExecutionStatus executionStatus = new ExecutionStatus
                {

                    JobId = JobId,
                    Status = StatusEnum.Stopped
                };

                new XmlExecutionStatusService().Update(JobId, executionStatus);

                IsJobstop = true;
                IsJobRunning = false;
                IsPaused = false;
            }

            ReadJobdetail(JobId);

        }

        DispatcherTimer _timer;
        void SetupTimer()
        {
            // This guard keeps a second call from attaching another Tick handler, which would
            // double the polling.
            if (_timer != null) return;

            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(5);
            _timer.Tick += (s, e) =>
            {


                // Reloads progress first, then item rows. DispatcherTimer ticks run on the UI
                // thread, so the bound collections can be cleared and refilled directly.
                ReadProgress(JobId);
                ReadJobdetail(jobId);


            };
            _timer.Start();
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the largest suffix is reached, then
        /// prints two decimals. For example, 1536 gives 1.50 KB and 5 gives 5.00 Bytes. 2048 ×
        /// 1024⁴ stops at TB as 2048.00 TB. Negative input never enters the loop and keeps the
        /// Bytes suffix.
        /// </summary>
        string FormatBytes(long bytes)
        {
            string[] suffix = { "Bytes", "KB", "MB", "GB", "TB" };
            int i = 0;
            double d = bytes;

            while (d >= 1024 && i < suffix.Length - 1)
            {
                d /= 1024;
                i++;
            }

            return $"{d:F2} {suffix[i]}";
        }
        /// <summary>
        /// Rebuilds backitem from the file progress store, reading it with the JobId property. The
        /// list is cleared before the null check, so a missing result empties the grid. While the
        /// job is paused or stopped, every file is skipped, which leaves the list empty. Any
        /// exception is caught silently, which can leave a partly filled list.
        /// </summary>
        public void ReadProgress(string jobId)
        {
            try
            {
                var files = new XmlFileProgressService().Read(JobId);
                backitem.Clear();


                if (files == null)
                    return;

                foreach (FileProgressStatus file in files)
                {
                    if (IsPaused || IsJobstop)
                        continue;

                    // A null size string converts to 0. Text that is not a whole number throws,
                    // and the catch ends the loop.
                    long uploaded = Convert.ToInt64(file.UploadedBytes);
                    long total = Convert.ToInt64(file.FileSize);
                    // Formateted sizes
                    string displayUploaded = FormatBytes(uploaded);
                    string displayTotal = FormatBytes(total);
                    // Rows without a FileName show the FileId and the raw stored size strings,
                    // while named rows show sizes formatted by FormatBytes. BackupName takes the
                    // source path and TotalItems takes the destination path.
                    backitem.Add(new Backups
                    {
                        BackupName = file.SourcePath,
                        TotalItems = file.DestinationPath,
                        FileName = string.IsNullOrEmpty(file.FileName) ? file.FileId : file.FileName,
                        Status = file.Status,
                        TotalSize = string.IsNullOrEmpty(file.FileName) ? file.FileSize : displayTotal,
                        Progress = string.IsNullOrEmpty(file.FileName) ? file.UploadedBytes : displayUploaded

                    });
                }
            }
            catch (Exception ex)
            {

            }

        }

        /// <summary>
        /// Rebuilds Backjobdetail with one row per mapped item of the job. It first reads the
        /// scheduled task state, which changes IsJobRunning only when the user has neither paused
        /// nor stopped. It then picks each row's display status and the status kept in backitemAv.
        /// Errors are caught silently.
        /// </summary>
        public void ReadJobdetail(string jobId)
        {
            try
            {
                List<CommonAPI.Items> Mapping = new XmlUserMappingService().Read(jobId);
                if (!JobidDisplay.Contains(jobId))
                {
                    JobidDisplay.Add(jobId);
                }
                Backjobdetail.Clear();
                // A missing or empty mapping returns right after clearing, leaving no rows and the
                // flags untouched.
                if (Mapping == null || Mapping.Count == 0)
                    return;

                bool currentJobStatus = false;
                using (TaskService ts = new TaskService())
                {
                    var task = ts.FindTask(jobId, true);

                    if (task != null)
                    {
                        StatusC = task.State;
                        //  Only schedular logic updates IsJobRunning when NOT user controlled
                        if (!IsJobstop && !IsPaused)
                        {
                            // Any other scheduler state leaves IsJobRunning as it was.
                            if (StatusC == TaskState.Queued || StatusC == TaskState.Ready)
                            {
                                IsJobRunning = false;
                                 currentJobStatus = false;
                            }

                            else if (StatusC == TaskState.Running)
                            {
                                IsJobRunning = true;
                                 currentJobStatus = true;
                            }
                        }

                    }
                }

                // True only when the scheduler reported Running in this call and at least one item
                // is marked Resuming. When the user has paused or stopped, currentJobStatus stays
                // false, so this is false too.
                bool hasResumed = currentJobStatus && Mapping.Any(v => v.Status == StatusEnum.Resuming);

                foreach (var items in Mapping)
                {
                    string backType = items.IsFile ? "Selective" : "Full";
                    // When the task is Queued or Ready, every item that is not Completed or
                    // Skipped is changed to JobStopped on the mapping object.
                    if (StatusC == TaskState.Queued || StatusC == TaskState.Ready)
                    {
                        if(items.Status!= StatusEnum.Completed && items.Status != StatusEnum.Skipped)
                        {
                        items.Status = StatusEnum.JobStopped;

                        }
                    }

                    StatusEnum xmlStatus;
                    if (!Enum.TryParse(items.Status.ToString(), out xmlStatus))
                        xmlStatus = StatusEnum.Stopped;

                    StatusEnum uiStatus = xmlStatus;   // display for UI
                    StatusEnum xmlStatusToSave = items.Status; // DO NOT OVERWRITE
                    
                    // User state override
                    if (IsPaused)
                    {
                        // While paused, every row shows Paused and the kept status becomes
                        // PausedByApp, whatever the stored status was.
                        uiStatus = StatusEnum.Paused;
                        xmlStatusToSave = StatusEnum.PausedByApp;
                    }

                    

                    // This check comes after the pause override, so a JobStopped item shows
                    // Stopped even while paused. A single such item clears the job's running flag.
                    if (items.Status == StatusEnum.JobStopped)
                    {
                        xmlStatusToSave = StatusEnum.JobStopped;
                        uiStatus = StatusEnum.Stopped;
                        IsJobRunning = false;
                        _isJobRunning = false;
                    }

                    


                    // resume correction
                    if (hasResumed && !IsPaused && !IsJobstop)
                    {
                        // Applied last. When the task is running with an item marked Resuming,
                        // every row's kept status becomes Resuming and IsJobRunning turns back on,
                        // even after a JobStopped row cleared it. The display status is not
                        // changed.
                        xmlStatusToSave = StatusEnum.Resuming;
                        IsJobRunning = true;
                    }


                    // Cleared inside the loop, so only the last item's entry survives: the job id
                    // with the status chosen for that row.
                    backitemAv.Clear();
                    backitemAv.Add(new Jobdetail
                    {
                        jobName = jobId,
                        status = xmlStatusToSave

                    });

                    // The display row uses uiStatus, never xmlStatusToSave. typoe carries the item
                    // type, and BackType is Selective for file items and Full otherwise.
                    Backjobdetail.Add(new Jobdetail
                    {
                        jobName = items.Name,
                        typoe = items.Type,
                        BackType = backType,
                        status = uiStatus,
                        Remarks = items.Remark
                    });


                }
            }
            catch (Exception ex)
            {

            }
        }





    }
    /// <summary>
    /// Row type for the item grid and for backitemAv. Its plain properties raise no change
    /// notification, so ReadJobdetail replaces rows instead of editing them.
    /// </summary>
    public class Jobdetail
    {
        public string jobName { get; set; }
        public string typoe { get; set; }
        public string BackType { get; set; }
        public StatusEnum status { get; set; }
        public string Remarks { get; set; }
    }


    /// <summary>
    /// One file progress row built by ReadProgress; every bound property is display text.
    /// </summary>
    public class Backups
    {
        internal StatusEnum status;

        public string BackupName { get; set; }

        public string TotalItems { get; set; }

        public string Progress { get; set; }
        public string FileName { get; set; }

        public string TotalSize { get; set; }

        public string Status { get; set; }

    }

    public class MigrationDetail
    {
        public string jobidm { get; set; }
    }

    /// <summary>
    /// Parameterless ICommand: Execute ignores its argument and calls the action, and with no
    /// predicate CanExecute is always true. CanExecuteChanged fires only when
    /// RaiseCanExecuteChanged is called, so bound controls see a changed predicate result only
    /// after that call.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
            => _canExecute?.Invoke() ?? true;

        public void Execute(object parameter) => _execute();

        public void RaiseCanExecuteChanged()
            => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Casts the command parameter to T in both CanExecute and Execute. A parameter of another type
    /// fails the cast, and null fails when T is a non-nullable value type.
    /// </summary>
    public sealed class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
            => _canExecute?.Invoke((T)parameter) ?? true;

        public void Execute(object parameter) => _execute((T)parameter);

        public void RaiseCanExecuteChanged()
            => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
