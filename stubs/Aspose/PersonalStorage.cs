// Stand-in for Aspose.Email.Storage.Pst (paid; not used). PLAIN STAND-IN: this is NOT an
// Outlook PST. No served package writes PST, so PersonalStorage writes a ZIP container
// (System.IO.Compression) in which every folder is a directory and every item a file:
//   mail (MapiMessage)       -> .msg through MsgKit's Email
//   contacts (MapiContact)   -> .msg through MsgKit's Contact
//   appointments (MapiCalendar) -> .msg through MsgKit's Appointment (recurrence kept as text only)
//   tasks (MapiTask)         -> .msg through MsgKit's Task
// The entry "_storage.json" keeps what the file names cannot: the store's display name and,
// per folder, its display name and container class. A file can be opened again (FromFile),
// shows the same folders and takes more items; new items are written as they are added and the
// file is complete once the storage is disposed.
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    /// <summary>PST file format version; both write the same stand-in container.</summary>
    public enum FileFormatVersion
    {
        Ansi = 0,
        Unicode = 1
    }

    /// <summary>
    /// Sensitivity of an item. <see cref="Confidential"/> is the same value as
    /// <see cref="CompanyConfidential"/>; the callers use both names.
    /// </summary>
    public enum MapiSensitivity
    {
        None = 0,
        Personal = 1,
        Private = 2,
        CompanyConfidential = 3,
        Confidential = 3
    }

    /// <summary>The message store of a <see cref="PersonalStorage"/>.</summary>
    public sealed class MessageStore
    {
        private readonly PersonalStorage owner;

        internal MessageStore(PersonalStorage owner)
        {
            this.owner = owner;
        }

        /// <summary>Renames the store (kept in the container's metadata).</summary>
        public void ChangeDisplayName(string newName)
        {
            owner.StoreDisplayName = newName ?? string.Empty;
        }
    }

    /// <summary>MAPI properties of a folder; PR_DISPLAY_NAME_W renames the folder.</summary>
    public sealed class MapiPropertyCollection
    {
        private readonly FolderInfo folder;

        private readonly Dictionary<long, MapiProperty> values = new Dictionary<long, MapiProperty>();

        internal MapiPropertyCollection(FolderInfo folder)
        {
            this.folder = folder;
        }

        /// <summary>Gets a property set before (or null); setting the display name tag renames the folder.</summary>
        public MapiProperty this[long tag]
        {
            get => values.TryGetValue(tag, out MapiProperty value) ? value : null;
            set
            {
                values[tag] = value;
                if (tag == MapiPropertyTag.PR_DISPLAY_NAME_W && value != null)
                {
                    folder.Rename(Encoding.Unicode.GetString(value.Data).TrimEnd('\0'));
                }
            }
        }
    }

    /// <summary>A folder of a <see cref="PersonalStorage"/>: a directory in the container.</summary>
    public sealed class FolderInfo
    {
        private readonly PersonalStorage storage;

        private readonly List<FolderInfo> subFolders = new List<FolderInfo>();

        internal FolderInfo(PersonalStorage storage, string entryPath, string displayName, string containerClass)
        {
            this.storage = storage;
            EntryPath = entryPath;
            DisplayName = displayName;
            ContainerClass = containerClass;
            Properties = new MapiPropertyCollection(this);
        }

        /// <summary>The folder's name.</summary>
        public string DisplayName { get; private set; }

        /// <summary>What the folder holds: IPF.Note, IPF.Contact, IPF.Appointment, IPF.Task.</summary>
        public string ContainerClass { get; private set; }

        /// <summary>The folder's MAPI properties.</summary>
        public MapiPropertyCollection Properties { get; }

        /// <summary>The directory of the folder inside the ZIP ("" for the root, else ending in '/').</summary>
        internal string EntryPath { get; }

        internal List<FolderInfo> SubFolderList => subFolders;

        /// <summary>The subfolder with this name (case-insensitive), or null.</summary>
        public FolderInfo GetSubFolder(string name)
        {
            return GetSubFolder(name, true);
        }

        /// <summary>The subfolder with this name, or null.</summary>
        public FolderInfo GetSubFolder(string name, bool ignoreCase)
        {
            StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return subFolders.FirstOrDefault(f => string.Equals(f.DisplayName, name, comparison));
        }

        /// <summary>The direct subfolders.</summary>
        public IEnumerable<FolderInfo> GetSubFolders()
        {
            return subFolders.ToList();
        }

        /// <summary>Adds a mail folder; throws <see cref="InvalidOperationException"/> if the name is taken.</summary>
        public FolderInfo AddSubFolder(string name)
        {
            return AddSubFolder(name, "IPF.Note");
        }

        /// <summary>
        /// Adds a folder. With <paramref name="createHierarchy"/>, <paramref name="name"/> is a
        /// path separated by '\': missing folders on the way are made and existing ones reused.
        /// </summary>
        public FolderInfo AddSubFolder(string name, bool createHierarchy)
        {
            if (!createHierarchy)
            {
                return AddSubFolder(name);
            }

            FolderInfo current = this;
            foreach (string part in (name ?? string.Empty).Split('\\').Where(p => p.Length > 0))
            {
                current = current.GetSubFolder(part, true) ?? current.AddSubFolder(part);
            }

            return current;
        }

        /// <summary>Adds a folder with a container class; throws <see cref="InvalidOperationException"/> if the name is taken.</summary>
        public FolderInfo AddSubFolder(string name, string containerClass)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A folder name is required.", nameof(name));
            }

            if (GetSubFolder(name, true) != null)
            {
                throw new InvalidOperationException("A folder named '" + name + "' already exists in '" + DisplayName + "'.");
            }

            FolderInfo folder = storage.CreateFolder(this, name, containerClass);
            subFolders.Add(folder);
            return folder;
        }

        /// <summary>Changes what the folder holds (e.g. IPF.Contact).</summary>
        public void ChangeContainerClass(string containerClass)
        {
            storage.EnsureWritable();
            ContainerClass = containerClass;
        }

        /// <summary>Stores a mail message as .msg in this folder; returns its entry name.</summary>
        public string AddMessage(MapiMessage message)
        {
            return AddMapiMessageItem(message);
        }

        /// <summary>Stores a contact, appointment, task or message in this folder; returns its entry name.</summary>
        public string AddMapiMessageItem(IMapiMessageItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            if (!(item is MapiMessageItemBase stored))
            {
                throw new ArgumentException("Unsupported item type " + item.GetType().Name + ".", nameof(item));
            }

            return storage.AddItem(this, stored);
        }

        internal void Rename(string name)
        {
            storage.EnsureWritable();
            DisplayName = name;
        }

        internal void SetContainerClass(string containerClass)
        {
            ContainerClass = containerClass;
        }

        internal void SetDisplayName(string name)
        {
            DisplayName = name;
        }
    }

    /// <summary>
    /// The stand-in PST: a ZIP container of folders and .msg items (see the top of this file).
    /// </summary>
    public sealed class PersonalStorage : IDisposable
    {
        private const string MetadataEntry = "_storage.json";

        private readonly object sync = new object();

        private readonly string path;

        private readonly string tempPath;

        private readonly bool writable;

        private readonly HashSet<string> entryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private FileStream stream;

        private ZipArchive archive;

        private bool disposed;

        private PersonalStorage(string path, string tempPath, bool writable)
        {
            this.path = path;
            this.tempPath = tempPath;
            this.writable = writable;
            Store = new MessageStore(this);
            RootFolder = new FolderInfo(this, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>The message store (its display name).</summary>
        public MessageStore Store { get; }

        /// <summary>The root folder of the folder tree.</summary>
        public FolderInfo RootFolder { get; }

        internal string StoreDisplayName { get; set; } = string.Empty;

        /// <summary>Creates a new, empty storage file (an existing file is replaced).</summary>
        public static PersonalStorage Create(string fileName, FileFormatVersion version)
        {
            string target = StandInPath.Normalize(fileName);
            var storage = new PersonalStorage(target, null, true);
            storage.stream = new FileStream(target, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            storage.archive = new ZipArchive(storage.stream, ZipArchiveMode.Create, leaveOpen: false, entryNameEncoding: Encoding.UTF8);
            return storage;
        }

        /// <summary>Opens an existing storage file to read and add to it.</summary>
        public static PersonalStorage FromFile(string fileName)
        {
            return FromFile(fileName, true);
        }

        /// <summary>
        /// Opens an existing storage file. When <paramref name="writable"/>, new folders and items
        /// can be added: the content is copied into a new container beside the file, which
        /// replaces the file on <see cref="Dispose"/>.
        /// </summary>
        public static PersonalStorage FromFile(string fileName, bool writable)
        {
            string source = StandInPath.Normalize(fileName);
            if (!File.Exists(source))
            {
                throw new FileNotFoundException("Storage file not found.", source);
            }

            string temp = writable ? source + "." + Guid.NewGuid().ToString("N") + ".tmp" : null;
            var storage = new PersonalStorage(source, temp, writable);
            try
            {
                using (ZipArchive existing = ZipFile.OpenRead(source))
                {
                    if (writable)
                    {
                        storage.stream = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                        storage.archive = new ZipArchive(storage.stream, ZipArchiveMode.Create, leaveOpen: false, entryNameEncoding: Encoding.UTF8);
                    }

                    storage.LoadFrom(existing);
                }
            }
            catch
            {
                // The original file stays as it was; the half-made copy is removed.
                storage.archive?.Dispose();
                storage.stream?.Dispose();
                if (temp != null && File.Exists(temp))
                {
                    File.Delete(temp);
                }

                throw;
            }

            return storage;
        }

        /// <summary>Writes the metadata and closes the file (a reopened file is then replaced).</summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                if (archive == null)
                {
                    return;
                }

                try
                {
                    WriteMetadata();
                }
                finally
                {
                    archive.Dispose();
                    archive = null;
                    stream = null;
                }

                if (tempPath != null)
                {
                    File.Move(tempPath, path, overwrite: true);
                }
            }
        }

        internal void EnsureWritable()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(PersonalStorage));
            }

            if (!writable)
            {
                throw new InvalidOperationException("The storage was opened read-only.");
            }
        }

        /// <summary>Makes the folder object and its directory entry (name made unique among siblings).</summary>
        internal FolderInfo CreateFolder(FolderInfo parent, string displayName, string containerClass)
        {
            lock (sync)
            {
                EnsureWritable();
                string stem = parent.EntryPath + SafeName.Make(displayName, "Folder");
                string entryPath = stem + "/";
                for (int i = 2; entryNames.Contains(entryPath); i++)
                {
                    entryPath = stem + " (" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")/";
                }

                archive.CreateEntry(entryPath);
                entryNames.Add(entryPath);
                return new FolderInfo(this, entryPath, displayName, containerClass);
            }
        }

        /// <summary>Writes one item into the folder's directory; returns the entry name.</summary>
        internal string AddItem(FolderInfo folder, MapiMessageItemBase item)
        {
            // The item is rendered first so that a failing item leaves no empty entry behind.
            byte[] data;
            using (var buffer = new MemoryStream())
            {
                item.WriteStored(buffer);
                data = buffer.ToArray();
            }

            lock (sync)
            {
                EnsureWritable();
                string stem = folder.EntryPath + SafeName.Make(item.StoredName, "Item", 60);
                string extension = item.StoredExtension;
                string entryName = stem + extension;
                for (int i = 2; entryNames.Contains(entryName); i++)
                {
                    entryName = stem + " (" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")" + extension;
                }

                ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
                using (Stream output = entry.Open())
                {
                    output.Write(data, 0, data.Length);
                }

                entryNames.Add(entryName);
                return entryName;
            }
        }

        /// <summary>Reads the folders (and copies every entry when writable) from an existing container.</summary>
        private void LoadFrom(ZipArchive existing)
        {
            StorageMetadata metadata = null;
            ZipArchiveEntry metadataEntry = existing.GetEntry(MetadataEntry);
            if (metadataEntry != null)
            {
                using (Stream input = metadataEntry.Open())
                {
                    metadata = JsonSerializer.Deserialize<StorageMetadata>(input);
                }
            }

            metadata = metadata ?? new StorageMetadata();
            StoreDisplayName = metadata.StoreDisplayName ?? string.Empty;
            RootFolder.SetDisplayName(metadata.RootDisplayName ?? string.Empty);

            var folders = new Dictionary<string, FolderInfo>(StringComparer.OrdinalIgnoreCase) { [string.Empty] = RootFolder };
            var known = (metadata.Folders ?? new List<FolderMetadata>())
                .Where(f => !string.IsNullOrEmpty(f.Path))
                .GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Folders are made in the order the metadata lists them, then any directory found
            // only in the entries (e.g. a container written by other tools).
            IEnumerable<string> folderPaths = known.Keys
                .Concat(existing.Entries.Select(e => e.FullName).SelectMany(DirectoriesOf))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p.Count(c => c == '/'));
            foreach (string folderPath in folderPaths)
            {
                EnsureFolder(folderPath, folders, known);
            }

            foreach (ZipArchiveEntry entry in existing.Entries)
            {
                if (entry.FullName.Equals(MetadataEntry, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                entryNames.Add(entry.FullName);
                if (archive != null)
                {
                    ZipArchiveEntry copy = archive.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                    copy.LastWriteTime = entry.LastWriteTime;
                    using (Stream input = entry.Open())
                    using (Stream output = copy.Open())
                    {
                        input.CopyTo(output);
                    }
                }
            }

            // Folders known only from the metadata (no entry in the file) get their directory entry.
            if (archive != null)
            {
                foreach (string folderPath in folders.Keys.Where(k => k.Length > 0 && !entryNames.Contains(k)).ToList())
                {
                    archive.CreateEntry(folderPath);
                    entryNames.Add(folderPath);
                }
            }
        }

        private FolderInfo EnsureFolder(string folderPath, Dictionary<string, FolderInfo> folders, Dictionary<string, FolderMetadata> known)
        {
            if (folders.TryGetValue(folderPath, out FolderInfo found))
            {
                return found;
            }

            string trimmed = folderPath.TrimEnd('/');
            int slash = trimmed.LastIndexOf('/');
            string parentPath = slash < 0 ? string.Empty : trimmed.Substring(0, slash + 1);
            FolderInfo parent = EnsureFolder(parentPath, folders, known);

            known.TryGetValue(folderPath, out FolderMetadata data);
            string displayName = data?.DisplayName ?? trimmed.Substring(slash + 1);
            var folder = new FolderInfo(this, folderPath, displayName, data?.ContainerClass ?? "IPF.Note");
            parent.SubFolderList.Add(folder);
            folders[folderPath] = folder;
            return folder;
        }

        private static IEnumerable<string> DirectoriesOf(string entryName)
        {
            int index = entryName.IndexOf('/');
            while (index >= 0)
            {
                yield return entryName.Substring(0, index + 1);
                index = entryName.IndexOf('/', index + 1);
            }
        }

        private void WriteMetadata()
        {
            var metadata = new StorageMetadata
            {
                StoreDisplayName = StoreDisplayName,
                RootDisplayName = RootFolder.DisplayName,
                Folders = new List<FolderMetadata>()
            };

            var pending = new Queue<FolderInfo>(RootFolder.SubFolderList);
            while (pending.Count > 0)
            {
                FolderInfo folder = pending.Dequeue();
                metadata.Folders.Add(new FolderMetadata
                {
                    Path = folder.EntryPath,
                    DisplayName = folder.DisplayName,
                    ContainerClass = folder.ContainerClass
                });
                foreach (FolderInfo child in folder.SubFolderList)
                {
                    pending.Enqueue(child);
                }
            }

            ZipArchiveEntry entry = archive.CreateEntry(MetadataEntry, CompressionLevel.Optimal);
            using (Stream output = entry.Open())
            {
                JsonSerializer.Serialize(output, metadata, new JsonSerializerOptions { WriteIndented = true });
            }
        }

        /// <summary>Content of the metadata entry.</summary>
        private sealed class StorageMetadata
        {
            public string StoreDisplayName { get; set; }

            public string RootDisplayName { get; set; }

            public List<FolderMetadata> Folders { get; set; }
        }

        /// <summary>One folder in the metadata entry.</summary>
        private sealed class FolderMetadata
        {
            public string Path { get; set; }

            public string DisplayName { get; set; }

            public string ContainerClass { get; set; }
        }
    }
}
