using System.Collections.Generic;
using System.Linq;

namespace Solrevo.Office365Backup.Models
{
    public enum BackupSourceType { Microsoft365, SharePoint }

    public enum BackupMode { Complete, Selective }

    public enum BackupMethodType { Incremental }

    public enum SchedulePatternType { Daily, Weekly, Monthly, Yearly }

    public enum OutputFormatType { Pst, Eml, Msg, Pdf, OriginalFiles, Zip }

    /// <summary>
    /// What the wizard shows of the job being created: the review page reads it, and a copy of it
    /// goes to the shell when the job is created. The job itself is CJobConfig.jobDetails.
    /// </summary>
    public class CreateBackupJobDraft
    {
        public string JobName { get; set; }
        public string AccountName { get; set; }
        public string BackupSource { get; set; }
        public BackupSourceType SourceType { get; set; }
        public string BackupType { get; set; }
        public BackupMode BackupMode { get; set; }
        public string BackupMethod { get; set; }
        public BackupMethodType MethodType { get; set; }
        public SchedulePatternType SchedulePattern { get; set; }
        public string Schedule { get; set; }
        public string RunWindow { get; set; }
        public string ActiveDays { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string OutputFormat { get; set; }
        public List<OutputFormatType> OutputFormats { get; private set; } = new List<OutputFormatType>();
        public string BackupDestinationPath { get; set; }
        public List<string> SelectedPaths { get; private set; } = new List<string>();
        public string SelectedDataSummary { get; set; }
        public string SelectedUsersOrSites { get; set; }
        public string SelectedFolderCount { get; set; }
        public string AvailableSpace { get; set; }
        public string EstimatedBackupSize { get; set; }
        public string StorageType { get; set; }

        /// <summary>
        /// A copy with its own lists, as the wizard clears and reuses this draft for the next job.
        /// </summary>
        public CreateBackupJobDraft Clone()
        {
            var copy = (CreateBackupJobDraft)MemberwiseClone();
            copy.OutputFormats = OutputFormats.ToList();
            copy.SelectedPaths = SelectedPaths.ToList();
            return copy;
        }
    }
}
