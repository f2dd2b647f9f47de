// GraphStandIn: a stand-in for Microsoft Graph, the Microsoft identity token endpoint
// (login.microsoftonline.com) and the internet connectivity probe (clients3.google.com/generate_204),
// for local runs and tests. It is not the real service: it serves, read-only, a tenant kept as plain
// files in a data folder, on 127.0.0.1 only. The product is pointed at it with the environment
// variable M365_ENDPOINT=http://127.0.0.1:5080, which sends every Graph, login and probe address to
// this base with the same path and query.
//
// Command line:
//   dotnet run --project stubs/GraphStandIn -- <dataFolder> [--urls http://127.0.0.1:PORT]
//   dotnet GraphStandIn.dll <dataFolder> [...]
// --urls      loopback addresses only (127.0.0.1, localhost, [::1]); port 0 picks a free port. The
//             first line printed is "GraphStandIn listening on <url>".
//
// Data folder (re-read on every request; ids are hashes of names and paths, so they stay the same
// across restarts and copies of the folder; dot files are ignored; JSON may hold comments):
//   tenant.json   optional {"tenantId", "displayName", "clients":[{"clientId","clientSecret"}],
//                 "domains":[{"id","isDefault"}]}. Without "clients" any client and secret get a
//                 token; without "tenantId" any tenant does. Without "domains" the users' domains.
//   users.json    [Graph user objects]; "userPrincipalName" required, "id" (a GUID) recommended.
//   users/<userPrincipalName>/
//     mail/<Folder>/<Child>/.../*.eml   directories are mail folders (any depth), each .eml a message;
//                 createdDateTime/receivedDateTime = the Date header (fallback: file time).
//     contacts.json  [contacts] (all in the default folder "Contacts", well-known id "contacts") or
//                 {"contacts":[...], "folders":[{"displayName","contacts":[...],"folders":[...]}]}.
//                 As in Graph, /contactFolders lists the folders below the default one, not it.
//     events.json    [events] (one default calendar "Calendar") or
//                 {"calendars":[{"name","isDefaultCalendar"?,"events":[...]}]}; events are Graph event JSON.
//     todo.json      [tasks] (one list "Tasks") or {"lists":[{"displayName","wellknownListName"?,"tasks":[...]}]};
//                 "Tasks" (or the first list) is the defaultList, "Flagged Emails" is flaggedEmails.
//     drive/**       the OneDrive: real files and directories.
//   sites.json    [{"name","displayName"?,"webUrl"?,"id"?,"visibility"?,"pages"?}]; "visibility" makes
//                 .../sites/{host}:{path}:/group answer 200, without it that call answers 400.
//   sites/<name>/<Library>/**   each directory is a document library (a drive) of the site.
// Contacts, events, tasks, calendars, lists and folders in JSON may carry their own "id"; without
// one it is a hash of the container, the item's name (displayName / subject+start / title) and its
// occurrence. Missing createdDateTime/lastModifiedDateTime default to the JSON file's time.

using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using GraphStandIn;
using Microsoft.AspNetCore.StaticFiles;

string dataFolder = null;
string url = "http://127.0.0.1:5080";
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--urls" && i + 1 < args.Length)
    {
        url = args[++i];
    }
    else if (args[i].StartsWith("--urls=", StringComparison.Ordinal))
    {
        url = args[i].Substring("--urls=".Length);
    }
    else if (!args[i].StartsWith("--", StringComparison.Ordinal) && dataFolder == null)
    {
        dataFolder = args[i];
    }
    else
    {
        dataFolder = null;
        break;
    }
}

if (dataFolder == null || !Directory.Exists(dataFolder))
{
    Console.Error.WriteLine("Usage: GraphStandIn <dataFolder> [--urls http://127.0.0.1:PORT]");
    Console.Error.WriteLine("Serves the tenant in <dataFolder> as Microsoft Graph, the identity token endpoint and the");
    Console.Error.WriteLine("connectivity probe, on 127.0.0.1 only (default http://127.0.0.1:5080). See stubs/GraphStandIn/Program.cs.");
    if (dataFolder != null)
    {
        Console.Error.WriteLine($"Data folder not found: {dataFolder}");
    }

    return 2;
}

foreach (string one in url.Split(';', StringSplitOptions.RemoveEmptyEntries))
{
    if (!Uri.TryCreate(one, UriKind.Absolute, out Uri uri) || uri.Scheme != "http" ||
        !(uri.Host == "127.0.0.1" || uri.Host == "localhost" || uri.Host == "[::1]"))
    {
        Console.Error.WriteLine($"Refusing to listen on '{one}': only http on 127.0.0.1, localhost or [::1] is allowed.");
        return 2;
    }
}

WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(Array.Empty<string>());
builder.WebHost.UseUrls(url.Replace("//localhost", "//127.0.0.1"));
builder.Logging.SetMinimumLevel(LogLevel.Warning);

WebApplication app = builder.Build();
var api = new GraphApi(new TenantStore(dataFolder));
app.Run(api.HandleAsync);

await app.StartAsync();
Console.WriteLine($"GraphStandIn listening on {string.Join(" ", app.Urls)}");
Console.WriteLine($"GraphStandIn data folder {api.Store.Root}");
await app.WaitForShutdownAsync();
return 0;

namespace GraphStandIn
{
    /// <summary>
    /// The request handler: token endpoint, probe, and the read-only Graph routes the product calls.
    /// </summary>
    internal sealed class GraphApi
    {
        private static readonly FileExtensionContentTypeProvider s_contentTypes = new FileExtensionContentTypeProvider();

        private static readonly JsonSerializerOptions s_writeOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public GraphApi(TenantStore store)
        {
            Store = store;
        }

        /// <summary>
        /// The data folder reader.
        /// </summary>
        public TenantStore Store { get; }

        /// <summary>
        /// Entry point for every request.
        /// </summary>
        public async Task HandleAsync(HttpContext ctx)
        {
            try
            {
                await DispatchAsync(ctx);
            }
            catch (DataFileException ex)
            {
                Console.Error.WriteLine("GraphStandIn: " + ex.Message);
                await ErrorAsync(ctx, 500, "generalException", ex.Message);
            }
        }

        private async Task DispatchAsync(HttpContext ctx)
        {
            string path = ctx.Request.Path.Value ?? "/";
            if (path.Length > 1)
            {
                path = path.TrimEnd('/');
            }

            string method = ctx.Request.Method;
            if (path == "/generate_204")
            {
                ctx.Response.StatusCode = 204;
                return;
            }

            if (path == "/")
            {
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync($"GraphStandIn serving {Store.Root}\n");
                return;
            }

            string[] segs = path.Substring(1).Split('/');
            if (segs.Length == 4 && segs[1] == "oauth2" && segs[2] == "v2.0" && segs[3] == "token")
            {
                if (method != "POST")
                {
                    await ErrorAsync(ctx, 405, "MethodNotAllowed", "The token endpoint accepts POST only.");
                    return;
                }

                await TokenAsync(ctx, segs[0]);
                return;
            }

            if (segs[0] == "_download" && segs.Length == 3 && method == "GET")
            {
                DriveEntry drive = Store.FindDrive(segs[1]);
                DriveItemEntry item = drive == null ? null : Store.FindItem(drive, segs[2]);
                await ContentAsync(ctx, item);
                return;
            }

            if (segs[0] != "v1.0" && segs[0] != "beta")
            {
                await ErrorAsync(ctx, 404, "NotFound", $"The stand-in does not serve '{path}'.");
                return;
            }

            // Only the token's HMAC signature and its expiry are checked here. No audience, role
            // or scope is read, so any token this process issued can read every user's data.
            // Microsoft Graph, by contrast, answers 403 when the token lacks the permission the
            // resource needs.
            if (!Authorized(ctx, out string authError))
            {
                await ErrorAsync(ctx, 401, "InvalidAuthenticationToken", authError);
                return;
            }

            // Every method other than GET gets 405 in this stub, so creating, updating or deleting
            // anything fails. Microsoft Graph accepts POST, PATCH and DELETE on many of these
            // resources.
            if (method != "GET")
            {
                await ErrorAsync(ctx, 405, "Request_BadRequest", "The stand-in serves read (GET) requests only.");
                return;
            }

            string rest = path.Substring(segs[0].Length + 1).TrimStart('/');
            await GraphAsync(ctx, rest);
        }

        // ------------------------------------------------------------------ token and auth

        private byte[] TokenKey()
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes("GraphStandIn|" + Store.TenantId()));
        }

        private static string B64(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// POST /{tenant}/oauth2/v2.0/token with a client_credentials form.
        /// </summary>
        private async Task TokenAsync(HttpContext ctx, string tenant)
        {
            if (!ctx.Request.HasFormContentType)
            {
                await OAuthErrorAsync(ctx, 400, "invalid_request", "The request body must be application/x-www-form-urlencoded.");
                return;
            }

            IFormCollection form = await ctx.Request.ReadFormAsync();
            string grant = form["grant_type"];
            string clientId = form["client_id"];
            string secret = form["client_secret"];
            if (grant != "client_credentials")
            {
                await OAuthErrorAsync(ctx, 400, "unsupported_grant_type", $"The grant type '{grant}' is not supported; use client_credentials.");
                return;
            }

            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(secret))
            {
                await OAuthErrorAsync(ctx, 400, "invalid_request", "client_id and client_secret are required.");
                return;
            }

            JsonObject t = Store.Tenant();
            string tenantId = (string)t["tenantId"];
            // When tenant.json has no tenantId, any tenant segment in the token URL is accepted.
            // The Microsoft identity platform rejects a tenant it does not know.
            if (tenantId != null &&
                !string.Equals(tenant, tenantId, StringComparison.OrdinalIgnoreCase) &&
                !Store.Domains().Any(d => string.Equals((string)d["id"], tenant, StringComparison.OrdinalIgnoreCase)))
            {
                await OAuthErrorAsync(ctx, 400, "invalid_request", $"Tenant '{tenant}' not found.");
                return;
            }

            // Without a "clients" array, any client_id with any non-empty secret gets a token
            // here. The real token endpoint rejects an application that is not registered and a
            // secret that does not match.
            if (t["clients"] is JsonArray clients)
            {
                JsonObject client = clients.OfType<JsonObject>()
                    .FirstOrDefault(c => string.Equals((string)c["clientId"], clientId, StringComparison.OrdinalIgnoreCase));
                if (client == null)
                {
                    await OAuthErrorAsync(ctx, 400, "unauthorized_client", $"Application with identifier '{clientId}' was not found in the directory.");
                    return;
                }

                if ((string)client["clientSecret"] != secret)
                {
                    await OAuthErrorAsync(ctx, 401, "invalid_client", "Invalid client secret provided.");
                    return;
                }
            }

            long expires = DateTimeOffset.UtcNow.AddSeconds(3599).ToUnixTimeSeconds();
            // The access token is "standin.", then a base64url payload of client id, tenant and
            // expiry, then an HMAC-SHA256 of that payload keyed by a hash of the tenant id. It is
            // not the signed JWT the identity platform issues, so code that decodes the token as a
            // JWT cannot read it.
            string payload = B64(Encoding.UTF8.GetBytes($"{clientId}|{tenant}|{expires}"));
            string signature = B64(HMACSHA256.HashData(TokenKey(), Encoding.UTF8.GetBytes(payload)));
            await JsonAsync(ctx, new JsonObject
            {
                ["token_type"] = "Bearer",
                ["expires_in"] = 3599,
                ["ext_expires_in"] = 3599,
                ["access_token"] = "standin." + payload + "." + signature
            });
        }

        /// <summary>
        /// Checks the Bearer token: issued by this stand-in for this tenant, and not expired.
        /// </summary>
        private bool Authorized(HttpContext ctx, out string error)
        {
            string header = ctx.Request.Headers.Authorization;
            if (string.IsNullOrEmpty(header) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                error = "Access token is empty.";
                return false;
            }

            string[] parts = header.Substring(7).Trim().Split('.');
            if (parts.Length != 3 || parts[0] != "standin" ||
                parts[2] != B64(HMACSHA256.HashData(TokenKey(), Encoding.UTF8.GetBytes(parts[1]))))
            {
                error = "Access token validation failure. Invalid audience.";
                return false;
            }

            string[] fields;
            try
            {
                string padded = parts[1].Replace('-', '+').Replace('_', '/');
                padded += new string('=', (4 - padded.Length % 4) % 4);
                fields = Encoding.UTF8.GetString(Convert.FromBase64String(padded)).Split('|');
            }
            catch (FormatException)
            {
                fields = Array.Empty<string>();
            }

            if (fields.Length != 3 || !long.TryParse(fields[2], out long expires) || expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                error = "Lifetime validation failed, the token is expired.";
                return false;
            }

            error = null;
            return true;
        }

        // ------------------------------------------------------------------ Graph routes

        private async Task GraphAsync(HttpContext ctx, string rest)
        {
            if (rest.Equals("sites", StringComparison.OrdinalIgnoreCase) || rest.StartsWith("sites/", StringComparison.OrdinalIgnoreCase))
            {
                await SitesAsync(ctx, rest.Substring(5).TrimStart('/'));
                return;
            }

            string[] s = rest.Split('/');
            switch (s[0].ToLowerInvariant())
            {
                case "users":
                    await UsersAsync(ctx, s);
                    return;
                case "domains":
                    await ListAsync(ctx, Store.Domains(), 100, "domains", false);
                    return;
                case "organization":
                    await ListAsync(ctx, new List<JsonObject> { Organization() }, 100, "organization", false);
                    return;
                case "drives" when s.Length >= 2:
                    DriveEntry drive = Store.FindDrive(s[1]);
                    if (drive == null)
                    {
                        await ErrorAsync(ctx, 404, "itemNotFound", "The drive cannot be found.");
                        return;
                    }

                    await DriveAsync(ctx, drive, s[2..]);
                    return;
                case "me":
                    await ErrorAsync(ctx, 400, "BadRequest", "/me request is only valid with delegated authentication flow.");
                    return;
                default:
                    await BadSegmentAsync(ctx, s[0]);
                    return;
            }
        }

        private JsonObject Organization()
        {
            JsonObject t = Store.Tenant();
            var domains = new JsonArray();
            foreach (JsonObject d in Store.Domains())
            {
                domains.Add(new JsonObject
                {
                    ["name"] = d["id"]?.DeepClone(),
                    ["isDefault"] = d["isDefault"]?.DeepClone(),
                    ["isInitial"] = d["isInitial"]?.DeepClone(),
                    ["type"] = "Managed",
                    ["capabilities"] = "Email, OfficeCommunicationsOnline"
                });
            }

            return new JsonObject
            {
                ["id"] = Store.TenantId(),
                ["displayName"] = (string)t["displayName"] ?? "Stand-in tenant",
                ["tenantType"] = "AAD",
                ["verifiedDomains"] = domains
            };
        }

        private async Task UsersAsync(HttpContext ctx, string[] s)
        {
            if (s.Length == 1)
            {
                await ListAsync(ctx, Store.Users().Select(u => u.Json).ToList(), 100, "users", false);
                return;
            }

            UserEntry user = Store.FindUser(s[1]);
            if (user == null)
            {
                await ErrorAsync(ctx, 404, "Request_ResourceNotFound",
                    $"Resource '{s[1]}' does not exist or one of its queried reference-property objects are not present.");
                return;
            }

            if (s.Length == 2)
            {
                await JsonAsync(ctx, Select(ctx, user.Json));
                return;
            }

            string[] sub = s[2..];
            switch (sub[0].ToLowerInvariant())
            {
                case "mailfolders":
                    await MailFoldersAsync(ctx, user, sub);
                    return;
                case "messages":
                    await MessagesAsync(ctx, user, null, sub);
                    return;
                case "contactfolders":
                case "contacts":
                    await ContactsAsync(ctx, user, sub);
                    return;
                case "calendars":
                case "calendar":
                case "events":
                    await CalendarAsync(ctx, user, sub);
                    return;
                case "todo":
                    await TodoAsync(ctx, user, sub);
                    return;
                case "drive":
                    await DriveAsync(ctx, Store.UserDrive(user), sub[1..]);
                    return;
                case "drives":
                    DriveEntry drive = Store.UserDrive(user);
                    if (sub.Length == 1)
                    {
                        await ListAsync(ctx, new List<JsonObject> { DriveJson(drive) }, 100, "drives", false);
                    }
                    else if (sub[1] == drive.Id)
                    {
                        await DriveAsync(ctx, drive, sub[2..]);
                    }
                    else
                    {
                        await ErrorAsync(ctx, 404, "itemNotFound", "The drive cannot be found.");
                    }

                    return;
                default:
                    await BadSegmentAsync(ctx, sub[0]);
                    return;
            }
        }

        // ------------------------------------------------------------------ mail

        private JsonObject MailFolderJson(UserEntry user, MailFolderEntry f)
        {
            List<MessageEntry> messages = Store.Messages(user, f);
            return new JsonObject
            {
                ["id"] = f.Id,
                ["displayName"] = f.DisplayName,
                ["parentFolderId"] = f.ParentId,
                ["childFolderCount"] = Store.MailFolders(user, f).Count,
                ["unreadItemCount"] = 0,
                ["totalItemCount"] = messages.Count,
                ["sizeInBytes"] = messages.Sum(m => m.Size),
                ["isHidden"] = false
            };
        }

        private static JsonObject MessageJson(MessageEntry m)
        {
            // isRead is always true and importance always "normal" in this stub. receivedDateTime
            // and sentDateTime both take the same Date-header time. Graph reports the message's
            // own read flag and importance, and separate send and receipt times.
            return new JsonObject
            {
                ["id"] = m.Id,
                ["createdDateTime"] = TenantStore.FormatDate(m.Created),
                ["lastModifiedDateTime"] = TenantStore.FormatDate(m.Modified),
                ["receivedDateTime"] = TenantStore.FormatDate(m.Created),
                ["sentDateTime"] = TenantStore.FormatDate(m.Created),
                ["hasAttachments"] = m.HasAttachments,
                ["internetMessageId"] = m.MessageIdHeader,
                ["subject"] = m.Subject,
                ["importance"] = "normal",
                ["parentFolderId"] = m.FolderId,
                ["isRead"] = true,
                ["isDraft"] = false,
                ["from"] = Recipient(m.From),
                ["toRecipients"] = new JsonArray((m.To ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(a => (JsonNode)Recipient(a)).ToArray())
            };
        }

        /// <summary>
        /// "Name &lt;address&gt;" as Graph's {"emailAddress":{"name","address"}}.
        /// </summary>
        private static JsonObject Recipient(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            string name = text.Trim();
            string address = name;
            int lt = name.IndexOf('<');
            int gt = name.IndexOf('>');
            if (lt >= 0 && gt > lt)
            {
                address = name.Substring(lt + 1, gt - lt - 1).Trim();
                name = name.Substring(0, lt).Trim().Trim('"');
            }

            return new JsonObject
            {
                ["emailAddress"] = new JsonObject { ["name"] = name.Length == 0 ? address : name, ["address"] = address }
            };
        }

        private async Task MailFoldersAsync(HttpContext ctx, UserEntry user, string[] s)
        {
            if (s.Length == 1)
            {
                await ListAsync(ctx, Store.MailFolders(user, null).Select(f => MailFolderJson(user, f)).ToList(), 10, "mailFolders", true);
                return;
            }

            MailFolderEntry folder = Store.FindMailFolder(user, s[1]);
            int i = 2;
            while (folder != null && i + 1 < s.Length && s[i].Equals("childFolders", StringComparison.OrdinalIgnoreCase))
            {
                folder = Store.FindMailFolder(user, s[i + 1]);
                i += 2;
            }

            if (folder == null)
            {
                await ErrorAsync(ctx, 404, "ErrorItemNotFound", "The specified object was not found in the store.");
                return;
            }

            string[] sub = s[i..];
            if (sub.Length == 0)
            {
                await JsonAsync(ctx, Select(ctx, MailFolderJson(user, folder)));
            }
            else if (sub.Length == 1 && sub[0].Equals("childFolders", StringComparison.OrdinalIgnoreCase))
            {
                await ListAsync(ctx, Store.MailFolders(user, folder).Select(f => MailFolderJson(user, f)).ToList(), 10, "mailFolders", true);
            }
            else if (sub[0].Equals("messages", StringComparison.OrdinalIgnoreCase))
            {
                await MessagesAsync(ctx, user, folder, sub);
            }
            else
            {
                await BadSegmentAsync(ctx, sub[0]);
            }
        }

        /// <summary>
        /// .../messages (list), .../messages/{id}, .../messages/{id}/$value (the .eml bytes).
        /// </summary>
        private async Task MessagesAsync(HttpContext ctx, UserEntry user, MailFolderEntry folder, string[] s)
        {
            if (s.Length == 1)
            {
                await ListAsync(ctx, Store.Messages(user, folder).Select(MessageJson).ToList(), 10, "messages", true);
                return;
            }

            MessageEntry m = Store.FindMessage(user, s[1]);
            if (m == null || (folder != null && m.FolderId != folder.Id))
            {
                await ErrorAsync(ctx, 404, "ErrorItemNotFound", "The specified object was not found in the store.");
                return;
            }

            if (s.Length == 2)
            {
                await JsonAsync(ctx, Select(ctx, MessageJson(m)));
            }
            else if (s.Length == 3 && s[2] == "$value")
            {
                await Results.File(m.FullPath, "message/rfc822").ExecuteAsync(ctx);
            }
            else
            {
                await BadSegmentAsync(ctx, s[2]);
            }
        }

        // ------------------------------------------------------------------ contacts

        private static IEnumerable<ItemContainer> Flatten(ItemContainer c)
        {
            yield return c;
            foreach (ItemContainer child in c.Children)
            {
                foreach (ItemContainer x in Flatten(child))
                {
                    yield return x;
                }
            }
        }

        private static JsonObject ContactFolderJson(ItemContainer f)
        {
            return new JsonObject { ["id"] = f.Id, ["displayName"] = f.DisplayName, ["parentFolderId"] = f.ParentId };
        }

        private async Task ContactsAsync(HttpContext ctx, UserEntry user, string[] s)
        {
            ItemContainer root = Store.ContactTree(user);
            if (s[0].Equals("contacts", StringComparison.OrdinalIgnoreCase))
            {
                await ContactItemsAsync(ctx, root, s);
                return;
            }

            if (s.Length == 1)
            {
                await ListAsync(ctx, root.Children.Select(ContactFolderJson).ToList(), 10, "contactFolders", true);
                return;
            }

            ItemContainer folder = s[1].Equals("contacts", StringComparison.OrdinalIgnoreCase)
                ? root
                : Flatten(root).FirstOrDefault(f => f.Id == s[1]);
            int i = 2;
            while (folder != null && i + 1 < s.Length && s[i].Equals("childFolders", StringComparison.OrdinalIgnoreCase))
            {
                folder = Flatten(root).FirstOrDefault(f => f.Id == s[i + 1]);
                i += 2;
            }

            if (folder == null)
            {
                await ErrorAsync(ctx, 404, "ErrorItemNotFound", "The specified object was not found in the store.");
                return;
            }

            string[] sub = s[i..];
            if (sub.Length == 0)
            {
                await JsonAsync(ctx, Select(ctx, ContactFolderJson(folder)));
            }
            else if (sub.Length == 1 && sub[0].Equals("childFolders", StringComparison.OrdinalIgnoreCase))
            {
                await ListAsync(ctx, folder.Children.Select(ContactFolderJson).ToList(), 10, "contactFolders", true);
            }
            else if (sub[0].Equals("contacts", StringComparison.OrdinalIgnoreCase))
            {
                await ContactItemsAsync(ctx, folder, sub);
            }
            else
            {
                await BadSegmentAsync(ctx, sub[0]);
            }
        }

        private async Task ContactItemsAsync(HttpContext ctx, ItemContainer folder, string[] s)
        {
            if (s.Length == 1)
            {
                await ListAsync(ctx, folder.Items, 10, "contacts", true);
                return;
            }

            JsonObject contact = Flatten(folder).SelectMany(f => f.Items).FirstOrDefault(c => (string)c["id"] == s[1]);
            if (contact == null || s.Length > 2)
            {
                await ErrorAsync(ctx, 404, "ErrorItemNotFound", "The specified object was not found in the store.");
                return;
            }

            await JsonAsync(ctx, Select(ctx, contact));
        }

        // ------------------------------------------------------------------ calendars

        private static JsonObject CalendarJson(ItemContainer c, UserEntry user)
        {
            bool isDefault = c.Json["isDefaultCalendar"] is JsonValue v && v.TryGetValue(out bool b) && b;
            return new JsonObject
            {
                ["id"] = c.Id,
                ["name"] = c.DisplayName,
                ["color"] = (string)c.Json["color"] ?? "auto",
                ["hexColor"] = "",
                ["isDefaultCalendar"] = isDefault,
                ["changeKey"] = TenantStore.MakeId("", 16, c.Id),
                ["canShare"] = true,
                ["canViewPrivateItems"] = true,
                ["canEdit"] = true,
                ["isRemovable"] = !isDefault,
                ["isTallyingResponses"] = true,
                ["allowedOnlineMeetingProviders"] = new JsonArray("teamsForBusiness"),
                ["defaultOnlineMeetingProvider"] = "teamsForBusiness",
                ["owner"] = new JsonObject { ["name"] = user.DisplayName, ["address"] = user.Mail }
            };
        }

        /// <summary>
        /// $expand=attachments keeps (or adds an empty) "attachments"; without it the key is left out.
        /// </summary>
        private static JsonObject EventJson(HttpContext ctx, JsonObject e)
        {
            var copy = (JsonObject)e.DeepClone();
            string expand = Query(ctx, "$expand") ?? "";
            if (expand.Split(',').Any(x => x.Trim().Equals("attachments", StringComparison.OrdinalIgnoreCase)))
            {
                copy["attachments"] ??= new JsonArray();
            }
            else
            {
                copy.Remove("attachments");
            }

            return copy;
        }

        private async Task CalendarAsync(HttpContext ctx, UserEntry user, string[] s)
        {
            List<ItemContainer> calendars = Store.Calendars(user);
            ItemContainer calendar = calendars.FirstOrDefault(c => c.Json["isDefaultCalendar"] is JsonValue v && v.TryGetValue(out bool b) && b)
                ?? calendars[0];
            string[] sub;
            switch (s[0].ToLowerInvariant())
            {
                case "events":
                    if (s.Length == 1)
                    {
                        await ListAsync(ctx, calendar.Items.Select(e => EventJson(ctx, e)).ToList(), 10, "events", true);
                        return;
                    }

                    await EventAsync(ctx, calendars.SelectMany(c => c.Items), s);
                    return;
                case "calendars":
                    if (s.Length == 1)
                    {
                        await ListAsync(ctx, calendars.Select(c => CalendarJson(c, user)).ToList(), 10, "calendars", true);
                        return;
                    }

                    calendar = calendars.FirstOrDefault(c => c.Id == s[1]);
                    if (calendar == null)
                    {
                        await ErrorAsync(ctx, 404, "ErrorItemNotFound", "The specified object was not found in the store.");
                        return;
                    }

                    sub = s[2..];
                    break;
                default:
                    sub = s[1..];
                    break;
            }

            if (sub.Length == 0)
            {
                await JsonAsync(ctx, Select(ctx, CalendarJson(calendar, user)));
            }
            else if (sub[0].Equals("events", StringComparison.OrdinalIgnoreCase) && sub.Length == 1)
            {
                await ListAsync(ctx, calendar.Items.Select(e => EventJson(ctx, e)).ToList(), 10, "events", true);
            }
            else if (sub[0].Equals("events", StringComparison.OrdinalIgnoreCase))
            {
                await EventAsync(ctx, calendar.Items, sub);
            }
            else
            {
                await BadSegmentAsync(ctx, sub[0]);
            }
        }

        /// <summary>
        /// events/{id}: one event of the given events.
        /// </summary>
        private async Task EventAsync(HttpContext ctx, IEnumerable<JsonObject> events, string[] s)
        {
            if (s.Length > 2)
            {
                await BadSegmentAsync(ctx, s[2]);
                return;
            }

            JsonObject e = events.FirstOrDefault(x => (string)x["id"] == s[1]);
            if (e == null)
            {
                await ErrorAsync(ctx, 404, "ErrorItemNotFound", "The specified object was not found in the store.");
                return;
            }

            await JsonAsync(ctx, Select(ctx, EventJson(ctx, e)));
        }

        // ------------------------------------------------------------------ To Do

        private static JsonObject TodoListJson(ItemContainer l)
        {
            return new JsonObject
            {
                ["id"] = l.Id,
                ["displayName"] = l.DisplayName,
                ["isOwner"] = true,
                ["isShared"] = false,
                ["wellknownListName"] = (string)l.Json["wellknownListName"] ?? "none"
            };
        }

        private async Task TodoAsync(HttpContext ctx, UserEntry user, string[] s)
        {
            if (s.Length < 2 || !s[1].Equals("lists", StringComparison.OrdinalIgnoreCase))
            {
                await BadSegmentAsync(ctx, s.Length < 2 ? s[0] : s[1]);
                return;
            }

            List<ItemContainer> lists = Store.TodoLists(user);
            if (s.Length == 2)
            {
                await ListAsync(ctx, lists.Select(TodoListJson).ToList(), 10, "lists", false);
                return;
            }

            ItemContainer list = lists.FirstOrDefault(l => l.Id == s[2]) ??
                (s[2].Equals("defaultTaskList", StringComparison.OrdinalIgnoreCase) || s[2].Equals("defaultList", StringComparison.OrdinalIgnoreCase)
                    ? lists.FirstOrDefault(l => (string)l.Json["wellknownListName"] == "defaultList")
                    : null);
            if (list == null)
            {
                await ErrorAsync(ctx, 404, "ErrorItemNotFound", "The specified object was not found in the store.");
                return;
            }

            if (s.Length == 3)
            {
                await JsonAsync(ctx, Select(ctx, TodoListJson(list)));
            }
            else if (s[3].Equals("tasks", StringComparison.OrdinalIgnoreCase) && s.Length == 4)
            {
                await ListAsync(ctx, list.Items, 10, "tasks", false);
            }
            else if (s[3].Equals("tasks", StringComparison.OrdinalIgnoreCase) && s.Length == 5)
            {
                JsonObject task = list.Items.FirstOrDefault(x => (string)x["id"] == s[4]);
                if (task == null)
                {
                    await ErrorAsync(ctx, 404, "ErrorItemNotFound", "The specified object was not found in the store.");
                    return;
                }

                await JsonAsync(ctx, Select(ctx, task));
            }
            else
            {
                await BadSegmentAsync(ctx, s[3]);
            }
        }

        // ------------------------------------------------------------------ drives

        private static JsonObject DriveJson(DriveEntry d)
        {
            DateTimeOffset created = Directory.Exists(d.RootPath)
                ? new DateTimeOffset(Directory.GetCreationTimeUtc(d.RootPath), TimeSpan.Zero)
                : DateTimeOffset.UnixEpoch;
            return new JsonObject
            {
                ["id"] = d.Id,
                ["name"] = d.Name,
                ["driveType"] = d.DriveType,
                ["description"] = "",
                ["webUrl"] = d.WebUrl,
                ["createdDateTime"] = TenantStore.FormatDate(created),
                ["lastModifiedDateTime"] = TenantStore.FormatDate(created),
                ["owner"] = new JsonObject { ["user"] = new JsonObject { ["id"] = d.OwnerId, ["displayName"] = d.OwnerName } }
            };
        }

        private static JsonObject ItemJson(HttpContext ctx, DriveEntry drive, DriveItemEntry item)
        {
            DateTime written = File.Exists(item.FullPath) || Directory.Exists(item.FullPath)
                ? File.GetLastWriteTimeUtc(item.FullPath)
                : DateTime.UnixEpoch;
            DateTime born = File.Exists(item.FullPath) || Directory.Exists(item.FullPath)
                ? File.GetCreationTimeUtc(item.FullPath)
                : DateTime.UnixEpoch;
            string created = TenantStore.FormatDate(new DateTimeOffset(born < written ? born : written, TimeSpan.Zero));
            string modified = TenantStore.FormatDate(new DateTimeOffset(written, TimeSpan.Zero));
            var json = new JsonObject
            {
                ["id"] = item.Id,
                ["name"] = item.Name,
                ["size"] = TenantStore.SizeOf(item),
                ["createdDateTime"] = created,
                ["lastModifiedDateTime"] = modified,
                ["eTag"] = $"\"{{{item.Id}}},{written.Ticks % 100000}\"",
                ["webUrl"] = drive.WebUrl + (item.IsRoot ? "" : "/" + string.Join("/", item.RelPath.Split('/').Select(Uri.EscapeDataString))),
                ["fileSystemInfo"] = new JsonObject { ["createdDateTime"] = created, ["lastModifiedDateTime"] = modified },
                ["createdBy"] = new JsonObject { ["user"] = new JsonObject { ["displayName"] = drive.OwnerName } },
                ["lastModifiedBy"] = new JsonObject { ["user"] = new JsonObject { ["displayName"] = drive.OwnerName } }
            };

            var parent = new JsonObject { ["driveId"] = drive.Id, ["driveType"] = drive.DriveType };
            if (!item.IsRoot)
            {
                string parentRel = item.RelPath.Contains('/') ? item.RelPath.Substring(0, item.RelPath.LastIndexOf('/')) : "";
                parent["id"] = item.ParentId;
                parent["name"] = parentRel.Length == 0 ? "root" : parentRel.Substring(parentRel.LastIndexOf('/') + 1);
                parent["path"] = "/drives/" + drive.Id + "/root:" + (parentRel.Length == 0 ? "" : "/" + parentRel);
            }

            json["parentReference"] = parent;
            if (item.IsRoot)
            {
                json["root"] = new JsonObject();
            }

            if (item.IsFolder)
            {
                json["folder"] = new JsonObject { ["childCount"] = TenantStore.ChildCount(item) };
            }
            else
            {
                json["file"] = new JsonObject { ["mimeType"] = ContentType(item.Name) };
                json["@microsoft.graph.downloadUrl"] = $"{ctx.Request.Scheme}://{ctx.Request.Host}/_download/{drive.Id}/{item.Id}";
            }

            return json;
        }

        private static string ContentType(string name)
        {
            return s_contentTypes.TryGetContentType(name, out string type) ? type : "application/octet-stream";
        }

        /// <summary>
        /// The routes below a drive: "", root, root/children, items/{id}, items/{id}/children,
        /// items/{id}/content, items/{id}/versions/{v}/content (the current content), items/{id}/permissions.
        /// </summary>
        private async Task DriveAsync(HttpContext ctx, DriveEntry drive, string[] s)
        {
            if (s.Length == 0)
            {
                await JsonAsync(ctx, Select(ctx, DriveJson(drive)));
                return;
            }

            DriveItemEntry item;
            string[] sub;
            if (s[0].Equals("root", StringComparison.OrdinalIgnoreCase))
            {
                item = Store.FindItem(drive, "root");
                sub = s[1..];
            }
            else if (s[0].Equals("items", StringComparison.OrdinalIgnoreCase) && s.Length >= 2)
            {
                item = Store.FindItem(drive, s[1]);
                sub = s[2..];
            }
            else
            {
                await BadSegmentAsync(ctx, s[0]);
                return;
            }

            if (item == null)
            {
                await ErrorAsync(ctx, 404, "itemNotFound", "The resource could not be found.");
                return;
            }

            if (sub.Length == 0)
            {
                await JsonAsync(ctx, Select(ctx, ItemJson(ctx, drive, item)));
            }
            else if (sub.Length == 1 && sub[0].Equals("children", StringComparison.OrdinalIgnoreCase))
            {
                await ListAsync(ctx, Store.Children(drive, item).Select(c => ItemJson(ctx, drive, c)).ToList(), 200, "items", false);
            }
            else if ((sub.Length == 1 && sub[0].Equals("content", StringComparison.OrdinalIgnoreCase)) ||
                     (sub.Length == 3 && sub[0].Equals("versions", StringComparison.OrdinalIgnoreCase) && sub[2].Equals("content", StringComparison.OrdinalIgnoreCase)))
            {
                // versions/{v}/content returns the file's current bytes whatever v is, because the
                // files here have no history. Graph returns the content of that version.
                await ContentAsync(ctx, item);
            }
            else if (sub.Length == 1 && sub[0].Equals("permissions", StringComparison.OrdinalIgnoreCase))
            {
                // Permissions always come back as an empty list in this stub. Graph lists the
                // item's sharing permissions.
                await ListAsync(ctx, new List<JsonObject>(), 100, "permissions", false);
            }
            else
            {
                await BadSegmentAsync(ctx, sub[0]);
            }
        }

        /// <summary>
        /// A file's bytes; a Range header (bytes=a-b, a-, -n) gets 206 with Content-Range, a range
        /// past the end 416, no Range 200 with the whole file.
        /// </summary>
        private static async Task ContentAsync(HttpContext ctx, DriveItemEntry item)
        {
            if (item == null)
            {
                await ErrorAsync(ctx, 404, "itemNotFound", "The resource could not be found.");
                return;
            }

            if (item.IsFolder)
            {
                await ErrorAsync(ctx, 400, "invalidRequest", "The item is a folder and has no content.");
                return;
            }

            await Results.File(item.FullPath, ContentType(item.Name), enableRangeProcessing: true).ExecuteAsync(ctx);
        }

        // ------------------------------------------------------------------ sites

        private static JsonObject SiteJson(SiteEntry site)
        {
            var json = (JsonObject)site.Json.DeepClone();
            json.Remove("visibility");
            json.Remove("pages");
            return json;
        }

        /// <summary>
        /// sites?search=, sites/{id | host:/path[:]}, .../group, .../sites, .../pages, .../drives,
        /// .../drives/{id}/..., .../drive/...
        /// </summary>
        private async Task SitesAsync(HttpContext ctx, string rest)
        {
            if (rest.Length == 0)
            {
                string search = Query(ctx, "search") ?? Query(ctx, "$search") ?? "";
                search = search.Trim().Trim('"');
                List<JsonObject> sites = Store.Sites()
                    .Where(x => search.Length == 0 || search == "*" ||
                                x.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                                ((string)x.Json["displayName"] ?? "").Contains(search, StringComparison.OrdinalIgnoreCase))
                    .Select(SiteJson)
                    .ToList();
                await ListAsync(ctx, sites, 100, "sites", false);
                return;
            }

            string siteRef;
            string sub;
            int colon = rest.IndexOf(':');
            int slash = rest.IndexOf('/');
            if (colon > 0 && (slash < 0 || colon < slash))
            {
                int second = rest.IndexOf(':', colon + 1);
                siteRef = second < 0 ? rest : rest.Substring(0, second);
                sub = second < 0 ? "" : rest.Substring(second + 1);
            }
            else
            {
                siteRef = slash < 0 ? rest : rest.Substring(0, slash);
                sub = slash < 0 ? "" : rest.Substring(slash);
            }

            SiteEntry site = Store.FindSite(siteRef);
            if (site == null)
            {
                await ErrorAsync(ctx, 404, "itemNotFound", "Requested site could not be found");
                return;
            }

            string[] s = sub.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (s.Length == 0)
            {
                await JsonAsync(ctx, Select(ctx, SiteJson(site)));
                return;
            }

            switch (s[0].ToLowerInvariant())
            {
                case "group" when s.Length == 1:
                    string visibility = (string)site.Json["visibility"];
                    if (string.IsNullOrEmpty(visibility))
                    {
                        await ErrorAsync(ctx, 400, "invalidRequest", "The site is not connected to a Microsoft 365 group.");
                        return;
                    }

                    await JsonAsync(ctx, new JsonObject
                    {
                        ["id"] = TenantStore.MakeGuid("group", site.Name),
                        ["displayName"] = (string)site.Json["displayName"],
                        ["visibility"] = visibility,
                        ["groupTypes"] = new JsonArray("Unified")
                    });
                    return;
                case "sites" when s.Length == 1:
                    // Subsites always come back as an empty list here, whatever the data folder
                    // holds. Graph lists the site's subsites.
                    await ListAsync(ctx, new List<JsonObject>(), 100, "sites", false);
                    return;
                case "pages" when s.Length == 1:
                    var pages = new List<JsonObject>();
                    foreach (JsonObject p in (site.Json["pages"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                    {
                        var page = (JsonObject)p.DeepClone();
                        string name = (string)page["name"] ?? "Home.aspx";
                        page["id"] ??= TenantStore.MakeGuid("page", site.Id, name);
                        page["name"] = name;
                        page["title"] ??= Path.GetFileNameWithoutExtension(name);
                        page["webUrl"] ??= site.WebUrl.TrimEnd('/') + "/SitePages/" + name;
                        pages.Add(page);
                    }

                    await ListAsync(ctx, pages, 100, "pages", false);
                    return;
                case "drives":
                    List<DriveEntry> drives = Store.SiteDrives(site);
                    if (s.Length == 1)
                    {
                        await ListAsync(ctx, drives.Select(DriveJson).ToList(), 100, "drives", false);
                        return;
                    }

                    DriveEntry drive = drives.FirstOrDefault(d => d.Id == s[1]);
                    if (drive == null)
                    {
                        await ErrorAsync(ctx, 404, "itemNotFound", "The drive cannot be found.");
                        return;
                    }

                    await DriveAsync(ctx, drive, s[2..]);
                    return;
                case "drive":
                    List<DriveEntry> all = Store.SiteDrives(site);
                    DriveEntry main = all.FirstOrDefault(d => d.Name.Equals("Documents", StringComparison.OrdinalIgnoreCase)) ?? all.FirstOrDefault();
                    if (main == null)
                    {
                        await ErrorAsync(ctx, 404, "itemNotFound", "The site has no document library.");
                        return;
                    }

                    await DriveAsync(ctx, main, s[1..]);
                    return;
                default:
                    await BadSegmentAsync(ctx, s[0]);
                    return;
            }
        }

        // ------------------------------------------------------------------ responses, paging, $select

        private static string Query(HttpContext ctx, string name)
        {
            string value = ctx.Request.Query[name];
            if (value == null && name.StartsWith('$'))
            {
                value = ctx.Request.Query[name.Substring(1)];
            }

            return value;
        }

        /// <summary>
        /// Keeps the $select-ed properties (plus id and @-annotations); "*" or no $select keeps all.
        /// </summary>
        private static JsonObject Select(HttpContext ctx, JsonObject source)
        {
            string select = Query(ctx, "$select");
            var result = new JsonObject();
            HashSet<string> keep = null;
            if (!string.IsNullOrWhiteSpace(select))
            {
                keep = new HashSet<string>(select.Split(',').Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
                if (keep.Contains("*"))
                {
                    keep = null;
                }
            }

            foreach (KeyValuePair<string, JsonNode> kv in source)
            {
                if (keep == null || kv.Key == "id" || kv.Key.StartsWith('@') || keep.Contains(kv.Key))
                {
                    result[kv.Key] = kv.Value?.DeepClone();
                }
            }

            return result;
        }

        /// <summary>
        /// Writes one page of a collection. $top (default per resource, at most 999) sets the page size; $skip or $skiptoken the start. When more remain,
        /// @odata.nextLink is an absolute URL on the request's own scheme and host that keeps the
        /// other query options; Outlook-style resources page with $skip, the others with $skiptoken.
        /// </summary>
        private static async Task ListAsync(HttpContext ctx, IReadOnlyList<JsonObject> items, int defaultTop, string context, bool outlookStyle)
        {
            int top = int.TryParse(Query(ctx, "$top"), out int t) ? t : defaultTop;
            top = Math.Clamp(top, 1, 999);

            int skip = int.TryParse(Query(ctx, "$skip"), out int k) ? Math.Max(0, k) : 0;
            string token = Query(ctx, "$skiptoken");
            if (!string.IsNullOrEmpty(token))
            {
                try
                {
                    string text = Encoding.UTF8.GetString(Convert.FromBase64String(token.Replace('-', '+').Replace('_', '/') + new string('=', (4 - token.Length % 4) % 4)));
                    skip = text.StartsWith("offset:", StringComparison.Ordinal) && int.TryParse(text.Substring(7), out int o) ? Math.Max(0, o) : 0;
                }
                catch (FormatException)
                {
                    await ErrorAsync(ctx, 400, "BadRequest", "Invalid $skiptoken.");
                    return;
                }
            }

            var value = new JsonArray();
            foreach (JsonObject item in items.Skip(skip).Take(top))
            {
                value.Add(Select(ctx, item));
            }

            HttpRequest req = ctx.Request;
            var body = new JsonObject
            {
                ["@odata.context"] = $"{req.Scheme}://{req.Host}/{req.Path.Value.TrimStart('/').Split('/')[0]}/$metadata#{context}",
                ["value"] = value
            };
            if (skip + top < items.Count)
            {
                var link = new StringBuilder($"{req.Scheme}://{req.Host}{req.PathBase.ToUriComponent()}{req.Path.ToUriComponent()}");
                char sep = '?';
                foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> q in req.Query)
                {
                    string key = q.Key.TrimStart('$').ToLowerInvariant();
                    if (key == "skip" || key == "skiptoken")
                    {
                        continue;
                    }

                    link.Append(sep).Append(Uri.EscapeDataString(q.Key)).Append('=').Append(Uri.EscapeDataString(q.Value.ToString()));
                    sep = '&';
                }

                if (outlookStyle)
                {
                    link.Append(sep).Append("%24skip=").Append(skip + top);
                }
                else
                {
                    link.Append(sep).Append("%24skiptoken=").Append(B64(Encoding.UTF8.GetBytes("offset:" + (skip + top))));
                }

                body["@odata.nextLink"] = link.ToString();
            }

            await JsonAsync(ctx, body);
        }

        private static async Task JsonAsync(HttpContext ctx, JsonNode body, int status = 200)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(body.ToJsonString(s_writeOptions));
        }

        /// <summary>
        /// A Graph-style error: {"error":{"code","message","innerError":{...}}}.
        /// </summary>
        private static Task ErrorAsync(HttpContext ctx, int status, string code, string message)
        {
            return JsonAsync(ctx, new JsonObject
            {
                ["error"] = new JsonObject
                {
                    ["code"] = code,
                    ["message"] = message,
                    ["innerError"] = new JsonObject
                    {
                        ["date"] = TenantStore.FormatDate(DateTimeOffset.UtcNow),
                        ["request-id"] = Guid.NewGuid().ToString(),
                        ["client-request-id"] = Guid.NewGuid().ToString()
                    }
                }
            }, status);
        }

        /// <summary>
        /// An identity-platform error: {"error","error_description"}.
        /// </summary>
        private static Task OAuthErrorAsync(HttpContext ctx, int status, string error, string description)
        {
            return JsonAsync(ctx, new JsonObject
            {
                ["error"] = error,
                ["error_description"] = description,
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'"),
                ["trace_id"] = Guid.NewGuid().ToString()
            }, status);
        }

        private static Task BadSegmentAsync(HttpContext ctx, string segment)
        {
            return ErrorAsync(ctx, 400, "BadRequest", $"Resource not found for the segment '{segment}'.");
        }
    }
}
