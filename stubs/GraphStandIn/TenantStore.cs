// Reads the stand-in's data folder (see the format at the top of Program.cs). Nothing is kept
// between requests except a small cache of parsed .eml headers keyed by path, size and time, so a
// file added, changed or removed shows up on the next request.

using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GraphStandIn
{
    /// <summary>
    /// Thrown when a data file cannot be read; answered as a Graph-style 500 naming the file.
    /// </summary>
    internal sealed class DataFileException : Exception
    {
        public DataFileException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// One user of users.json, with the folder that holds the user's mail, contacts, calendar,
    /// To Do lists and drive.
    /// </summary>
    internal sealed class UserEntry
    {
        public string Id { get; set; }
        public string Upn { get; set; }
        public string Mail { get; set; }
        public string DisplayName { get; set; }
        public string Folder { get; set; }
        public JsonObject Json { get; set; }
    }

    /// <summary>
    /// A mail folder: a directory under users/&lt;upn&gt;/mail/.
    /// </summary>
    internal sealed class MailFolderEntry
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string DisplayName { get; set; }
        public string RelPath { get; set; }
        public string FullPath { get; set; }
    }

    /// <summary>
    /// A message: one .eml file, with the header fields the listing shows.
    /// </summary>
    internal sealed class MessageEntry
    {
        public string Id { get; set; }
        public string FolderId { get; set; }
        public string FullPath { get; set; }
        public long Size { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset Modified { get; set; }
        public string Subject { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string MessageIdHeader { get; set; }
        public bool HasAttachments { get; set; }
    }

    /// <summary>
    /// A container of JSON items (contact folder, calendar, To Do list) read from a user's JSON file.
    /// </summary>
    internal sealed class ItemContainer
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string DisplayName { get; set; }
        public JsonObject Json { get; set; }
        public List<JsonObject> Items { get; } = new List<JsonObject>();
        public List<ItemContainer> Children { get; } = new List<ItemContainer>();
    }

    /// <summary>
    /// A drive: a user's OneDrive (users/&lt;upn&gt;/drive/) or a site's document library
    /// (sites/&lt;name&gt;/&lt;library&gt;/).
    /// </summary>
    internal sealed class DriveEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DriveType { get; set; }
        public string RootPath { get; set; }
        public string WebUrl { get; set; }
        public string OwnerName { get; set; }
        public string OwnerId { get; set; }
    }

    /// <summary>
    /// A drive item: a file or a directory below a drive's root directory.
    /// </summary>
    internal sealed class DriveItemEntry
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Name { get; set; }
        public string RelPath { get; set; }
        public string FullPath { get; set; }
        public bool IsFolder { get; set; }
        public bool IsRoot { get; set; }
    }

    /// <summary>
    /// One SharePoint site of sites.json, whose document libraries are the directories under
    /// sites/&lt;name&gt;/.
    /// </summary>
    internal sealed class SiteEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string WebUrl { get; set; }
        public string Folder { get; set; }
        public JsonObject Json { get; set; }
    }

    /// <summary>
    /// Reads the data folder on each call, so that edits between two requests are seen.
    /// </summary>
    internal sealed class TenantStore
    {
        private static readonly JsonDocumentOptions s_jsonOptions = new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        };

        /// <summary>
        /// Well-known mail folder names Graph accepts in place of a folder id.
        /// </summary>
        private static readonly Dictionary<string, string> s_wellKnownMail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["inbox"] = "Inbox",
            ["archive"] = "Archive",
            ["drafts"] = "Drafts",
            ["sentitems"] = "Sent Items",
            ["deleteditems"] = "Deleted Items",
            ["junkemail"] = "Junk Email",
            ["outbox"] = "Outbox"
        };

        private readonly ConcurrentDictionary<string, (DateTime Time, long Length, MessageEntry Entry)> m_headerCache =
            new ConcurrentDictionary<string, (DateTime, long, MessageEntry)>(StringComparer.Ordinal);

        public TenantStore(string root)
        {
            Root = Path.GetFullPath(root);
        }

        /// <summary>
        /// The data folder's absolute path.
        /// </summary>
        public string Root { get; }

        // ------------------------------------------------------------------ ids and small helpers

        /// <summary>
        /// A stable id: prefix plus hex of SHA-256 over the parts, so the same file or entry gets the
        /// same id after a restart.
        /// </summary>
        public static string MakeId(string prefix, int hexLength, params string[] parts)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\u001f", parts)));
            return prefix + Convert.ToHexString(hash).Substring(0, hexLength).ToLowerInvariant();
        }

        /// <summary>
        /// A stable GUID derived from the parts (for users and sites without an id of their own).
        /// </summary>
        public static string MakeGuid(params string[] parts)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\u001f", parts)));
            return new Guid(hash.AsSpan(0, 16)).ToString();
        }

        /// <summary>
        /// Graph's date format: UTC, whole seconds, trailing Z.
        /// </summary>
        public static string FormatDate(DateTimeOffset value)
        {
            return value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whether a file or directory name is hidden from the tenant (dot files).
        /// </summary>
        private static bool IsHidden(string name)
        {
            return name.StartsWith(".", StringComparison.Ordinal);
        }

        /// <summary>
        /// Parses a JSON file (comments and trailing commas allowed); null when it does not exist.
        /// </summary>
        public JsonNode ReadJson(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                return JsonNode.Parse(File.ReadAllText(path), documentOptions: s_jsonOptions);
            }
            catch (Exception ex)
            {
                throw new DataFileException($"Cannot read data file '{Path.GetRelativePath(Root, path)}': {ex.Message}", ex);
            }
        }

        private static string Str(JsonNode node, string name)
        {
            if (node is JsonObject obj && obj.TryGetPropertyValue(name, out JsonNode value) && value is JsonValue v && v.TryGetValue(out string s))
            {
                return s;
            }

            return null;
        }

        // ------------------------------------------------------------------ tenant and users

        /// <summary>
        /// tenant.json, or an empty object when it is absent.
        /// </summary>
        public JsonObject Tenant()
        {
            return ReadJson(Path.Combine(Root, "tenant.json")) as JsonObject ?? new JsonObject();
        }

        /// <summary>
        /// The tenant id of tenant.json, or a fixed GUID when none is given.
        /// </summary>
        public string TenantId()
        {
            return Str(Tenant(), "tenantId") ?? "00000000-0000-4000-8000-000000000000";
        }

        /// <summary>
        /// The domains: tenant.json's "domains" if present, otherwise one per user domain (the first
        /// one default).
        /// </summary>
        public List<JsonObject> Domains()
        {
            var result = new List<JsonObject>();
            if (Tenant()["domains"] is JsonArray given)
            {
                foreach (JsonNode d in given)
                {
                    if (d is JsonObject o)
                    {
                        result.Add((JsonObject)o.DeepClone());
                    }
                    else if (d is JsonValue v && v.TryGetValue(out string name))
                    {
                        result.Add(new JsonObject { ["id"] = name });
                    }
                }
            }
            else
            {
                foreach (UserEntry u in Users())
                {
                    int at = u.Upn.IndexOf('@');
                    string name = at >= 0 ? u.Upn.Substring(at + 1) : null;
                    if (name != null && !result.Any(x => string.Equals(Str(x, "id"), name, StringComparison.OrdinalIgnoreCase)))
                    {
                        result.Add(new JsonObject { ["id"] = name });
                    }
                }
            }

            for (int i = 0; i < result.Count; i++)
            {
                JsonObject d = result[i];
                d["isDefault"] ??= i == 0 && !result.Any(x => x["isDefault"] is JsonValue b && b.TryGetValue(out bool t) && t);
                d["isInitial"] ??= (Str(d, "id") ?? "").EndsWith(".onmicrosoft.com", StringComparison.OrdinalIgnoreCase);
                // Every domain reads as verified and Managed unless tenant.json says otherwise. In
                // Graph these fields report each domain's actual state.
                d["isVerified"] ??= true;
                d["authenticationType"] ??= "Managed";
                d["supportedServices"] ??= new JsonArray("Email", "OfficeCommunicationsOnline");
            }

            return result;
        }

        /// <summary>
        /// The users of users.json (an array of Graph user objects; userPrincipalName required).
        /// </summary>
        public List<UserEntry> Users()
        {
            var result = new List<UserEntry>();
            JsonNode node = ReadJson(Path.Combine(Root, "users.json"));
            JsonArray array = node as JsonArray ?? (node as JsonObject)?["value"] as JsonArray;
            if (array == null)
            {
                return result;
            }

            foreach (JsonNode n in array)
            {
                if (n is not JsonObject o)
                {
                    continue;
                }

                JsonObject json = (JsonObject)o.DeepClone();
                string upn = Str(json, "userPrincipalName") ?? Str(json, "mail");
                if (string.IsNullOrEmpty(upn))
                {
                    continue;
                }

                json["userPrincipalName"] = upn;
                json["id"] = Str(json, "id") ?? MakeGuid("user", upn.ToLowerInvariant());
                json["mail"] ??= upn;
                json["displayName"] ??= upn.Split('@')[0];
                json["accountEnabled"] ??= true;
                result.Add(new UserEntry
                {
                    Id = Str(json, "id"),
                    Upn = upn,
                    Mail = Str(json, "mail"),
                    DisplayName = Str(json, "displayName"),
                    Folder = Path.Combine(Root, "users", upn),
                    Json = json
                });
            }

            return result;
        }

        /// <summary>
        /// Finds a user by id, userPrincipalName or mail, ignoring case; null when none matches.
        /// </summary>
        public UserEntry FindUser(string key)
        {
            return Users().FirstOrDefault(u =>
                string.Equals(u.Id, key, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(u.Upn, key, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(u.Mail, key, StringComparison.OrdinalIgnoreCase));
        }

        // ------------------------------------------------------------------ mail

        private static string MailRoot(UserEntry user)
        {
            return Path.Combine(user.Folder, "mail");
        }

        /// <summary>
        /// The id of the invisible root above the top-level mail folders.
        /// </summary>
        public static string MailRootId(UserEntry user)
        {
            return MakeId("mf-", 32, user.Upn.ToLowerInvariant(), "");
        }

        private MailFolderEntry MakeMailFolder(UserEntry user, string fullPath)
        {
            string rel = Path.GetRelativePath(MailRoot(user), fullPath).Replace('\\', '/');
            string parentRel = rel.Contains('/') ? rel.Substring(0, rel.LastIndexOf('/')) : "";
            return new MailFolderEntry
            {
                Id = MakeId("mf-", 32, user.Upn.ToLowerInvariant(), rel),
                ParentId = MakeId("mf-", 32, user.Upn.ToLowerInvariant(), parentRel),
                DisplayName = Path.GetFileName(fullPath),
                RelPath = rel,
                FullPath = fullPath
            };
        }

        /// <summary>
        /// The direct sub-folders of a mail folder (null parent: the top-level folders), by name.
        /// </summary>
        public List<MailFolderEntry> MailFolders(UserEntry user, MailFolderEntry parent)
        {
            string dir = parent?.FullPath ?? MailRoot(user);
            if (!Directory.Exists(dir))
            {
                return new List<MailFolderEntry>();
            }

            return Directory.GetDirectories(dir)
                .Where(d => !IsHidden(Path.GetFileName(d)))
                .OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)
                .Select(d => MakeMailFolder(user, d))
                .ToList();
        }

        /// <summary>
        /// Finds a mail folder by id, by well-known name (inbox, archive, sentitems ...) or by its
        /// top-level display name.
        /// </summary>
        public MailFolderEntry FindMailFolder(UserEntry user, string key)
        {
            string root = MailRoot(user);
            if (!Directory.Exists(root))
            {
                return null;
            }

            foreach (string dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories))
            {
                MailFolderEntry f = MakeMailFolder(user, dir);
                if (f.Id == key)
                {
                    return f;
                }
            }

            // A well-known name here only finds a top-level directory named like the mapped
            // display name, and a name outside the table, such as msgfolderroot, is taken as a
            // plain display name. Graph resolves a well-known name by the folder's role, whatever
            // its display name is, and it accepts msgfolderroot for the mailbox root.
            string name = s_wellKnownMail.TryGetValue(key, out string known) ? known : key;
            string match = Directory.GetDirectories(root)
                .FirstOrDefault(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase));
            return match == null ? null : MakeMailFolder(user, match);
        }

        /// <summary>
        /// The messages (*.eml) directly in a folder, newest first; all of the user's messages when
        /// folder is null.
        /// </summary>
        public List<MessageEntry> Messages(UserEntry user, MailFolderEntry folder)
        {
            string root = MailRoot(user);
            string dir = folder?.FullPath ?? root;
            if (!Directory.Exists(dir))
            {
                return new List<MessageEntry>();
            }

            SearchOption option = folder == null ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            return Directory.EnumerateFiles(dir, "*.eml", option)
                .Where(f => !IsHidden(Path.GetFileName(f)) && Path.GetDirectoryName(f) != root)
                .Select(f => ReadMessage(user, f))
                .OrderByDescending(m => m.Created)
                .ThenBy(m => m.Id, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Finds a message by id among all of the user's .eml files.
        /// </summary>
        public MessageEntry FindMessage(UserEntry user, string id)
        {
            string root = MailRoot(user);
            if (!Directory.Exists(root))
            {
                return null;
            }

            foreach (string file in Directory.EnumerateFiles(root, "*.eml", SearchOption.AllDirectories))
            {
                if (MessageId(user, file) == id)
                {
                    return ReadMessage(user, file);
                }
            }

            return null;
        }

        private string MessageId(UserEntry user, string file)
        {
            string rel = Path.GetRelativePath(MailRoot(user), file).Replace('\\', '/');
            return MakeId("msg-", 32, user.Upn.ToLowerInvariant(), rel);
        }

        /// <summary>
        /// Reads a message's headers (cached by path, size and write time).
        /// </summary>
        private MessageEntry ReadMessage(UserEntry user, string file)
        {
            var info = new FileInfo(file);
            if (m_headerCache.TryGetValue(file, out var cached) && cached.Time == info.LastWriteTimeUtc && cached.Length == info.Length)
            {
                return cached.Entry;
            }

            Dictionary<string, string> headers = ReadHeaders(file);
            DateTimeOffset modified = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero);
            DateTimeOffset created = headers.TryGetValue("date", out string date) && TryParseMailDate(date, out DateTimeOffset parsed)
                ? parsed
                : modified;
            headers.TryGetValue("content-type", out string contentType);

            var entry = new MessageEntry
            {
                Id = MessageId(user, file),
                FolderId = MakeMailFolder(user, Path.GetDirectoryName(file)).Id,
                FullPath = file,
                Size = info.Length,
                Created = created,
                Modified = modified > created ? modified : created,
                Subject = headers.GetValueOrDefault("subject") ?? "",
                From = headers.GetValueOrDefault("from"),
                To = headers.GetValueOrDefault("to"),
                MessageIdHeader = headers.GetValueOrDefault("message-id"),
                HasAttachments = contentType != null && contentType.TrimStart().StartsWith("multipart/mixed", StringComparison.OrdinalIgnoreCase)
            };
            m_headerCache[file] = (info.LastWriteTimeUtc, info.Length, entry);
            return entry;
        }

        /// <summary>
        /// The header block of an .eml file, unfolded, with lower-case names (first occurrence wins).
        /// </summary>
        private static Dictionary<string, string> ReadHeaders(string file)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string name = null;
            var value = new StringBuilder();
            foreach (string line in File.ReadLines(file, Encoding.Latin1))
            {
                if (line.Length == 0)
                {
                    break;
                }

                if ((line[0] == ' ' || line[0] == '\t') && name != null)
                {
                    value.Append(' ').Append(line.Trim());
                    continue;
                }

                if (name != null)
                {
                    headers.TryAdd(name, value.ToString());
                }

                int colon = line.IndexOf(':');
                name = colon > 0 ? line.Substring(0, colon).Trim().ToLowerInvariant() : null;
                value.Clear().Append(colon > 0 ? line.Substring(colon + 1).Trim() : "");
            }

            if (name != null)
            {
                headers.TryAdd(name, value.ToString());
            }

            return headers;
        }

        /// <summary>
        /// Parses an RFC 5322 date such as "Tue, 05 Mar 2024 09:15:00 +0100 (CET)".
        /// </summary>
        public static bool TryParseMailDate(string text, out DateTimeOffset value)
        {
            string s = text.Trim();
            int paren = s.IndexOf('(');
            if (paren >= 0)
            {
                s = s.Substring(0, paren).Trim();
            }

            int comma = s.IndexOf(',');
            if (comma >= 0)
            {
                s = s.Substring(comma + 1).Trim();
            }

            string[] parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 5)
            {
                string zone = parts[4];
                if ((zone.StartsWith('+') || zone.StartsWith('-')) && zone.Length == 5)
                {
                    parts[4] = zone.Substring(0, 3) + ":" + zone.Substring(3);
                }
                else if (zone is "GMT" or "UT" or "UTC" or "Z")
                {
                    parts[4] = "+00:00";
                }

                string[] formats = { "d MMM yyyy HH:mm:ss zzz", "d MMM yyyy HH:mm zzz" };
                if (DateTimeOffset.TryParseExact(string.Join(' ', parts), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
                {
                    return true;
                }
            }

            return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value);
        }

        // ------------------------------------------------------------------ contacts, calendars, To Do

        /// <summary>
        /// The default contact folder ("Contacts", well-known id "contacts") with the user's contact
        /// folders as its children, from contacts.json: either an array of contacts (all in the
        /// default folder) or {"contacts":[...], "folders":[{"displayName", "contacts", "folders"}]}.
        /// </summary>
        public ItemContainer ContactTree(UserEntry user)
        {
            string file = Path.Combine(user.Folder, "contacts.json");
            JsonNode node = ReadJson(file);
            DateTimeOffset fileTime = FileTime(file);
            string upn = user.Upn.ToLowerInvariant();
            var root = new ItemContainer
            {
                Id = MakeId("cf-", 32, upn, "contacts"),
                ParentId = MakeId("cf-", 32, upn, ""),
                DisplayName = "Contacts",
                Json = new JsonObject()
            };
            if (node is JsonArray flat)
            {
                AddItems(root, flat, "ct-", upn, "Contacts", fileTime, ContactKey);
            }
            else if (node is JsonObject obj)
            {
                AddItems(root, obj["contacts"] as JsonArray, "ct-", upn, "Contacts", fileTime, ContactKey);
                AddContactFolders(root, obj["folders"] as JsonArray ?? obj["childFolders"] as JsonArray, upn, "Contacts", fileTime);
            }

            foreach (JsonObject contact in root.Items)
            {
                contact["parentFolderId"] = root.Id;
            }

            return root;
        }

        private void AddContactFolders(ItemContainer parent, JsonArray folders, string upn, string parentPath, DateTimeOffset fileTime)
        {
            if (folders == null)
            {
                return;
            }

            foreach (JsonObject f in folders.OfType<JsonObject>())
            {
                string name = Str(f, "displayName") ?? "Folder";
                string path = parentPath + "/" + name;
                var folder = new ItemContainer
                {
                    Id = Str(f, "id") ?? MakeId("cf-", 32, upn, path),
                    ParentId = parent.Id,
                    DisplayName = name,
                    Json = f
                };
                AddItems(folder, f["contacts"] as JsonArray, "ct-", upn, path, fileTime, ContactKey);
                foreach (JsonObject contact in folder.Items)
                {
                    contact["parentFolderId"] = folder.Id;
                }

                AddContactFolders(folder, f["folders"] as JsonArray ?? f["childFolders"] as JsonArray, upn, path, fileTime);
                parent.Children.Add(folder);
            }
        }

        private static string ContactKey(JsonObject c)
        {
            string name = Str(c, "displayName") ?? ((Str(c, "givenName") ?? "") + " " + (Str(c, "surname") ?? "")).Trim();
            if (string.IsNullOrEmpty(Str(c, "displayName")) && name.Length > 0)
            {
                c["displayName"] = name;
            }

            return name;
        }

        /// <summary>
        /// The user's calendars from events.json: either an array of events (one default calendar
        /// "Calendar") or {"calendars":[{"name", "isDefaultCalendar"?, "events":[...]}]}.
        /// </summary>
        public List<ItemContainer> Calendars(UserEntry user)
        {
            string file = Path.Combine(user.Folder, "events.json");
            JsonNode node = ReadJson(file);
            DateTimeOffset fileTime = FileTime(file);
            string upn = user.Upn.ToLowerInvariant();
            var result = new List<ItemContainer>();
            var sources = new List<(JsonObject Json, JsonArray Events)>();
            if (node is JsonArray flat)
            {
                sources.Add((new JsonObject { ["name"] = "Calendar", ["isDefaultCalendar"] = true }, flat));
            }
            else if (node is JsonObject obj && obj["calendars"] is JsonArray cals)
            {
                foreach (JsonObject c in cals.OfType<JsonObject>())
                {
                    sources.Add((c, c["events"] as JsonArray));
                }
            }

            if (sources.Count == 0)
            {
                sources.Add((new JsonObject { ["name"] = "Calendar", ["isDefaultCalendar"] = true }, null));
            }

            bool anyDefault = sources.Any(s => s.Json["isDefaultCalendar"] is JsonValue v && v.TryGetValue(out bool b) && b);
            for (int i = 0; i < sources.Count; i++)
            {
                JsonObject json = sources[i].Json;
                string name = Str(json, "name") ?? "Calendar";
                var cal = new ItemContainer
                {
                    Id = Str(json, "id") ?? MakeId("cal-", 32, upn, name),
                    DisplayName = name,
                    Json = json
                };
                cal.Json["isDefaultCalendar"] = anyDefault
                    ? json["isDefaultCalendar"] is JsonValue v && v.TryGetValue(out bool b) && b
                    : i == 0;
                AddItems(cal, sources[i].Events, "ev-", upn, name, fileTime,
                    e => (Str(e, "subject") ?? "") + "|" + Str(e["start"], "dateTime"));
                foreach (JsonObject e in cal.Items)
                {
                    CompleteEvent(e, user);
                }

                result.Add(cal);
            }

            return result;
        }

        /// <summary>
        /// Fills the event fields Graph always returns when the data file leaves them out.
        /// </summary>
        private static void CompleteEvent(JsonObject e, UserEntry user)
        {
            e["subject"] ??= "";
            e["body"] ??= new JsonObject { ["contentType"] = "text", ["content"] = "" };
            if (e["bodyPreview"] == null)
            {
                string content = Str(e["body"], "content") ?? "";
                content = System.Text.RegularExpressions.Regex.Replace(content, "<[^>]*>", " ").Trim();
                e["bodyPreview"] = content.Length > 255 ? content.Substring(0, 255) : content;
            }

            e["isAllDay"] ??= false;
            e["isCancelled"] ??= false;
            e["isReminderOn"] ??= e["reminderMinutesBeforeStart"] != null;
            e["reminderMinutesBeforeStart"] ??= 15;
            e["sensitivity"] ??= "normal";
            e["importance"] ??= "normal";
            e["showAs"] ??= "busy";
            e["categories"] ??= new JsonArray();
            e["location"] ??= new JsonObject { ["displayName"] = "" };
            e["locations"] ??= new JsonArray();
            e["attendees"] ??= new JsonArray();
            e["organizer"] ??= new JsonObject
            {
                ["emailAddress"] = new JsonObject { ["name"] = user.DisplayName, ["address"] = user.Mail }
            };
            e["type"] ??= e["recurrence"] != null ? "seriesMaster" : "singleInstance";
            e["responseRequested"] ??= true;
            e["responseStatus"] ??= new JsonObject { ["response"] = "organizer", ["time"] = "0001-01-01T00:00:00Z" };
            e["hasAttachments"] = e["attachments"] is JsonArray a && a.Count > 0;
        }

        /// <summary>
        /// The user's To Do lists from todo.json: either an array of tasks (one default list
        /// "Tasks") or {"lists":[{"displayName", "wellknownListName"?, "tasks":[...]}]}.
        /// </summary>
        public List<ItemContainer> TodoLists(UserEntry user)
        {
            string file = Path.Combine(user.Folder, "todo.json");
            JsonNode node = ReadJson(file);
            DateTimeOffset fileTime = FileTime(file);
            string upn = user.Upn.ToLowerInvariant();
            var sources = new List<(JsonObject Json, JsonArray Tasks)>();
            if (node is JsonArray flat)
            {
                sources.Add((new JsonObject { ["displayName"] = "Tasks" }, flat));
            }
            else if (node is JsonObject obj && obj["lists"] is JsonArray lists)
            {
                foreach (JsonObject l in lists.OfType<JsonObject>())
                {
                    sources.Add((l, l["tasks"] as JsonArray));
                }
            }

            if (sources.Count == 0)
            {
                sources.Add((new JsonObject { ["displayName"] = "Tasks" }, null));
            }

            var result = new List<ItemContainer>();
            bool anyDefault = sources.Any(s => Str(s.Json, "wellknownListName") == "defaultList");
            foreach (var (json, tasks) in sources)
            {
                string name = Str(json, "displayName") ?? "Tasks";
                var list = new ItemContainer
                {
                    Id = Str(json, "id") ?? MakeId("tl-", 32, upn, name),
                    DisplayName = name,
                    Json = json
                };
                if (Str(json, "wellknownListName") == null)
                {
                    json["wellknownListName"] = string.Equals(name, "Flagged Emails", StringComparison.OrdinalIgnoreCase)
                        ? "flaggedEmails"
                        : !anyDefault && string.Equals(name, "Tasks", StringComparison.OrdinalIgnoreCase) ? "defaultList" : "none";
                    anyDefault |= Str(json, "wellknownListName") == "defaultList";
                }

                AddItems(list, tasks, "tk-", upn, name, fileTime, t => Str(t, "title") ?? "");
                foreach (JsonObject t in list.Items)
                {
                    t["title"] ??= "";
                    t["status"] ??= "notStarted";
                    t["importance"] ??= "normal";
                    t["isReminderOn"] ??= t["reminderDateTime"] != null;
                    t["body"] ??= new JsonObject { ["content"] = "", ["contentType"] = "text" };
                }

                result.Add(list);
            }

            if (!result.Any(l => Str(l.Json, "wellknownListName") == "defaultList"))
            {
                ItemContainer first = result.FirstOrDefault(l => Str(l.Json, "wellknownListName") == "none");
                if (first != null)
                {
                    first.Json["wellknownListName"] = "defaultList";
                }
            }

            return result;
        }

        /// <summary>
        /// Copies a JSON array's objects into a container, giving each a stable id (its own "id" if
        /// it has one, else a hash of container path, key and occurrence) and the dates Graph always
        /// returns (defaulting to the data file's time).
        /// </summary>
        private static void AddItems(ItemContainer container, JsonArray items, string prefix, string upn, string containerPath,
            DateTimeOffset fileTime, Func<JsonObject, string> key)
        {
            if (items == null)
            {
                return;
            }

            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (JsonObject source in items.OfType<JsonObject>())
            {
                JsonObject copy = (JsonObject)source.DeepClone();
                string k = key(copy);
                int n = seen.TryGetValue(k, out int count) ? count + 1 : 1;
                seen[k] = n;
                var item = new JsonObject
                {
                    ["id"] = Str(copy, "id") ?? MakeId(prefix, 32, upn, containerPath, k, n.ToString(CultureInfo.InvariantCulture))
                };
                foreach (KeyValuePair<string, JsonNode> kv in copy.ToList())
                {
                    if (kv.Key != "id")
                    {
                        copy.Remove(kv.Key);
                        item[kv.Key] = kv.Value;
                    }
                }

                item["createdDateTime"] ??= FormatDate(fileTime);
                item["lastModifiedDateTime"] ??= Str(item, "createdDateTime");
                container.Items.Add(item);
            }
        }

        private static DateTimeOffset FileTime(string file)
        {
            return File.Exists(file) ? new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero) : DateTimeOffset.UnixEpoch;
        }

        // ------------------------------------------------------------------ drives and sites

        /// <summary>
        /// A user's OneDrive (its root is users/&lt;upn&gt;/drive/, which need not exist).
        /// </summary>
        public DriveEntry UserDrive(UserEntry user)
        {
            // The webUrl is built on one fixed host for every user, whatever the tenant or its
            // domains are. In Graph a OneDrive's webUrl sits on the tenant's own personal-site
            // host.
            return new DriveEntry
            {
                Id = "b!" + MakeId("", 40, "drive", user.Upn.ToLowerInvariant()),
                Name = "OneDrive",
                DriveType = "business",
                RootPath = Path.Combine(user.Folder, "drive"),
                WebUrl = "https://contoso-my.sharepoint.com/personal/" + user.Upn.Replace('@', '_').Replace('.', '_') + "/Documents",
                OwnerName = user.DisplayName,
                OwnerId = user.Id
            };
        }

        /// <summary>
        /// The sites of sites.json (an array of {"name", "displayName"?, "webUrl"?, "id"?,
        /// "visibility"?, "pages"?}).
        /// </summary>
        public List<SiteEntry> Sites()
        {
            var result = new List<SiteEntry>();
            JsonNode node = ReadJson(Path.Combine(Root, "sites.json"));
            JsonArray array = node as JsonArray ?? (node as JsonObject)?["value"] as JsonArray;
            if (array == null)
            {
                return result;
            }

            foreach (JsonObject source in array.OfType<JsonObject>())
            {
                JsonObject json = (JsonObject)source.DeepClone();
                string name = Str(json, "name");
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                // When sites.json gives no webUrl, every site gets the same fixed host, and the
                // composite id and siteCollection hostname are built from that host too. In Graph
                // these follow the tenant's own SharePoint host.
                string webUrl = Str(json, "webUrl") ?? "https://contoso.sharepoint.com/sites/" + name;
                string host = new Uri(webUrl).Host;
                json["webUrl"] = webUrl;
                json["displayName"] ??= name;
                json["id"] = Str(json, "id") ?? host + "," + MakeGuid("site", name) + "," + MakeGuid("web", name);
                json["createdDateTime"] ??= FormatDate(FileTime(Path.Combine(Root, "sites.json")));
                json["lastModifiedDateTime"] ??= Str(json, "createdDateTime");
                json["siteCollection"] ??= new JsonObject { ["hostname"] = host };
                result.Add(new SiteEntry
                {
                    Id = Str(json, "id"),
                    Name = name,
                    WebUrl = webUrl,
                    Folder = Path.Combine(Root, "sites", name),
                    Json = json
                });
            }

            return result;
        }

        /// <summary>
        /// Finds a site by id, by "hostname:/server-relative/path" (trailing colon allowed), by
        /// name, or "root" (the first site).
        /// </summary>
        public SiteEntry FindSite(string key)
        {
            List<SiteEntry> sites = Sites();
            if (string.Equals(key, "root", StringComparison.OrdinalIgnoreCase))
            {
                // Here "root" is the first entry of sites.json, or null when there are no sites.
                // In Graph, "root" is always the tenant's root site collection, not a listed site.
                return sites.FirstOrDefault();
            }

            int colon = key.IndexOf(':');
            if (colon > 0)
            {
                string host = key.Substring(0, colon);
                string path = key.Substring(colon + 1).TrimEnd(':').TrimEnd('/');
                return sites.FirstOrDefault(s =>
                {
                    var uri = new Uri(s.WebUrl);
                    return string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(uri.AbsolutePath.TrimEnd('/'), path, StringComparison.OrdinalIgnoreCase);
                });
            }

            return sites.FirstOrDefault(s => string.Equals(s.Id, key, StringComparison.OrdinalIgnoreCase))
                ?? sites.FirstOrDefault(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A site's document libraries: the directories under sites/&lt;name&gt;/, by name.
        /// </summary>
        public List<DriveEntry> SiteDrives(SiteEntry site)
        {
            if (!Directory.Exists(site.Folder))
            {
                return new List<DriveEntry>();
            }

            return Directory.GetDirectories(site.Folder)
                .Where(d => !IsHidden(Path.GetFileName(d)))
                .OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)
                .Select(d => new DriveEntry
                {
                    Id = "b!" + MakeId("", 40, "drive", site.Id, Path.GetFileName(d)),
                    Name = Path.GetFileName(d),
                    DriveType = "documentLibrary",
                    RootPath = d,
                    WebUrl = site.WebUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(Path.GetFileName(d)),
                    OwnerName = Str(site.Json, "displayName")
                })
                .ToList();
        }

        /// <summary>
        /// Finds any drive (a user's OneDrive or a site library) by id.
        /// </summary>
        public DriveEntry FindDrive(string id)
        {
            foreach (UserEntry u in Users())
            {
                DriveEntry d = UserDrive(u);
                if (d.Id == id)
                {
                    return d;
                }
            }

            return Sites().SelectMany(SiteDrives).FirstOrDefault(d => d.Id == id);
        }

        /// <summary>
        /// The item for a path relative to the drive root ("" is the root).
        /// </summary>
        public DriveItemEntry MakeItem(DriveEntry drive, string fullPath)
        {
            string rel = Path.GetRelativePath(drive.RootPath, fullPath).Replace('\\', '/');
            if (rel == ".")
            {
                rel = "";
            }

            string parentRel = rel.Contains('/') ? rel.Substring(0, rel.LastIndexOf('/')) : "";
            return new DriveItemEntry
            {
                Id = ItemId(drive, rel),
                ParentId = rel.Length == 0 ? null : ItemId(drive, parentRel),
                Name = rel.Length == 0 ? "root" : Path.GetFileName(fullPath),
                RelPath = rel,
                FullPath = fullPath,
                IsFolder = rel.Length == 0 || Directory.Exists(fullPath),
                IsRoot = rel.Length == 0
            };
        }

        private static string ItemId(DriveEntry drive, string rel)
        {
            return "01" + MakeId("", 32, "item", drive.Id, rel).ToUpperInvariant();
        }

        /// <summary>
        /// Finds a drive item by id, or "root".
        /// </summary>
        public DriveItemEntry FindItem(DriveEntry drive, string id)
        {
            if (string.Equals(id, "root", StringComparison.OrdinalIgnoreCase) || id == ItemId(drive, ""))
            {
                return MakeItem(drive, drive.RootPath);
            }

            if (!Directory.Exists(drive.RootPath))
            {
                return null;
            }

            foreach (string path in Directory.EnumerateFileSystemEntries(drive.RootPath, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(drive.RootPath, path).Replace('\\', '/');
                if (ItemId(drive, rel) == id && !rel.Split('/').Any(IsHidden))
                {
                    return MakeItem(drive, path);
                }
            }

            return null;
        }

        /// <summary>
        /// The children of a folder item: directories first, then files, each by name.
        /// </summary>
        public List<DriveItemEntry> Children(DriveEntry drive, DriveItemEntry folder)
        {
            if (!folder.IsFolder || !Directory.Exists(folder.FullPath))
            {
                return new List<DriveItemEntry>();
            }

            IEnumerable<string> dirs = Directory.GetDirectories(folder.FullPath).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase);
            IEnumerable<string> files = Directory.GetFiles(folder.FullPath).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase);
            return dirs.Concat(files)
                .Where(p => !IsHidden(Path.GetFileName(p)))
                .Select(p => MakeItem(drive, p))
                .ToList();
        }

        /// <summary>
        /// The size of a file, or of all files below a folder (as Graph reports folder sizes).
        /// </summary>
        public static long SizeOf(DriveItemEntry item)
        {
            if (!item.IsFolder)
            {
                return new FileInfo(item.FullPath).Length;
            }

            if (!Directory.Exists(item.FullPath))
            {
                return 0;
            }

            return Directory.EnumerateFiles(item.FullPath, "*", SearchOption.AllDirectories)
                .Where(f => !Path.GetRelativePath(item.FullPath, f).Replace('\\', '/').Split('/').Any(IsHidden))
                .Sum(f => new FileInfo(f).Length);
        }

        /// <summary>
        /// The number of visible entries directly in a folder.
        /// </summary>
        public static int ChildCount(DriveItemEntry item)
        {
            return Directory.Exists(item.FullPath)
                ? Directory.EnumerateFileSystemEntries(item.FullPath).Count(p => !IsHidden(Path.GetFileName(p)))
                : 0;
        }
    }
}
