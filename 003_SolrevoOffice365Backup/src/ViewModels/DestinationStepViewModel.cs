using System.Windows.Input;
using Microsoft.Win32;

namespace Solrevo.Office365Backup.ViewModels
{
    /// <summary>
    /// Step 4 of the wizard: the folder the backup is written to. The path goes both to the draft
    /// (through BackupPath) and to the job that Create saves (CJobConfig.jobDetails.DestinationPath).
    /// </summary>
    public sealed class DestinationStepViewModel : ViewModelBase
    {
        private string backupPath;

        public DestinationStepViewModel()
        {
            BrowseCommand = new RelayCommand(Browse);
        }

        public ICommand BrowseCommand { get; }

        public string BackupPath
        {
            get => backupPath;
            set
            {
                backupPath = string.IsNullOrWhiteSpace(value) ? null : value;
                if (CJobConfig.jobDetails != null)
                    CJobConfig.jobDetails.DestinationPath = backupPath;
                OnPropertyChanged(nameof(BackupPath));
            }
        }

        /// <summary>
        /// Clears the path for the next job.
        /// </summary>
        public void Reset()
        {
            BackupPath = null;
        }

        private void Browse()
        {
            var dialog = new OpenFolderDialog { Title = "Select Backup Path" };
            if (dialog.ShowDialog() == true)
                BackupPath = dialog.FolderName;
        }
    }
}
