/*
 * Holds a job id and a navigation callback. OpenBackupHistory stores the given job id and asks the
 * shell to show that job's monitoring detail, passing an empty string as the second argument; it
 * returns early for a null or empty id.
 */
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using Solrevo.Office365Backup.Models;
using Solrevo.Office365Backup.Services;
using Solrevo.Office365Backup.Views;
using System;

namespace Solrevo.Office365Backup.ViewModels;

public class SeesionView : ViewModelBase
{
    private readonly Action _navigateToMonitoring;
    public string JobId { get; set; }
    ShellViewModel _shell;
    public SeesionView(string jobId, string session, string error, Action navigateToMonitoring)
    {
        JobId = jobId;
        _navigateToMonitoring = navigateToMonitoring;
    }

    private void OpenBackupHistory(string jobId)
    {
        if (string.IsNullOrEmpty(jobId))
            return;
        string SelectedSessionId = "";
        JobId = jobId;
        _shell.ShowMonitoringDetail(JobId, SelectedSessionId);
    }
}
