using System.IO;
using System.Windows.Input;
using Microsoft.Win32;

namespace Solrevo.Office365Backup.ViewModels
{
    /// <summary>
    /// Step 4 of the wizard: the folder the backup is written to. The path goes both to the draft
    /// (through BackupPath) and to the job that Create saves (CJobConfig.jobDetails.DestinationPath).
    /// The free space and type of its drive go to the review's storage tiles.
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
                ReadDrive();
                OnPropertyChanged(nameof(BackupPath));
            }
        }

        /// <summary>
        /// Free space on the destination's drive, e.g. "120.5 GB".
        /// </summary>
        public string AvailableSpace { get; private set; }

        /// <summary>
        /// The kind of the destination's drive: Fixed, Removable, Network ...
        /// </summary>
        public string StorageType { get; private set; }

        private void ReadDrive()
        {
            AvailableSpace = StorageType = null;
            if (backupPath == null)
                return;
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(backupPath)));
                AvailableSpace = $"{drive.AvailableFreeSpace / 1073741824.0:0.#} GB";
                StorageType = drive.DriveType.ToString();
            }
            catch (System.Exception)
            {
                // A share path (\\server\share) has no drive to read; the tiles stay blank.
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
