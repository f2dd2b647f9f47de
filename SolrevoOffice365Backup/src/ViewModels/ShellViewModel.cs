using System.Collections.ObjectModel;
using System.Windows.Input;
using LocalOprations;
using Solrevo.Office365Backup.Models;

namespace Solrevo.Office365Backup.ViewModels
{
    /// <summary>
    /// The main window's navigation: CurrentView holds the page shown, and MainWindow.xaml maps
    /// each page's view model to its view. The dashboard is the shell itself. The wizard, the jobs
    /// list and the reports page are made once and kept, so their timers run once.
    /// </summary>
    public class ShellViewModel : ViewModelBase
    {
        private object currentView;
        private int jobCount;
        private int runningJobCount;
        private CreateBackupJobViewModel createBackupJob;
        private readonly MonitoringViewModel backupJobs;
        private ReportsLogsViewModel reportsLogs;

        public ShellViewModel()
        {
            ShowDashboardCommand = new RelayCommand(ShowDashboard);
            ShowCreateBackupJobCommand = new RelayCommand(ShowCreateBackupJob);
            ShowBackupJobsCommand = new RelayCommand(ShowBackupJobs);
            ShowReportsLogsCommand = new RelayCommand(ShowReportsLogs);
            backupJobs = new MonitoringViewModel(this);
            ShowDashboard();
        }

        public ICommand ShowDashboardCommand { get; }
        public ICommand ShowCreateBackupJobCommand { get; }
        public ICommand ShowBackupJobsCommand { get; }
        public ICommand ShowReportsLogsCommand { get; }

        public object CurrentView
        {
            get => currentView;
            set
            {
                currentView = value;
                OnPropertyChanged(nameof(CurrentView));
            }
        }

        /// <summary>
        /// Saved jobs, read from the jobs file when the dashboard is shown.
        /// </summary>
        public int JobCount
        {
            get => jobCount;
            set
            {
                jobCount = value;
                OnPropertyChanged(nameof(JobCount));
            }
        }

        /// <summary>
        /// Jobs whose scheduled task was running at the jobs list's last refresh.
        /// </summary>
        public int RunningJobCount
        {
            get => runningJobCount;
            set
            {
                runningJobCount = value;
                OnPropertyChanged(nameof(RunningJobCount));
            }
        }

        /// <summary>
        /// Jobs created since the program started, newest first.
        /// </summary>
        public ObservableCollection<CreateBackupJobDraft> CreatedJobs { get; } = new ObservableCollection<CreateBackupJobDraft>();

        /// <summary>
        /// The jobs that the backend has run (RecentJobs.xml), read when the dashboard is shown.
        /// </summary>
        public ObservableCollection<RecentJobData> RecentJobs { get; } = new ObservableCollection<RecentJobData>();

        public void ShowDashboard()
        {
            JobCount = new XmlJobStorageService().GetJobs().Count;
            RunningJobCount = MonitoringViewModel.countRunning;
            RecentJobs.Clear();
            foreach (var recent in new RecentJobsOperations().GetJobData())
                RecentJobs.Add(recent);
            CurrentView = this;
        }

        public void ShowCreateBackupJob()
        {
            createBackupJob ??= new CreateBackupJobViewModel(ShowDashboard, ShowBackupJobs, addCreatedJob);
            CurrentView = createBackupJob;
        }

        public void ShowBackupJobs()
        {
            backupJobs.Initialize();
            CurrentView = backupJobs;
        }

        public void ShowReportsLogs()
        {
            reportsLogs ??= new ReportsLogsViewModel(ShowDashboard, ShowCreateBackupJob, ShowBackupJobs, ShowReportsLogs);
            CurrentView = reportsLogs;
        }

        /// <summary>
        /// Opens the monitor of one job; its Back returns to the jobs list.
        /// </summary>
        public void ShowMonitoringDetail(string jobId, string error)
        {
            CurrentView = new MonitotingDetail(jobId, error, ShowBackupJobs);
        }

        private void addCreatedJob(CreateBackupJobDraft draft)
        {
            CreatedJobs.Insert(0, draft);
        }
    }
}
