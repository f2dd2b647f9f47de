/*
 * A checkable tree node for folders and files that cascades its selection. Setting IsChecked
 * pushes the value down to every descendant, then recomputes each ancestor as checked only when
 * all of its children are checked, stopping at a drive node. The _isUpdating flag marks changes
 * made by this propagation, so the node's setter does not start a second cascade. Upward
 * propagation needs Parent to be set by whoever builds the tree.
 */
using System.Runtime.CompilerServices;

namespace Solrevo.Office365Backup.ViewModels
{
    public class SelectableFolderNode : ViewModelBase
    {
        public SelectableFolderNode(string title)
        {
            // Children always starts as an empty collection, so the propagation loops never meet
            // null.
            Title = title;
            Children = new System.Collections.ObjectModel.ObservableCollection<SelectableFolderNode>();
        }

        public SelectableFolderNode(string title, string id, bool isFolder)
            : this(title)
        {
            Id = id;
            IsFolder = isFolder;
        }

        public SelectableFolderNode Parent { get; set; }
        public string Id { get; set; }
        public string Title { get; set; }
        public bool HideCheckbox { get; set; }
        public string SiteId { get; set; }
        public string DriveId { get; set; }
        public string ParentFolderId { get; set; }
        public bool IsFolder { get; set; }
        public string NodeType { get; set; }
        public bool IsFile { get; set; }

        public string fileId { get; set; }
        public string folderId { get; set; }

        public System.Collections.ObjectModel.ObservableCollection<SelectableFolderNode> Children { get; set; }

        private bool isChecked;
        private bool isExpanded;
        private bool isLoaded;
        private bool isReadOnlySelection;
        private bool isDriveNode;
        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        public bool IsLoaded
        {
            get => isLoaded;
            set
            {
                isLoaded = value;
                OnPropertyChanged(nameof(IsLoaded));
            }
        }
        public bool IsReadOnlySelection
        {
            get => isReadOnlySelection;
            set
            {
                isReadOnlySelection = value;
                OnPropertyChanged(nameof(IsReadOnlySelection));
            }
        }
        public bool IsDriveNode
        {
            get => isDriveNode;
            set
            {
                isDriveNode = value;
                OnPropertyChanged(nameof(IsDriveNode));
            }
        }
        /// <summary>
        /// While this is true, the IsChecked setter only stores the value and notifies.
        /// </summary>
        private bool _isUpdating = false;

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                // Assigning the current value does nothing: there is no notification and no
                // cascade.
                if (isChecked == value)
                    return;

                isChecked = value;
                OnPropertyChanged(nameof(IsChecked));

                if (!_isUpdating)
                {
                    UpdateChildrenState(isChecked);
                    UpdateParentState();
                }
            }
        }

        /// <summary>
        /// Each child is flagged first, so its own setter skips the cascade. The explicit recursive
        /// call then reaches grandchildren even when the child's value did not change.
        /// </summary>
        private void UpdateChildrenState(bool value)
        {
            foreach (var child in Children)
            {
                child._isUpdating = true;
                child.IsChecked = value;
                child.UpdateChildrenState(value);
                child._isUpdating = false;
            }
        }

        /// <summary>
        /// Example: with children A checked and B unchecked, checking B makes the parent checked,
        /// and unchecking A afterwards makes it unchecked again. A drive node's state is never
        /// derived from its children, and the climb stops below it.
        /// </summary>
        private void UpdateParentState()
        {
            if (Parent == null)
                return;

            if (Parent.IsDriveNode)
                return;

            // Without this flag, setting the parent would push its value back down, so unchecking
            // one child would also uncheck all of its siblings.
            Parent._isUpdating = true;

            bool allChildrenChecked = true;

            foreach (var child in Parent.Children)
            {
                if (!child.IsChecked)
                {
                    allChildrenChecked = false;
                    break;
                }
            }

            Parent.IsChecked = allChildrenChecked;
            // The climb continues explicitly, because the flagged setter skips it. It also
            // continues when the parent's value was unchanged.
            Parent.UpdateParentState();

            Parent._isUpdating = false;
        }
    }
}
