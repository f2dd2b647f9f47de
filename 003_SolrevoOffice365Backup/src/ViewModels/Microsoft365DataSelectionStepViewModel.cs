using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommonAPI;
using MOCommunicator;

namespace Solrevo.Office365Backup.ViewModels
{
    /// <summary>
    /// Microsoft 365 panel of step 2: lists the tenant's users and marks the checked ones for a
    /// mailbox backup, a OneDrive backup or both. The picks go to CJobConfig.jobDetails
    /// (MailBoxUsersList, OneDriveUsersList, isMailBoxSelected and the mailbox's kinds,
    /// isDriveSelected), which Create saves.
    /// </summary>
    public sealed class Microsoft365DataSelectionStepViewModel : ViewModelBase
    {
        private readonly Dictionary<string, GraphUserModel> usersById = new Dictionary<string, GraphUserModel>();
        private bool isSelectiveBackup;
        private bool isMailboxSelected = true;
        private bool isOneDriveSelected = true;
        private string loadError;

        public ObservableCollection<Microsoft365UserOption> Users { get; } = new ObservableCollection<Microsoft365UserOption>();

        public bool IsSelectiveBackup
        {
            get => isSelectiveBackup;
            set
            {
                isSelectiveBackup = value;
                OnPropertyChanged(nameof(IsSelectiveBackup));
                OnPropertyChanged(nameof(BackupTypeLabel));
            }
        }

        public string BackupTypeLabel => IsSelectiveBackup ? "Selective" : "Complete";

        /// <summary>
        /// Back up the mailboxes of the checked users.
        /// </summary>
        public bool IsMailboxSelected
        {
            get => isMailboxSelected;
            set
            {
                isMailboxSelected = value;
                OnPropertyChanged(nameof(IsMailboxSelected));
                GetUsers();
            }
        }

        /// <summary>
        /// Back up the OneDrives of the checked users.
        /// </summary>
        public bool IsOneDriveSelected
        {
            get => isOneDriveSelected;
            set
            {
                isOneDriveSelected = value;
                OnPropertyChanged(nameof(IsOneDriveSelected));
                GetUsers();
            }
        }

        /// <summary>
        /// Empty, or the reason the user list could not be read.
        /// </summary>
        public string LoadError
        {
            get => loadError;
            set
            {
                loadError = value;
                OnPropertyChanged(nameof(LoadError));
            }
        }

        public string SelectedDataSummary =>
            IsMailboxSelected && IsOneDriveSelected ? "Onedrive & MailBox" : IsMailboxSelected ? "MailBox" : IsOneDriveSelected ? "OneDrive" : "";

        public string SelectedFolderCounta => "All Complete";

        /// <summary>
        /// Reads the tenant's users with the job's account (called on a worker thread when step 1
        /// is left) and starts the job with no user picked.
        /// </summary>
        public void intilization()
        {
            string error = "";
            List<GraphUserModel> users = new List<GraphUserModel>();
            try
            {
                var credential = CJobConfig.jobDetails?.SourceCredential;
                if (credential != null)
                {
                    string token = new TokkenHandler(credential.TenantId, credential.ClientId, credential.ClientSecret).GetToken(ref error);
                    if (string.IsNullOrEmpty(error) && !string.IsNullOrEmpty(token))
                        users = new UserOperations().GetUsers(token, ref error) ?? users;
                }
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                Users.Clear();
                usersById.Clear();
                foreach (var user in users.Where(u => !string.IsNullOrEmpty(u.Id)))
                {
                    usersById[user.Id] = user;
                    string name = string.IsNullOrEmpty(user.DisplayName) ? user.UserPrincipalName ?? user.Id : user.DisplayName;
                    var option = new Microsoft365UserOption(name.Substring(0, 1).ToUpper(), name, false, true)
                    {
                        UserId = user.Id,
                        SelectionChanged = (userId, isSelected, row) => GetUsers()
                    };
                    Users.Add(option);
                }
                LoadError = error;
                GetUsers();
            });
        }

        /// <summary>
        /// Writes the checked users into the job: one whole-user item per user in the mailbox list
        /// and in the OneDrive list, as far as each is chosen.
        /// </summary>
        public void GetUsers()
        {
            var job = CJobConfig.jobDetails;
            if (job == null)
                return;

            var picked = Users.Where(u => u.IsSelected && u.UserId != null && usersById.ContainsKey(u.UserId))
                .Select(u => usersById[u.UserId]).ToList();

            job.MailBoxUsersList = IsMailboxSelected ? picked.Select(u => NewItem(u, TypeEnum.Mail)).ToList() : new List<Items>();
            job.OneDriveUsersList = IsOneDriveSelected ? picked.Select(u => NewItem(u, TypeEnum.OneDrive)).ToList() : new List<Items>();
            job.isMailBoxSelected = job.MailBoxUsersList.Count > 0;
            // A mailbox pick takes its mail, contacts, calendar and tasks.
            job.isEmailSelected = job.isContactsSelected = job.isCalendarSelected = job.isTasksSelected = job.isMailBoxSelected;
            job.isDriveSelected = job.OneDriveUsersList.Count > 0;
            OnPropertyChanged(nameof(SelectedDataSummary));
        }

        /// <summary>
        /// Empties the user list for the next job.
        /// </summary>
        public void reset()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Users.Clear();
                usersById.Clear();
            });
        }

        private static Items NewItem(GraphUserModel user, TypeEnum type)
        {
            return new Items
            {
                Id = user.Id,
                Name = user.UserPrincipalName ?? user.DisplayName,
                Type = type.ToString(),
                isSelected = true,
                Status = StatusEnum.Pending
            };
        }
    }
}
