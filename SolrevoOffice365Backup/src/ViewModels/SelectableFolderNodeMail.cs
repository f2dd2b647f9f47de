/*
 * A node in a checkable mail folder tree whose children load on demand. A folder node starts with
 * one empty placeholder child. Expanding it relabels the placeholder as Loading... and calls
 * folderChanged, so the owner can fetch the real children. Checking or unchecking copies the state
 * down through the loaded descendants, then calls the static RefreshAllPathsAction on the UI
 * dispatcher so the owner can recompute selected paths. The two constructors differ only in
 * setting ExchangeType.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels
{
    public class SelectableFolderNodeMail : ViewModelBase
    {
        internal bool _isChecked;
        bool _isExpanded;
        string _title;
        public bool IsLoaded { get; set; }
        public bool IsLoadingInProgress { get; set; }

        /// <summary>
        /// The owner sets this on each node. It receives the expanded, loaded and folder flags, the
        /// folder id and the node itself.
        /// </summary>
        public Action<bool, bool, bool, string, SelectableFolderNodeMail> folderChanged;
        public Type ExchangeType { get; set; }
        public string FolderId { get; set; }
        public string RootUserId { get; set; }
        public SelectableFolderNodeMail ParentNode { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Static, so one callback serves every node in every tree.
        /// </summary>
        public static Action RefreshAllPathsAction { get; set; }
        public string Title
        {
            get { return _title; }
            set { _title = value; OnPropertyChanged(nameof(Title)); }
        }

        public string Indent { get; set; }
        public bool IsFolder { get; set; }
        public ObservableCollection<SelectableFolderNodeMail> Children { get; set; }
        #region Constructors

        public SelectableFolderNodeMail(string title, string indent, bool isChecked, bool isFolder, string folderId, string rootUserId, SelectableFolderNodeMail parentNode = null)
        {
            _title = title;
            Indent = indent;
            _isChecked = isChecked;
            IsFolder = isFolder;
            FolderId = folderId;
            RootUserId = rootUserId;
            ParentNode = parentNode;
            Children = new ObservableCollection<SelectableFolderNodeMail>();

            if (IsFolder)
            {
                // This placeholder, with an empty title and a null id, lets the tree show an
                // expander before the real children exist. CheckAllChildren skips it, and
                // IsExpanded relabels it.
                Children.Add(new SelectableFolderNodeMail(string.Empty, string.Empty, false, false, null, rootUserId, this));
            }
        }
        public SelectableFolderNodeMail(string title, string indent, bool isChecked, bool isFolder, string folderId, string rootUserId, Type exchange, SelectableFolderNodeMail parentNode = null)
        {
            _title = title;
            Indent = indent;
            _isChecked = isChecked;
            IsFolder = isFolder;
            FolderId = folderId;
            RootUserId = rootUserId;
            ParentNode = parentNode;
            Children = new ObservableCollection<SelectableFolderNodeMail>();
            ExchangeType = exchange;
            if (IsFolder)
            {
                Children.Add(new SelectableFolderNodeMail(string.Empty, string.Empty, false, false, null, rootUserId, this));
            }
        }
        #endregion


        public bool IsRootUser
        {
            // True for the node whose id equals the root user id, and for any node without a
            // parent.
            get { return FolderId == RootUserId || ParentNode == null; }
        }
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Returns early on an unchanged value, so setting the same state again neither
                // notifies nor cascades.
                if (_isChecked == value)
                    return;

                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));

                // Children are set through their fields, not through this property. The cascade
                // therefore raises their notifications without each child starting its own cascade
                // or path refresh, and only the node that was changed triggers the refresh.
                if (!_isUpdating)
                {
                    _isUpdating = true;
                    try
                    {
                        CheckAllChildren(this, _isChecked);
                    }
                    finally
                    {
                        _isUpdating = false;
                    }

                    TriggerCorePathRecalculation();
                }
            }
        }


        private void CheckAllChildren(SelectableFolderNodeMail node, bool checkState)
        {
            if (node.Children == null)
                return;

            foreach (var child in node.Children)
            {
                // Skips placeholders and rows still loading, and does not visit their children.
                // Children loaded later keep the state they were created with.
                if (string.IsNullOrEmpty(child.FolderId) ||
                    child.Title == "Loading..." ||
                    string.IsNullOrEmpty(child.Title))
                {
                    continue;
                }

                child._isChecked = checkState;
                child.OnPropertyChanged(nameof(IsChecked));

                CheckAllChildren(child, checkState);
            }
        }

        private bool _isUpdating = false;

        void TriggerCorePathRecalculation()
        {
            // Dispatcher.Invoke blocks until the callback finishes on the UI thread; when called
            // from the UI thread it runs inline.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (RefreshAllPathsAction != null)
                {
                    RefreshAllPathsAction();
                }
            });
        }



        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged(nameof(IsExpanded));
                }

                // Runs on every set while expanded, not only on a change, as long as the node is
                // an unloaded folder that is not already loading. This class never sets IsLoaded
                // or IsLoadingInProgress, so until other code does, each such set calls
                // folderChanged again.
                if (_isExpanded && !IsLoaded && IsFolder && !IsLoadingInProgress)
                {
                    // Relabels only an empty placeholder; a real first child keeps its title.
                    if (Children.Count > 0 && string.IsNullOrEmpty(Children[0].Title))
                    {
                        Children[0].Title = "Loading...";
                    }
                    folderChanged?.Invoke(_isExpanded, IsLoaded, IsFolder, FolderId, this);
                }
            }
        }


    }
}
