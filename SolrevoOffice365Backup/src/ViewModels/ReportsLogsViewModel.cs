using CommonAPI;
using LocalOprations;
using Microsoft.Win32.TaskScheduler;
using Action = System.Action;
using Solrevo.Office365Backup.Models;
using Solrevo.Office365Backup.Views;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Solrevo.Office365Backup.ViewModels;

/// <summary>
/// Drives the reports page: a job list, the sessions of the selected job, and the per-user results
/// of the selected session, all re-read from storage on a 5-second timer.
/// </summary>
public sealed class ReportsLogsViewModel : ViewModelBase
{
    private bool _isLoading;

    public ICommand UserHistoryListCommand { get; set; }
    public ICommand SelectSessionCommand { get; set; } // Command for selection
    public ICommand UserActionCommand { get; set; }
    private static readonly SolidColorBrush Blue = Brush("#1F66D1");
    private static readonly SolidColorBrush Green = Brush("#16813A");
    private static readonly SolidColorBrush Red = Brush("#DC2626");

    private string _currentSessionId;
    public ICommand jobhistoryShow { get; set; }
    public ObservableCollection<HistoryJobsModel> HistoryJob { get; set; } = new();
    public ObservableCollection<ReportHistoryItemUser> History { get; } = new();
    public ObservableCollection<SessionItem> Sessions { get; } = new();
    public ReportsLogsViewModel(Action showDashboard, Action showCreateBackupJob, Action showBackupJobs, Action showReportsLogs)
    {
        jobhistoryShow = new RelayCommand(jobhistory);
        UserHistoryListCommand = new RelayCommand<SessionItem>(OpenSessionPopup);
        SelectSessionCommand = new RelayCommand<SessionItem>(OnSessionSelected);
        UserActionCommand = new RelayCommand<ReportHistoryItemUser>(OnUserActionExecuted);
        RefreshCommand = new RelayCommand(ExecuteRefresh);
        Metrics = new ObservableCollection<ReportMetric>
        {
            new( "", "", "", "", Green, Brush("#E8F7EC"))
        };
        jobhistory();
        SetupTimer();
    }
    private void OnSessionSelected(SessionItem selectedSession)
    {
        // Both a session and a job are needed because the user list is looked up by job id and
        // tagged with the session id.
        if (selectedSession == null || selecetedJob == null) return;

        // Update UI Selection State
        foreach (var session in Sessions)
        {
            session.IsSelected = (session == selectedSession);
        }

        // Update Current Session ID for Background Refreshes
        _currentSessionId = selectedSession.sessionId;

        // Load History Items (Right Bottom Panel)
        ShowJobHistory(selecetedJob.jobid, selectedSession.sessionId);
    }
    private void OpenSessionPopup(SessionItem selectedSession)
    {
        if (selectedSession == null || selecetedJob == null) return;

        string jobId = selecetedJob.jobid;
        string sessionId = selectedSession.sessionId;

        // Update the Right Bottom Panel (ViewModel) 
        // This shows the list of users for this specific run
        _currentSessionId = sessionId;
        ShowJobHistory(jobId, sessionId);


        // Open the Popup (Summary view)
        var userMapping = new XmlUserMappingService().Read(jobId);

        // With no user mapping stored for the job, no popup opens, but the panel below has already
        // been refreshed.
        if (userMapping == null || userMapping.Count == 0) return;

        var popup = new SessionViewPop
        {
            Owner = Application.Current.MainWindow
        };

        // Pass jobId, the clicked sessionId, and users; an empty userId opens the summary
        popup.LoadAllSessionBackups(jobId, sessionId, userMapping, "");
        popup.ShowDialog();
    }
    private void OnUserActionExecuted(ReportHistoryItemUser selectedUser)
    {
        if (selectedUser == null || selecetedJob == null) return;

        string jobId = selecetedJob.jobid;
        // Get the session ID passed from the ResultList/UserItem
        string sessionId = string.IsNullOrEmpty(selectedUser.jobid) ? _currentSessionId : selectedUser.jobid;
        string userId = selectedUser.userId;

        var userMapping = new XmlUserMappingService().Read(jobId);

        if (userMapping == null || userMapping.Count == 0) return;

        var popup = new SessionViewPop
        {
            Owner = Application.Current.MainWindow
        };

        // userId is passed here. Inside the popup, this tells it to switch to UserItem view.
        popup.LoadAllSessionBackups(jobId, sessionId, userMapping, userId);
        popup.ShowDialog();
    }
    /// <summary>
    /// Changing the job drops the remembered session, so LoadSessions then selects the first
    /// session of the new job.
    /// </summary>
    public HistoryJobsModel selecetedJob
    {
        get => _selectedJob;
        set
        {
            if (_selectedJob != value)
            {
                _selectedJob = value;
                OnPropertyChanged();
                _currentSessionId = null;
                History.Clear();
                if (_selectedJob != null)
                {
                    LoadSessions(_selectedJob); // Refresh the session list for the middle panel
                }
                else
                {
                    Sessions.Clear();
                }
            }
        }
    }
    private DispatcherTimer _timer;
    private HistoryJobsModel _selectedJob;



    private void SetupTimer()
    {
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5) // Polls every 5 seconds
        };
        _timer.Tick += Timer_Tick;
        _timer.Start();
    }

    /// <summary>
    /// Runs on the UI thread, so jobhistory's Dispatcher.Invoke runs inline here, and LoadSessions
    /// reads the session store and the Task Scheduler on the UI thread every tick.
    /// </summary>
    private void Timer_Tick(object sender, EventArgs e)
    {
        jobhistory();
        if (selecetedJob != null)
        {
            LoadSessions(selecetedJob);
        }
    }
    public System.Windows.Input.ICommand RefreshCommand { get; }

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (_isLoading != value)
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }
    }

    private async void ExecuteRefresh()
    {
        // Ignores repeated clicks while a refresh is still running.
        if (IsLoading)
            return;

        try
        {
            IsLoading = true;

            // Give the popup time to open.
            await System.Threading.Tasks.Task.Delay(100);

            // Taken before the awaits so that the sessions loaded are for the job selected when
            // the refresh began, even if the selection changes meanwhile.
            var activeJob = selecetedJob;

            // Background data synchronization
            await System.Threading.Tasks.Task.Run(() =>
            {
                jobhistory();
            });

            if (activeJob != null)
            {
                LoadSessions(activeJob);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error refreshing data: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }
    /// <summary>
    /// Syncs HistoryJob with stored jobs in place instead of rebuilding it, so the bound list and
    /// its selected item survive each poll. Safe to call off the UI thread because list changes go
    /// through the dispatcher.
    /// </summary>
    void jobhistory()
    {
        var jobStorageService = new XmlJobStorageService();

        // Fetch current XML state
        var currentJobs = jobStorageService.GetJobs();
        // A null job list leaves the current list untouched; an empty list removes every job.
        if (currentJobs == null)
            return;

        var jobIdsInXml = currentJobs.Select(j => j.Id).ToList();

        // Switch to the UI thread to update the ObservableCollection
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Remove deleted jobs
            // We loop backwards when removing items from a collection
            for (int i = HistoryJob.Count - 1; i >= 0; i--)
            {
                // Removal is by job id; a rename only updates jobname, which raises change
                // notification so the row refreshes.
                if (!jobIdsInXml.Contains(HistoryJob[i].jobid))
                {
                    HistoryJob.RemoveAt(i);
                }
            }

            // Add or update jobs
            foreach (var job in currentJobs)
            {
                // Find existing job
                var existing = HistoryJob.FirstOrDefault(j => j.jobid == job.Id);

                if (existing == null)
                {
                    HistoryJob.Add(new HistoryJobsModel
                    {
                        jobid = job.Id,
                        jobname = job.Name,

                    });
                }
                else if (existing.jobname != job.Name)
                {
                    // Update existing job
                    existing.jobname = job.Name;
                }
            }


        });
    }

    /// <summary>
    /// Rows come from the job's user mapping, not from the session, so every session of a job lists
    /// the same users; only the session id written into jobid differs.
    /// </summary>
    private void ShowJobHistory(string jobid, string sessionid)
    {

        History.Clear(); // Reset the panel

        var UserMapping = new XmlUserMappingService().Read(jobid);

        if (UserMapping == null)
            return;

        foreach (var log in UserMapping)
        {
            // Map XML log (Items) to UI Model (ReportHistoryItem)
            bool isSuccess = log.Status == CommonAPI.StatusEnum.Success;

            History.Add(new ReportHistoryItemUser
            {
                jobid = sessionid,
                userId = log.Id,
                jobname = log.Name,
                type = log.Type,
                lastRun = isSuccess ? "Success" : "Failed",
                remark = string.IsNullOrEmpty(log.Remark) ? " " : log.Remark
            });
        }
    }

    /// <summary>
    /// Rebuilds the session list from storage, keeps the remembered session selected, or selects
    /// the first one, and reloads its user rows.
    /// </summary>
    public void LoadSessions(HistoryJobsModel job)
    {
        if (job == null)
            return;

        // Initialize Session Service with the specific Job ID
        var sessionService = new XmlSessionService(job.jobid);
        var allSessions = sessionService.GetAllSessions();

        // Clear current session list
        Sessions.Clear();

        // With no sessions the user panel and remembered session are also cleared, so no stale
        // rows remain.
        if (allSessions == null || !allSessions.Any())
        {
            History.Clear();
            _currentSessionId = null;
            return;
        }

        // Get Scheduler Status
        string schedulerStatus = string.Empty;
        try
        {
            // Using 'using' ensures the connection to Windows Task Scheduler is closed
            using (TaskService ts = new TaskService())
            {
                // Find the task created for the job
                var task = ts.FindTask(job.jobid, true);
                // FindTask is given the job id, so the scheduled task is looked up by that name;
                // if none is found the status stays empty and only "Completed" sessions keep their
                // stored status.
                if (task != null)
                {
                    // Get the state (Ready, Running, Disabled, etc.) and convert to string
                    schedulerStatus = task.State.ToString();
                }
            }
        }
        catch
        {
            // If the task is missing or scheduler is inaccessible, keep status empty
        }

        SessionItem sessiontobeselected = null;

        // Iterate through all sessions
        foreach (var s in allSessions)
        {
            string status;

            // Compare XML session status with the actual Windows Scheduler status
            if (schedulerStatus == s.Status)
            {
                status = s.Status;
            }
            else if (s.Status == "Running" && schedulerStatus == "Running")
            {
                status = s.Status;
            }
            else if (s.Status == "Completed")
            {
                status = s.Status;
            }
            else
            {
                status = "Stopped";
            }

            string startTimeDisplay = string.Empty;
            string endTimeDisplay = string.Empty;

            // Convert timestamps from UTC (storage) to Local Time (display) for accuracy
            if (s.StartTime != null)
            {
                // Stored times are taken as UTC whatever Kind they were read with; for example
                // 08:04 UTC shows as 10:04 AM on a UTC+2 machine.
                startTimeDisplay = DateTime.SpecifyKind(s.StartTime, DateTimeKind.Utc)
                                      .ToLocalTime()
                                      .ToString("dd/MM/yyyy hh:mm:ss tt");
            }
            if (s.EndTime != null)
            {
                endTimeDisplay = DateTime.SpecifyKind(s.EndTime.Value, DateTimeKind.Utc)
                                      .ToLocalTime()
                                      .ToString("dd/MM/yyyy hh:mm:ss tt");
            }

            // Create the UI Model
            var newSession = new SessionItem
            {
                sessionId = s.SessionId,             // Maps to "8ea2f326-..."
                type = status,                       // Maps to "Completed", "Stopped", etc
                startTime = startTimeDisplay,        // Maps to "01/03/2026 10:04..."
                endtime = endTimeDisplay,            // Maps to "01/03/2026 10:04..."
                // Highlight the session if it matches the one we want to keep selected
                IsSelected = (s.SessionId == _currentSessionId)
            };

            Sessions.Add(newSession);

            if (newSession.IsSelected)
                sessiontobeselected = newSession;
        }
        // Falls back to the first session when the remembered one is gone or none was chosen.
        if (sessiontobeselected == null && Sessions.Any())
        {
            sessiontobeselected = Sessions.First();
            sessiontobeselected.IsSelected = true;
            _currentSessionId = sessiontobeselected.sessionId;
        }
        // Refresh the User Logs (Right Bottom Panel) 
        // Only if we already have a session selected. 
        // This allows background updates to refresh the data without changing the UI selection.
        if (!string.IsNullOrEmpty(_currentSessionId))
        {
            ShowJobHistory(job.jobid, _currentSessionId);
        }
    }
    //  About View Start**************
    public string Version => "Version 2.1.0";

    public string Copyright => "© 2026 Solrevo Software";

    public ObservableCollection<ReportMetric> Metrics { get; }

    /// <summary>
    /// Frozen so the brush can be shared across static fields and bindings without change tracking.
    /// </summary>
    private static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
    //  About View End**************

}
public class SessionItem : ViewModelBase
{
    private bool _isSelected;
    public string jobUserses { get; set; }
    public string sessionId { get; set; }
    public string type { get; set; }
    public string startTime { get; set; }
    public string endtime { get; set; }
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }
    }
}
public class ReportHistoryItemUser : ViewModelBase
{
    public string jobid { get; set; }
    public string userId { get; set; }
    public string jobname { get; set; }
    public string type { get; set; }
    public string lastRun { get; set; }
    public string remark { get; set; }
    public string jobUserses { get; set; }

   
}
public class HistoryJobsModel : ViewModelBase
{
    private string _jobname;
    public string jobid { get; set; }
    public string jobname
    {
        get => _jobname;
        set { _jobname = value; OnPropertyChanged(); }
    }
    public string jobUserses { get; set; }
   
}
