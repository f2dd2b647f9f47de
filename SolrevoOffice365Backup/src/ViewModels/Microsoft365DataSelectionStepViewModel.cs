using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommonAPI;
using MOCommunicator;

namespace Solrevo.Office365Backup.ViewModels
{
    /// <summary>
    /// Microsoft 365 panel of step 2: lists the tenant's users and marks the checked ones for a
    /// mailbox backup, a OneDrive backup or both. The picks go to CJobConfig.jobDetails
    /// (MailBoxUsersList, OneDriveUsersList, isMailBoxSelected and the mailbox's kinds,
    /// isDriveSelected), which Create saves. In a selective backup each user is a tree root
    /// whose mail folders load on expand; each checked folder is added beside its user's item.
    /// </summary>
    public sealed class Microsoft365DataSelectionStepViewModel : ViewModelBase
    {
        private readonly Dictionary<string, GraphUserModel> usersById = new Dictionary<string, GraphUserModel>();
        private bool isSelectiveBackup;
        private bool isMailboxSelected = true;
        private bool isOneDriveSelected = true;
        private string loadError;

        public ObservableCollection<Microsoft365UserOption> Users { get; } = new ObservableCollection<Microsoft365UserOption>();

        /// <summary>
        /// The users as roots of the mail folder tree that a selective backup shows.
        /// </summary>
        public ObservableCollection<SelectableFolderNodeMail> MailFolderNodes { get; } = new ObservableCollection<SelectableFolderNodeMail>();

        public Microsoft365DataSelectionStepViewModel()
        {
            // A click on a node of the tree rewrites the job's mailbox picks.
            SelectableFolderNodeMail.RefreshAllPathsAction = GetUsers;
        }

        public bool IsSelectiveBackup
        {
            get => isSelectiveBackup;
            set
            {
                isSelectiveBackup = value;
                OnPropertyChanged(nameof(IsSelectiveBackup));
                OnPropertyChanged(nameof(BackupTypeLabel));
                GetUsers();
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

        public string SelectedFolderCount => "All Complete";

        /// <summary>
        /// Reads the tenant's users with the job's account (called on a worker thread when step 1
        /// is left) and starts the job with no user picked.
        /// </summary>
        public void Initialize()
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
                MailFolderNodes.Clear();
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
                    MailFolderNodes.Add(new SelectableFolderNodeMail(name, string.Empty, false, true, user.Id, user.Id) { folderChanged = LoadMailFolders });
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

            // In a selective backup a user is picked by checking the user's root or a folder.
            var picked = IsSelectiveBackup
                ? MailFolderNodes.Where(n => n.IsChecked || LoadedFolders(n).Any(f => f.IsChecked)).Select(n => usersById[n.RootUserId]).ToList()
                : Users.Where(u => u.IsSelected && u.UserId != null && usersById.ContainsKey(u.UserId))
                    .Select(u => usersById[u.UserId]).ToList();

            job.MailBoxUsersList = IsMailboxSelected ? picked.Select(u => NewItem(u, TypeEnum.Mail)).ToList() : new List<Items>();
            if (IsSelectiveBackup && IsMailboxSelected)
                job.MailBoxUsersList.AddRange(MailFolderNodes.SelectMany(PickedFolders).Select(NewFolderItem));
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
                MailFolderNodes.Clear();
                usersById.Clear();
            });
        }

        /// <summary>
        /// folderChanged of a tree node: loads the mail folders under a user's root, or the child
        /// folders of a folder, in place of the placeholder.
        /// </summary>
        private void LoadMailFolders(bool isExpanded, bool isLoaded, bool isFolder, string folderId, SelectableFolderNodeMail node)
        {
            node.IsLoadingInProgress = true;
            var credential = CJobConfig.jobDetails?.SourceCredential;
            Task.Run(() =>
            {
                string error = "";
                List<GraphMailFolder> folders = new List<GraphMailFolder>();
                try
                {
                    var mail = new MailOperations(new TokkenHandler(credential.TenantId, credential.ClientId, credential.ClientSecret), null, null);
                    folders = mail.GetMailFolders(ref error, node.RootUserId, node.IsRootUser ? null : folderId);
                }
                catch (System.Exception ex)
                {
                    error = ex.Message;
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    node.IsLoadingInProgress = false;
                    if (!string.IsNullOrEmpty(error))
                    {
                        // The placeholder goes blank again, so the next expand tries again.
                        node.Children[0].Title = string.Empty;
                        LoadError = error;
                        return;
                    }
                    node.Children.Clear();
                    foreach (var folder in folders)
                        node.Children.Add(new SelectableFolderNodeMail(folder.displayName, node.Indent + "  ", node.IsChecked, true, folder.id, node.RootUserId, node) { folderChanged = LoadMailFolders });
                    node.IsLoaded = true;
                });
            });
        }

        /// <summary>
        /// The loaded folders under a node, placeholders left out.
        /// </summary>
        private static IEnumerable<SelectableFolderNodeMail> LoadedFolders(SelectableFolderNodeMail node)
        {
            return node.Children.Where(c => !string.IsNullOrEmpty(c.FolderId)).SelectMany(c => LoadedFolders(c).Prepend(c));
        }

        /// <summary>
        /// The checked folders of one user. A checked root with no loaded folder unchecked is the
        /// whole mailbox, so it has none.
        /// </summary>
        private static IEnumerable<SelectableFolderNodeMail> PickedFolders(SelectableFolderNodeMail root)
        {
            var folders = LoadedFolders(root).ToList();
            return root.IsChecked && folders.All(f => f.IsChecked) ? Enumerable.Empty<SelectableFolderNodeMail>() : folders.Where(f => f.IsChecked);
        }

        /// <summary>
        /// One picked mail folder as Backend reads it from SelectiveMapping.xml: the user's id,
        /// the folder's path from the root folder ("Inbox/Travel") and its id.
        /// </summary>
        private static Items NewFolderItem(SelectableFolderNodeMail folder)
        {
            string path = folder.Title;
            for (var parent = folder.ParentNode; parent != null && !parent.IsRootUser; parent = parent.ParentNode)
                path = parent.Title + "/" + path;

            return new Items
            {
                Id = folder.RootUserId,
                Name = folder.Title,
                Type = TypeEnum.Mail.ToString(),
                Paths = path,
                folderId = folder.FolderId,
                ExchangeType = CommonAPI.Type.Email,
                isSelected = true,
                Status = StatusEnum.Pending
            };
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
