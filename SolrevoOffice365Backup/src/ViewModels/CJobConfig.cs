using CommonAPI;

namespace Solrevo.Office365Backup.ViewModels
{
    /// <summary>
    /// The job that the create-job wizard is filling in, shared by all its steps. Create saves it
    /// (BackupOptionsStepViewModel.CreateJob).
    /// </summary>
    public static class CJobConfig
    {
        public static Job jobDetails { get; set; }
    }
}
