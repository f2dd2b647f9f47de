/*
 * Builds the SharePoint part of a backup job: it lists the tenant's sites, keeps a checkable tree
 * of sites, drives, folders and files, and writes the user's picks into the shared job object.
 * LoadSites reads CJobConfig.jobDetails, gets a token from its source credential and fills Sites,
 * so Initialize must run before any site is picked. Picking a site calls SelectSite, which adds a
 * site-level entry to the job's SitesList and a root tree node, then loads that site's drives in
 * the background. Folders load lazily when a node is expanded. Every checkbox change rebuilds the
 * drive, folder and file entries of SitesList and the registry from the tree.
 */
using MOCommunicator;
using Solrevo.Office365Backup.Models;
using Solrevo.Office365Backup.Views;
using LocalOprations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommonAPI;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using static MOCommunicator.SitesOperations;

namespace Solrevo.Office365Backup.ViewModels
{
    public class SharePointDataSelectionStepViewModel : ViewModelBase
    {
        /// <summary>
        /// Runs ExecuteChangeHierarchyMode with the command parameter string.
        /// </summary>
        public ICommand ChangeHierarchyModeCommand { get; set; }

        private ObservableCollection<SharePointSiteOption> sites = new ObservableCollection<SharePointSiteOption>();
        private SharePointSiteOption selectedSite;
        private ObservableCollection<SelectionSummaryRow> summaryRows = new();

        /// <summary>
        /// Captured from the static job when the view model is built and read again in LoadSites.
        /// SelectSite and OnNodeChecked write through this reference, while other members use
        /// CJobConfig.jobDetails directly. Both touch the same object only while the static has not
        /// been replaced since the last assignment here.
        /// </summary>
        private CommonAPI.Job m_objJob = CJobConfig.jobDetails;
        /// <summary>
        /// LoadSites replaces this with a logger named after the job's Id.
        /// FetchFoldersForSiteInternalAsync creates one only if it is null.
        /// </summary>
        public LogGenerator? logger = new LogGenerator("fronted", "forntend");

        public ObservableCollection<SharePointSiteOption> Sites
        {
            get => sites;
            set
            {
                sites = value;
                OnPropertyChanged(nameof(Sites));
            }
        }

        public SelectableFolderNode? Parent { get; set; }

        public ObservableCollection<SelectionSummaryRow> SummaryRows
        {
            get => summaryRows;
            set
            {
                summaryRows = value;
                OnPropertyChanged(nameof(SummaryRows));
            }
        }

        public ObservableCollection<SelectedItemMetadata> SelectedItemsRegistry
        {
            get => selectedItemsRegistry;
            set
            {
                selectedItemsRegistry = value;
                OnPropertyChanged(nameof(SelectedItemsRegistry));
            }
        }

        /// <summary>
        /// LoadSites must finish first, because it fills Sites and sets SelectedSite, which
        /// RefreshSiteSelection then compares against.
        /// </summary>
        public async Task Initialize()
        {
            await LoadSites();
            RefreshSiteSelection();
        }

        public event Action<SelectableFolderNode> CheckedChanged;
        /// <summary>
        /// The setter also raises FolderNodes and SelectedPaths so bindings read them again.
        /// SelectedPaths builds its value from the job on every get, so this notification is what
        /// refreshes it.
        /// </summary>
        public SharePointSiteOption SelectedSite
        {
            get => selectedSite;
            set
            {
                selectedSite = value;
                OnPropertyChanged(nameof(SelectedSite));
                OnPropertyChanged(nameof(FolderNodes));
                OnPropertyChanged(nameof(SelectedPaths));
                RefreshSiteSelection();
                UpdateSummary();
            }
        }

        /// <summary>
        /// Defaults to true, so a new view model starts in selective mode.
        /// </summary>
        private bool isSelectiveBackup = true;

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

        /// <summary>
        /// SelectSite compares this text with "Selective" to choose the fetch mode, so changing
        /// these strings also changes how drive nodes are built.
        /// </summary>
        public string BackupTypeLabel
        {
            get
            {
                return IsSelectiveBackup ? "Selective" : "Complete";
            }
        }

        private ObservableCollection<SelectableFolderNode> folderNodes = new();
        public ObservableCollection<SelectableFolderNode> FolderNodes
        {
            get => folderNodes;
            set
            {
                folderNodes = value;
                OnPropertyChanged(nameof(FolderNodes));
            }
        }

        private ObservableCollection<SelectedItemMetadata> selectedItemsRegistry = new();

        /// <summary>
        /// The picked entries of the job's site list: a whole site by its name, a drive, folder or
        /// file by its path.
        /// </summary>
        public ObservableCollection<string> SelectedPaths
        {
            // Each get returns a new collection. With no job or no SitesList, the collection is
            // empty. Site-level entries have a null Paths, so they show their Name. A folder entry
            // shows a path such as "S/D/Reports".
            get => new(CJobConfig.jobDetails?.SitesList?.Select(x => x.Paths ?? x.Name) ?? Enumerable.Empty<string>());
        }

        /// <summary>
        /// Maps a site Id to its root tree node. AddSiteNode writes it and RemoveSiteNode deletes
        /// it. FetchFoldersForSiteInternalAsync reads it after its awaits, so a site deselected
        /// during the fetch is simply skipped.
        /// </summary>
        private readonly Dictionary<string, SelectableFolderNode> siteNodeMap = new();

        /// <summary>
        /// This flag and IsWithoutHierarchy are stored separately. Setting one does not change the
        /// other, and neither setter writes to the job.
        /// </summary>
        private bool _IsWithHierarchy = true;

        public bool IsWithHierarchy
        {
            get => _IsWithHierarchy;
            set
            {
                if (_IsWithHierarchy != value)
                {
                    _IsWithHierarchy = value;
                    OnPropertyChanged(nameof(IsWithHierarchy));
                }
            }
        }

        /// <summary>
        /// Raises a change only when the value actually differs.
        /// </summary>
        private bool _IsWithoutHierarchy;
        public bool IsWithoutHierarchy
        {
            get => _IsWithoutHierarchy;
            set
            {
                if (_IsWithoutHierarchy != value)
                {
                    _IsWithoutHierarchy = value;
                    OnPropertyChanged(nameof(IsWithoutHierarchy));
                }
            }
        }

        /// <summary>
        /// Maps the command parameter onto the job's Hir flag. "WithHierarchy" sets it to true and
        /// "WithoutHierarchy" sets it to false. Any other string, including null, leaves Hir
        /// unchanged. With no job loaded, the call does nothing.
        /// </summary>
        public void ExecuteChangeHierarchyMode(string mode)
        {
            try
            {
                if (CJobConfig.jobDetails == null)
                    return;

                if (mode == "WithHierarchy")
                {
                    CJobConfig.jobDetails.Hir = true;
                }
                else if (mode == "WithoutHierarchy")
                {
                    CJobConfig.jobDetails.Hir = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}",
                                "Torbevan office 356 backup",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
        }

        // Command for selecting a site
        public ICommand SelectSiteCommand { get; }

        /// <summary>
        /// Each RelayCommand passes its bound parameter straight to the method it wraps.
        /// </summary>
        public SharePointDataSelectionStepViewModel()
        {   
            SelectSiteCommand = new RelayCommand<SharePointSiteOption>(SelectSite);
            ChangeHierarchyModeCommand = new RelayCommand<string>(ExecuteChangeHierarchyMode);
        }

        /// <summary>
        /// Reads site.IsSelected as already changed by the binding or by ToggleSelectAllSites, and
        /// mirrors that state into the job and the tree. Selecting adds one site-level entry,
        /// creates the root node and starts the drive fetch without waiting for it. Deselecting
        /// removes every SitesList entry whose Id equals the site Id. Drive, folder and file
        /// entries store the site Id there too, so they go as well. A null site is ignored.
        /// </summary>
        private void SelectSite(SharePointSiteOption site)
        {
            try
            {
                if (site == null)
                    return;
                // Ensure job list exists
                if (m_objJob.SitesList == null)
                {
                    m_objJob.SitesList = new List<CommonAPI.Items>();
                }

                if (site.IsSelected)
                {
                    m_objJob.isSitesSelected = true;

                    // Add if not already present
                    if (!m_objJob.SitesList.Any(x =>
                        x.Id == site.Id &&
                        x.driveId == null &&
                        x.folderId == null))
                    {
                        m_objJob.SitesList.Add(new CommonAPI.Items
                        {
                            Id = site.Id,
                            Name = site.Name,
                            isSelected = site.IsSelected,
                            driveId = null,
                            folderId = null,
                            fileId = null,
                            Paths = null
                        });
                    }

                    // The flag is set on the static job as well as on m_objJob, so it lands on the
                    // static job even if m_objJob refers to another object.
                    if (CJobConfig.jobDetails != null)
                    {
                        CJobConfig.jobDetails.isSitesSelected = true;
                    }

                    // Add a root node for this site (node Title remains as site URL)
                    AddSiteNode(site);

                    // AddSiteNode, called just above, registers the root in siteNodeMap before the
                    // fetch looks it up. The fetch is discarded, not awaited, so SelectSite
                    // returns before any drives appear. Its errors are reported inside the fetch
                    // itself.
                    bool isSelective = BackupTypeLabel == "Selective";
                    _ = FetchFoldersForSiteInternalAsync(site, isSelective);
                }
                else
                {
                    // Remove ALL list entries for this siteId, including descendants
                    m_objJob.SitesList.RemoveAll(x =>
                        x.Id == site.Id);

                    // Remove registry entries for this site
                    if (SelectedItemsRegistry != null)
                    {
                        // The matches are copied to a list first, because removing items from an
                        // ObservableCollection while enumerating it throws.
                        var itemsToRemove = SelectedItemsRegistry
                            .Where(x => x.SiteId == site.Id)
                            .ToList();

                        foreach (var item in itemsToRemove)
                            SelectedItemsRegistry.Remove(item);
                    }

                    // If no sites remain selected, clear flag
                    if (!m_objJob.SitesList.Any())
                    {
                        // The flag is cleared only when no entry of any kind remains, including
                        // entries from other sites.
                        m_objJob.isSitesSelected = false;

                        if (CJobConfig.jobDetails != null)
                        {
                            CJobConfig.jobDetails.isSitesSelected = false;
                        }
                    }

                    // Also remove the tree node for this site (if present)
                    RemoveSiteNode(site);

                    // UI refresh
                    UpdateSummary();
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Gets a token, reads the site's drives and builds one node per drive away from the UI
        /// thread. It then replaces the root's children in a single dispatcher call. When
        /// isSelective is true, drive checkboxes are hidden and no check handler is attached, so
        /// only folders and files inside a drive can be picked. In complete mode the drive itself
        /// can be checked. Each drive gets a placeholder child and a handler that loads its
        /// contents on first expansion.
        /// </summary>
        private async Task FetchFoldersForSiteInternalAsync(SharePointSiteOption site, bool isSelective)
        {
            try
            {
                if (site == null) return;

                string error = "";
                var tokenHandler = new TokkenHandler(m_objJob.SourceCredential.TenantId, m_objJob.SourceCredential.ClientId, m_objJob.SourceCredential.ClientSecret);
                // GetToken blocks, so it runs on the thread pool. The error local is captured by
                // the lambda, and its value written there can be read after the await.
                var token = await Task.Run(() => tokenHandler.GetToken(ref error));

                // Either a reported error or an empty token stops the fetch, leaving the root with
                // its "Loading..." placeholder.
                if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(token))
                {
                    MessageBox.Show($"Token Error: {error}", "Solrevo Office 365 Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (logger == null) logger = new LogGenerator("frontend", "frontend");

                var drives = await new SitesOperations().GetDrivesAsync(token, site.Id, logger);

                // After the awaits, the site may have been deselected and its root removed. In
                // that case nothing is attached.
                if (!siteNodeMap.TryGetValue(site.Id, out var rootNode)) return;

                // With no drives, clearing the root removes the placeholder so the site shows as
                // empty.
                if (drives == null || !drives.Any())
                {
                    Application.Current.Dispatcher.Invoke(() => rootNode.Children.Clear());
                    return;
                }

                var newDriveNodes = new List<SelectableFolderNode>();
                foreach (var drive in drives)
                {
                    // Drives with an empty Id or Name get no node.
                    if (!string.IsNullOrEmpty(drive.Id) && !string.IsNullOrEmpty(drive.Name))
                    {
                        var driveNode = new SelectableFolderNode(drive.Name)
                        {
                            SiteId = site.Id,
                            DriveId = drive.Id,
                            Id = drive.Id,
                            IsFolder = true,
                            HideCheckbox = isSelective,
                            IsChecked = false,
                            Parent = rootNode
                        };

                        // The placeholder gives the drive an expander. The expand handler clears
                        // it on the first successful load.
                        driveNode.Children.Add(new SelectableFolderNode("Loading...") { HideCheckbox = true });

                        // AttachNode also subscribes the placeholder, but OnNodeChecked ignores it
                        // by its title.
                        if (!isSelective)
                            AttachNode(driveNode);

                        AttachDriveExpandHandler(driveNode, token, site.Id, drive.Id);
                        newDriveNodes.Add(driveNode);
                    }
                }

                // Single dispatch for the UI update
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Clearing drops the placeholder and any drive nodes from an earlier fetch of
                    // the same root before the new ones are added.
                    rootNode.Children.Clear();
                    foreach (var node in newDriveNodes)
                        rootNode.Children.Add(node);
                });

                UpdateSummary();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Solrevo Office 365 Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async Task FetchFoldersForSite(SharePointSiteOption site)
        {
            await FetchFoldersForSiteInternalAsync(site, true);
        }

        private async Task FetchFoldersForSiteComplete(SharePointSiteOption site)
        {
            await FetchFoldersForSiteInternalAsync(site, false);
        }

        private void OnSiteSelectedCommand(SharePointSiteOption site)
        {
            if (site == null)
                return;

            // Toggle site
            site.IsSelected = !site.IsSelected;

            // Existing logic (applied only on the selected site)
            SelectSite(site);
        }

        /// <summary>
        /// The root is titled with the site URL and has a hidden checkbox. BuildNodePath and
        /// BuildNodePaths stop their upward walk at the first node with a hidden checkbox, so the
        /// site title never becomes part of a stored path.
        /// </summary>
        private void AddSiteNode(SharePointSiteOption site)
        {
            try
            {
                var siteNode = new SelectableFolderNode(site.Siteurl)
                {
                    SiteId = site.Id,
                    HideCheckbox = true
                };

                // Placeholder child for lazy loading
                var loadingNode = new SelectableFolderNode("Loading...")
                {
                    HideCheckbox = true
                };
                siteNode.Children.Add(loadingNode);

                // The root is subscribed, but OnNodeChecked returns at once for nodes with hidden
                // checkboxes.
                AttachNode(siteNode);
                HierarchyNodes.Add(siteNode);
                // The indexer replaces any earlier mapping for the same site Id.
                siteNodeMap[site.Id] = siteNode;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Removing the root from HierarchyNodes takes its whole subtree out of the tree view. An
        /// Id that is not in the map is ignored.
        /// </summary>
        private void RemoveSiteNode(SharePointSiteOption site)
        {
            try
            {
                if (siteNodeMap.TryGetValue(site.Id, out var node))
                {
                    HierarchyNodes.Remove(node);
                    siteNodeMap.Remove(site.Id);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Marks only the site that is reference-equal to SelectedSite as active and clears the
        /// flag on every other site. The work is queued to the thread pool and not awaited, so
        /// callers continue before the flags change.
        /// </summary>
        private async void RefreshSiteSelection()
        {
            try
            {
                _ = Task.Run(() =>
                {
                    foreach (var site in Sites)
                        site.IsActive = site == SelectedSite;
                     
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Rebuilds the selection from scratch instead of applying the single change. It keeps only
        /// checked nodes that have no checked ancestor. For example, checking "Reports" and then
        /// its file "q1.xlsx" stores one entry, for "Reports". Site-level entries from SelectSite
        /// are kept, and the registry is replaced to match.
        /// </summary>
        private void OnNodeChecked(SelectableFolderNode node)
        {
            try
            {
                // Placeholders and nodes with hidden checkboxes, such as site roots and drives in
                // selective mode, never change the selection.
                if (node == null || node.HideCheckbox || node.Title == "Loading...")
                    return;

                if (m_objJob.SitesList == null)
                {
                    m_objJob.SitesList = new List<CommonAPI.Items>();
                }

                // Identify selected nodes by walking the TreeViewModel
                var selectedNodes = GetAllCheckedNodes(HierarchyNodes)
                    .Where(n => !HasCheckedAncestor(n))
                    .ToList();

                // Rebuild selections (simple approach)
                m_objJob.SitesList.RemoveAll(x =>
                    x.driveId != null || x.folderId != null || x.fileId != null);

                foreach (var sel in selectedNodes)
                {
                    var nodePath = BuildNodePath(sel);
                    var nodeFolderPath =  BuildNodePaths(sel);
                    var nodeFolderParentPath = BuildNodePathsParent(sel);
                    // A checked drive node has IsFolder set and an Id equal to its DriveId. Its
                    // entry therefore gets folderId equal to driveId, with no fileId.
                    m_objJob.SitesList.Add(new CommonAPI.Items
                    {
                        Id = sel.SiteId,
                        driveId = sel.DriveId,
                        folderId = sel.IsFolder ? sel.Id : null,
                        fileId = !sel.IsFolder ? sel.Id : null,
                        IsFile = !sel.IsFolder,
                        Name = sel.Title,
                        isSelected = true,
                        Paths = nodePath,
                        folderPaths = nodeFolderPath,
                        parentPath = nodeFolderParentPath
                    });
                }

                // Keep existing registry updated
                SelectedItemsRegistry.Clear();
                foreach (var sel in selectedNodes)
                {
                    SelectedItemsRegistry.Add(new SelectedItemMetadata
                    {
                        SiteId = sel.SiteId,
                        DriveId = sel.DriveId,
                        FolderOrFileId = sel.Id,
                        Name = sel.Title,
                        IsFolder = sel.IsFolder,
                        Path = BuildNodePath(sel),
                        folderPaths = BuildNodePaths(sel),
                        ParentFolder = BuildNodePathsParent(sel)
                    });
                }


                UpdateSummary();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Walks the Parent chain up to the top. Ancestors with hidden checkboxes do not count but
        /// are passed through, so a checked folder above a hidden drive still counts.
        /// </summary>
        private bool HasCheckedAncestor(SelectableFolderNode node)
        {
            var ancestor = node.Parent;
            while (ancestor != null)
            {
                if (!ancestor.HideCheckbox && ancestor.IsChecked && ancestor.Title != "Loading...")
                    return true;
                ancestor = ancestor.Parent;
            }
            return false;
        }

        /// <summary>
        /// Depth-first and in pre-order. It descends into every node's children, whether or not the
        /// node is checked, so checked descendants of checked folders are returned too.
        /// OnNodeChecked filters those out with HasCheckedAncestor. Folders not yet expanded hold
        /// only a placeholder and add nothing.
        /// </summary>
        private List<SelectableFolderNode> GetAllCheckedNodes(IEnumerable<SelectableFolderNode> nodes)
        {
            var result = new List<SelectableFolderNode>();

            try
            {
                if (nodes == null)
                    return result;

                foreach (var node in nodes)
                {
                    if (!node.HideCheckbox && node.IsChecked && node.Title != "Loading...")
                        result.Add(node);

                    if (node.Children != null && node.Children.Count > 0)
                        result.AddRange(GetAllCheckedNodes(node.Children));
                }

                return result;
            }
            catch (Exception ex)
            {
            }

            return result;
        }

        /// <summary>
        /// Joins the titles from the node up to the first hidden-checkbox ancestor and puts
        /// "siteId/driveId" in front. Take a file q1.xlsx in folder Reports on drive Documents. In
        /// selective mode the drive is hidden, giving "S/D/Reports/q1.xlsx". In complete mode the
        /// walk includes the drive, giving "S/D/Documents/Reports/q1.xlsx".
        /// </summary>
        private string BuildNodePath(SelectableFolderNode node)
        {
            try
            {
                if (node == null) return string.Empty;

                var parts = new List<string>();

                // Walk up until we hit the site-level node (root virtual node)
                var current = node;
                while (current != null && !current.HideCheckbox)
                {
                    if (!string.IsNullOrWhiteSpace(current.Title) && current.Title != "Loading...")
                        parts.Insert(0, current.Title.Trim('/'));

                    current = current.Parent;
                }

                // Combine folder segments into relative path
                string relativePath = string.Join("/", parts);

                // Build base like "siteId/driveId"
                string basePath = $"{node.SiteId}/{node.DriveId}".TrimEnd('/');

                // If nothing relative exists, return just base
                if (string.IsNullOrWhiteSpace(relativePath))
                    return basePath;

                return $"{basePath}/{relativePath}";
            }
            catch (Exception ex)
            {
                // Any failure yields an empty path, so the stored entry has an empty Paths.
                Console.WriteLine($"Error building node path: {ex.Message}");
                return string.Empty;
            }
        }

        // Folderpath: only path of the item itself (excluding its own title), relative to site
        private string BuildNodePaths(SelectableFolderNode node)
        {
            if (node == null) return string.Empty;

            var parts = new List<string>();
            var current = node.Parent; // start at parent to exclude self

            // Walk up until we reach the site-level / virtual root
            while (current != null && !current.HideCheckbox)
            {
                if (!string.IsNullOrWhiteSpace(current.Title) && current.Title != "Loading...")
                    parts.Insert(0, current.Title.Trim('/'));

                current = current.Parent;
            }

            if (parts.Count == 0) return string.Empty;

            return string.Join("/", parts);
        }

        // Parent Path: only the immediate folder above: parentPath > folderName > filename
        private string BuildNodePathsParent(SelectableFolderNode node)
        {
            if (node?.Parent == null)
                return string.Empty;

            // If the parent is a virtual root (HideCheckbox), no real folder to report
            if (node.Parent.HideCheckbox)
                return string.Empty;

            if (!string.IsNullOrWhiteSpace(node.Parent.Title) && node.Parent.Title != "Loading...")
                return node.Parent.Title.Trim('/');

            return string.Empty;
        }

        private void SetChildren(SelectableFolderNode node, bool value)
        {
            foreach (var child in node.Children)
            {
                child.IsChecked = value;
                SetChildren(child, value);
            }
        }

        private void UpdateParentCheckState(SelectableFolderNode node)
        {
            if (node?.Parent == null)
                return;

            var parent = node.Parent;

            if (parent.HideCheckbox)
                return;

            bool allChildrenChecked = parent.Children.All(x => x.IsChecked);

            parent.IsChecked = allChildrenChecked;

            UpdateParentCheckState(parent);
        }

        /// <summary>
        /// Subscribes to the drive's property changes and loads the drive's top-level items the
        /// first time it is expanded. It uses the token captured when the drives were fetched.
        /// Folder children get a placeholder and their own expand handler, so the tree loads one
        /// level per expansion.
        /// </summary>
        private void AttachDriveExpandHandler(
            SelectableFolderNode driveNode,
            string token,
            string siteId,
            string driveId)
        {
            driveNode.PropertyChanged += async (s, e) =>
            {
                if (e.PropertyName != nameof(SelectableFolderNode.IsExpanded))
                    return;
                // Collapses and drives that are already loaded are ignored. IsLoaded is set only
                // after the request succeeds, so a failed load is retried on the next expansion.
                if (!driveNode.IsExpanded || driveNode.IsLoaded)
                    return;

                try
                {
                    var sitesOps = new SitesOperations();
                    var rootfolder = await sitesOps.GetDriveRootFolderAsync(token, siteId, driveId);

                    driveNode.IsLoaded = true;
                    // Clear ALL children (removes loading placeholder + any stale data)
                    Application.Current.Dispatcher.Invoke(() => driveNode.Children.Clear());

                    foreach (var child in rootfolder)
                    {
                        var childNode = new SelectableFolderNode(child.Name, child.Id, child.IsFolder)
                        {
                            SiteId = siteId,
                            DriveId = driveId,
                            Parent = driveNode,
                            IsChecked = driveNode.IsChecked,
                            HideCheckbox = false
                        };

                        if (child.IsFolder)
                        {
                            childNode.Children.Add(new SelectableFolderNode("Loading...") { HideCheckbox = true });
                            AttachFolderExpandHandler(childNode, token, siteId, driveId);
                        }

                        AttachNode(childNode);

                        // The node is wired up before it is added, so a check made right after it
                        // appears is recorded.
                        Application.Current.Dispatcher.Invoke(() => driveNode.Children.Add(childNode));
                    }

                    UpdateSummary();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "solrevo Office 356 Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
        }

        /// <summary>
        /// Subscribes the node and all its current children to IsChecked changes. Children added
        /// later are not covered by this call, so the expand handlers call it for each new node.
        /// </summary>
        private void AttachNode(SelectableFolderNode node)
        {
            node.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(SelectableFolderNode.IsChecked))
                {
                // Selection changed → rebuild SitesList + registry
                OnNodeChecked(node);
            }
            };

            foreach (var child in node.Children)
            {
                AttachNode(child);
            }
        }

        /// <summary>
        /// Works like the drive handler but asks for the folder's items by its Id, with an empty
        /// folder path. It also records ParentFolderId on each child. New folder children get this
        /// same handler, so expansion can go to any depth.
        /// </summary>
        private void AttachFolderExpandHandler(
            SelectableFolderNode folderNode,
            string token,
            string siteId,
            string driveId)
        {
            folderNode.PropertyChanged += async (s, e) =>
            {
                if (e.PropertyName != nameof(SelectableFolderNode.IsExpanded))
                    return;
                if (!folderNode.IsExpanded || folderNode.IsLoaded)
                    return;

                try
                {
                    var sitesOps = new SitesOperations();
                    string folderPath = string.Empty;
                    var children = await sitesOps.GetSharePointItemsAsync(
                        token, siteId, driveId, folderNode.Id, folderPath);

                    folderNode.IsLoaded = true;
                    // This runs only after the request succeeds. On failure, the placeholder stays
                    // and IsLoaded stays false.
                    Application.Current.Dispatcher.Invoke(() => folderNode.Children.Clear());

                    foreach (var child in children)
                    {
                        var childNode = new SelectableFolderNode(child.Name, child.Id, child.IsFolder)
                        {
                            SiteId = siteId,
                            DriveId = driveId,
                            ParentFolderId = folderNode.Id,
                            Parent = folderNode,
                            IsChecked = folderNode.IsChecked,
                            HideCheckbox = false
                        };

                        if (child.IsFolder)
                        {
                            childNode.Children.Add(new SelectableFolderNode("Loading...") { HideCheckbox = true });
                            AttachFolderExpandHandler(childNode, token, siteId, driveId);
                        }

                        AttachNode(childNode);

                        Application.Current.Dispatcher.Invoke(() => folderNode.Children.Add(childNode));
                    }

                    UpdateSummary();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "solrevo Office 356 Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
        }

        /// <summary>
        /// Rebuilds the four summary rows inside Dispatcher.Invoke, so it can be called from
        /// background continuations. Invoke blocks the caller until the rows are replaced. The site
        /// count is the number of sites whose IsSelected is set.
        /// </summary>
        private void UpdateSummary()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
            SummaryRows.Clear();
            SummaryRows.Add(new SelectionSummaryRow("Selected Source", "SharePoint", "\uE958"));
            SummaryRows.Add(new SelectionSummaryRow("Selected Sites", Sites.Count(x => x.IsSelected).ToString(), "\uE8F4"));
            SummaryRows.Add(new SelectionSummaryRow("Selected Folders", FolderNodes.Count.ToString(), "\uE8B7"));
            SummaryRows.Add(new SelectionSummaryRow("Root Folders Selected", FolderNodes.Count(x => x.IsChecked).ToString(), "\uE8B7"));
            });
        }

        /// <summary>
        /// Empties the summary, the site list and the tree on the UI thread.
        /// </summary>
        public void reset()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SummaryRows.Clear();
                Sites.Clear();
                HierarchyNodes.Clear();
            });
        }

        /// <summary>
        /// Reads the current job again, gets a token synchronously on the calling thread, then
        /// reads the tenant's sites. Without a source credential, nothing is loaded. A site-read
        /// error clears the view through reset. The first site becomes SelectedSite, and its setter
        /// refreshes the active flags and the summary.
        /// </summary>
        private async Task LoadSites()
        {
            try
            {
                string? error = "";

                // get current job/context
                m_objJob = CJobConfig.jobDetails;

                if (m_objJob?.SourceCredential != null)
                {
                    logger = new LogGenerator("migration", m_objJob.Id);

                    var tokenHandler = new TokkenHandler(
                        m_objJob.SourceCredential.TenantId,
                        m_objJob.SourceCredential.ClientId,
                        m_objJob.SourceCredential.ClientSecret
                    );

                    // Only the error text is checked here. An empty token with no error still goes
                    // on to GetSites.
                    var token = tokenHandler.GetToken(ref error);
                    if (!string.IsNullOrEmpty(error))
                    {
                        logger.WriteLog($"Token Error: {error}");
                        return;
                    }

                    var sitesOps = new SitesOperations();
                    List<SitesOperations.SiteInfo> siteData = sitesOps.GetSites(token, ref error, logger);

                    if (!string.IsNullOrEmpty(error))
                    {
                        siteData?.Clear();
                        this.reset();
                        return;
                    }

                    // Each site starts unselected, with initials from its name and a color picked
                    // at random from a fixed set.
                    var mappedSites = await Task.Run(() =>
                        siteData?.Select(item => new SharePointSiteOption(
                            GetInitials(item.Name),
                            item.Name,
                            item.Id,
                            item.WebUrl,
                            false,
                            GetRandomColor()
                        )).ToList() ?? new List<SharePointSiteOption>()
                    );

                    // Assigning a new collection raises Sites, so bound lists switch to it.
                    Sites = new ObservableCollection<SharePointSiteOption>(mappedSites);
                    if (Sites.Count > 0)
                    {
                        SelectedSite = Sites[0];
                    }
                    UpdateSummary();

                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"LoadSites Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// "Human Resources" gives "HR" and "Finance" gives "F". Repeated spaces are skipped by
        /// RemoveEmptyEntries. A null or blank name gives "SP". With three or more words, only the
        /// first two are used.
        /// </summary>
        private string GetInitials(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "SP";
            var split = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return split.Length == 1 ? split[0][..1].ToUpper() : $"{split[0][0]}{split[1][0]}".ToUpper();
        }

        private string _siteSearchText = string.Empty;
        public string SiteSearchText
        {
            get => _siteSearchText;
            set
            {
                if (_siteSearchText != value)
                {
                    _siteSearchText = value;
                    OnPropertyChanged(nameof(SiteSearchText));
                    // Filtering runs on every change of the text.
                    ApplySiteSearchFilter(_siteSearchText);
                }
            }
        }

        /// <summary>
        /// A case-insensitive substring match on the trimmed query. For example, "fin " matches
        /// "Finance". A blank query shows every site. With a query, sites with a null Name are
        /// hidden.
        /// </summary>
        private void ApplySiteSearchFilter(string query)
        {
            if (Sites == null) return;

            if (string.IsNullOrWhiteSpace(query))
            {
                foreach (var site in Sites)
                    site.IsVisible = true;
                return;
            }

            var q = query.ToLower().Trim();
            foreach (var site in Sites)
            {
                site.IsVisible = site.Name != null && site.Name.ToLower().Contains(q);
            }
        }

        private bool _isAllSitesSelected;
        public bool IsAllSitesSelected
        {
            get => _isAllSitesSelected;
            set
            {
                if (_isAllSitesSelected != value)
                {
                    _isAllSitesSelected = value;
                    OnPropertyChanged(nameof(IsAllSitesSelected));
                    // Runs only on a real change, so setting the same value twice does not select
                    // every site again.
                    ToggleSelectAllSites(_isAllSitesSelected);
                }
            }
        }

        /// <summary>
        /// Acts only on visible sites whose state differs, so under a search filter, select-all
        /// affects just the matches. Each selected site goes through SelectSite, which starts its
        /// own drive fetch.
        /// </summary>
        private void ToggleSelectAllSites(bool isSelected)
        {
            if (Sites == null) return;

            foreach (var site in Sites)
            {
                if (site.IsVisible && site.IsSelected != isSelected)
                {
                    site.IsSelected = isSelected;
                    SelectSite(site);
                }
            }
            UpdateSummary();
        }

        /// <summary>
        /// Creates a new Random on each call and picks one of the seven entries.
        /// </summary>
        private string GetRandomColor()
        {
            string[] Colorcollections = new string[] {"#008C99", "#4B7BA7", "#0891B2", "#6D4EB3", "#6B514E", "#E67E22", "#16A085"};
            Random r = new Random();
            return Colorcollections[r.Next(Colorcollections.Length)];
        }

        /// <summary>
        /// The tree's top-level collection of site roots. siteNodeMap holds the same node objects,
        /// and RemoveSiteNode removes roots from this collection by reference.
        /// </summary>
        private ObservableCollection<SelectableFolderNode> hierarchyNodes = new ObservableCollection<SelectableFolderNode>();
        public ObservableCollection<SelectableFolderNode> HierarchyNodes
        {
            get => hierarchyNodes;
            set
            {
                hierarchyNodes = value;
                OnPropertyChanged(nameof(HierarchyNodes));
            }
        }                                                           
    }
}
