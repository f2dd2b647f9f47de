/*
 * Reads and creates Outlook contacts and contact folders for one mailbox through Microsoft Graph
 * REST calls sent with RestSharp. Each public method builds a URL for either the root or a given
 * folder, then runs the HTTP call inside RetryHelper.ExecuteWithRetry. The retried lambda asks the
 * shared token handler for a token on every attempt and turns a token error into a made-up 401
 * response. Listing methods follow NextLink pages and gather results, while upload and folder
 * creation send one POST. Failures come back through the ref error string, and listing methods
 * also return whatever was gathered before the failure.
 */
using CommonAPI;
using LocalOprations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace MOCommunicator
{
    /// <summary>
    /// Handles Microsoft Graph API operations for Outlook contacts
    /// and contact folders.
    /// </summary>
    public class ContactOprations
    {
        // Base URL for Microsoft Graph
        private static readonly string BaseUrl = GraphEndpoints.Graph + "/beta";
        /// <summary>
        /// Optional logger: every use goes through ?., so null silences logging without breaking
        /// any call.
        /// </summary>
        private CommonAPI.LogGenerator m_objLogger = null;
        /// <summary>
        /// Only handed on to RetryHelper.ExecuteWithRetry; this class never calls it directly.
        /// </summary>
        LocalOprations.CExecutionHandlerForBackend m_CExeHandler = null;
        /// <summary>
        /// Dereferenced without a null check inside every retry lambda, so it must be set before
        /// any Graph method runs.
        /// </summary>
        private TokkenHandler m_objTokenHandler = null;

        /// <summary>
        /// Initializes the Graph client for contact operations.
        /// </summary>
        /// <param name="objTokenHandler"> Provider of Microsoft Graph access tokens </param>
        public ContactOprations(TokkenHandler objTokenHandler, LogGenerator objLogger, CExecutionHandlerForBackend CExeHandle)
        {
            // Stores the collaborators as given, with no validation; the token handler is the one
            // that every request depends on.
            m_objLogger = objLogger;
            m_CExeHandler = CExeHandle;
            m_objTokenHandler = objTokenHandler;
        }
        /// <summary>
        /// Lists contact folders page by page, starting from the mailbox root when folderId is
        /// empty, or from that folder's direct children otherwise. The method does not clear error
        /// on entry, so a caller's earlier value stays unless a failure or the retry helper
        /// overwrites it. On an HTTP failure or exception the folders read from earlier pages are
        /// still returned.
        /// </summary>
        public List<GraphContactFolder> GetContactFolders(
       ref string error,
       string userId,
       string folderId = null)
        {
            var allFolders = new List<GraphContactFolder>();

            try
            {
                m_objLogger?.WriteLog(
                    "[INFO] GetContactFolders started. userId=" + userId +
                    ", folderId=" + folderId);

                string url;

                // IsNullOrEmpty means a whitespace-only folderId goes to the child-folder branch
                // and ends up in the URL.
                if (string.IsNullOrEmpty(folderId))
                {
                    // Root-level contact folders
                    url = GraphEndpoints.Graph + "/v1.0/users/" + userId + "/contactFolders?$top=50";

                    m_objLogger?.WriteLog(
                        "[INFO] Fetching root contact folders.");
                }
                else
                {
                    // Child folders
                    url = GraphEndpoints.Graph + $"/v1.0/users/{userId}/contactFolders/{folderId}/childFolders?$top=999";

                    m_objLogger?.WriteLog(
                        "[INFO] Fetching child folders for folderId=" + folderId);
                }

                // Used only in log text, counting pages from 1.
                int pageNumber = 0;

                // Ends when NextLink is missing, and also when a page deserializes to null,
                // because url is then set to null below.
                while (!string.IsNullOrEmpty(url))
                {
                    pageNumber++;

                    m_objLogger?.WriteLog(
                        $"[DEBUG] Processing folder page {pageNumber}. URL={url}");

                    // Kept apart from error so a token failure reaches the caller only through the
                    // synthetic response content checked below. A new one is made for each page.
                    string lambdaError = string.Empty;

                    RestResponse response =
                            RetryHelper.ExecuteWithRetry(() =>
                            {
                                // The token is fetched inside the lambda so each retry attempt
                                // sends the token that is current at that moment, not one captured
                                // before the first try.
                                var accessToken = m_objTokenHandler.GetToken(ref lambdaError);
                                if (!string.IsNullOrEmpty(lambdaError))
                                {
                                    m_objLogger?.WriteLog(
                                        "[ERROR] Token error. userId=" + userId + ", Error=" + lambdaError);
                                    // A hand-built response has no completed transport status, so
                                    // IsSuccessful is false and the failure branch below copies
                                    // this token message into error.
                                    return new RestResponse
                                    {
                                        StatusCode = HttpStatusCode.Unauthorized,
                                        Content = lambdaError
                                    };
                                }
                                // A new client is bound to the whole URL, query string included,
                                // so the absolute NextLink from Graph can be used unchanged on the
                                // next pass.
                                var client = new RestSharp.RestClient(url);

                                var request = new RestRequest().AddHeader("Authorization", "Bearer " + accessToken);

                                return client.ExecuteGet(request);
                            },
                                ref error, m_objLogger, m_CExeHandler);

                    // Content may hold a Graph error body, the token message from the lambda, or
                    // nothing for a transport failure; whichever it is replaces error.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;

                        m_objLogger?.WriteLog(
                            $"[ERROR] GetContactFolders API failed. " +
                            $"Status={response.StatusCode}, " +
                            $"Error={response.Content}");

                        return allFolders;
                    }

                    // A body that is not JSON throws here and is handled by the outer catch; the
                    // body "null" yields null, which ends the loop.
                    var pageResult =
                        JsonConvert.DeserializeObject<GraphContactFolderResponse>(response.Content);

                    // An empty page is not an end condition; paging continues as long as NextLink
                    // is present.
                    if (pageResult?.value != null && pageResult.value.Count > 0)
                    {
                        allFolders.AddRange(pageResult.value);

                        m_objLogger?.WriteLog(
                            $"[INFO] Fetched {pageResult.value.Count} folders. Total={allFolders.Count}");
                    }
                    else
                    {
                        m_objLogger?.WriteLog(
                            "[DEBUG] No folders found in this page.");
                    }

                    if (!string.IsNullOrEmpty(pageResult?.NextLink))
                    {
                        m_objLogger?.WriteLog(
                            "[DEBUG] Moving to next folder page.");
                    }
                    else
                    {
                        m_objLogger?.WriteLog(
                            "[INFO] No more folder pages.");
                    }

                    // For example, pages of 50, 50 and 12 folders with NextLink set on the first
                    // two give 112 folders, and the third page's missing NextLink sets url to
                    // null.
                    url = pageResult?.NextLink;
                }

                m_objLogger?.WriteLog(
                    $"[SUCCESS] GetContactFolders completed. " +
                    $"Total folders={allFolders.Count}, userId={userId}");

                return allFolders;
            }
            catch (Exception ex)
            {
                // Only the message reaches the caller; the full exception, with stack trace, goes
                // to the log.
                error = ex.Message;

                m_objLogger?.WriteLog(
                    $"[EXCEPTION] GetContactFolders failed. userId={userId}, Error={ex}");

                return allFolders;
            }
        }
        /// <summary>
        /// Lists contacts from the beta endpoint, from the default Contacts folder or a given
        /// folder, in pages of 100 with every property selected. Unlike GetContactFolders it clears
        /// error on entry, so an empty error after the call means no failure was recorded. Partial
        /// results are returned on failure, as in the folder listing.
        /// </summary>
        public List<Contact> GetContactItemsList(
        ref string error,
        string userId,
        string folderId = null)
        {
            error = string.Empty;

            var allContacts = new List<Contact>();

            // Page size and property selection
            const string selectProps = "$top=100&$select=*";


            try
            {
                m_objLogger?.WriteLog(
                    "[INFO] GetContactItemsList started. userId=" + userId + ", folderId=" + folderId);

                string url;

                // Whitespace-only folderId is treated as a real id here too, because the test is
                // IsNullOrEmpty.
                if (string.IsNullOrEmpty(folderId))
                {
                    // Default Contacts folder
                    url = BaseUrl + "/users/" + userId + "/contacts?" + selectProps;

                    m_objLogger?.WriteLog(
                        "[INFO] Fetching contacts from root folder.");
                }
                else
                {
                    // Specific folder
                    url = $"{BaseUrl}/users/{userId}/contactFolders/{folderId}/contacts?{selectProps}";

                    m_objLogger?.WriteLog(
                        "[INFO] Fetching contacts from folderId=" + folderId);
                }

                int pageNumber = 0;

                // Same NextLink loop as GetContactFolders; a null page result also ends it.
                while (!string.IsNullOrEmpty(url))
                {
                    pageNumber++;

                    m_objLogger?.WriteLog(
                        $"[DEBUG] Processing contact page {pageNumber}. URL={url}");

                    string lambdaError = string.Empty;

                    // The retry lambda matches the folder listing: a token is fetched per attempt,
                    // a token error becomes a synthetic 401, and a new client is built per
                    // attempt.
                    RestResponse response =
                            RetryHelper.ExecuteWithRetry(() =>
                            {
                                var accessToken = m_objTokenHandler.GetToken(ref lambdaError);
                                if (!string.IsNullOrEmpty(lambdaError))
                                {
                                    m_objLogger?.WriteLog(
                                        "[ERROR] Token error. userId=" + userId + ", Error=" + lambdaError);
                                    return new RestResponse
                                    {
                                        StatusCode = HttpStatusCode.Unauthorized,
                                        Content = lambdaError
                                    };
                                }
                                var client = new RestSharp.RestClient(url);

                                var request = new RestRequest().AddHeader("Authorization", "Bearer " + accessToken);

                                return client.ExecuteGet(request);
                            },
                                ref error, m_objLogger, m_CExeHandler);

                    // The first failed page stops paging; contacts from earlier pages stay in the
                    // returned list.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;

                        m_objLogger?.WriteLog(
                            $"[ERROR] GetContactItemsList API failed. " +
                            $"Status={response.StatusCode}, " +
                            $"Error={response.Content}");

                        return allContacts;
                    }

                    var pageResult =
                        JsonConvert.DeserializeObject<GraphContactsResponse>(response.Content);

                    if (pageResult?.Value != null && pageResult.Value.Count > 0)
                    {
                        // Items are added one at a time and any exception from Add is ignored, so
                        // one failed add does not drop the rest of the page.
                        for (int i = 0; i < pageResult.Value.Count; i++)
                        {
                            try
                            {
                                allContacts.Add(pageResult.Value[i]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        // An empty page still moves on if NextLink is present.
                        m_objLogger?.WriteLog(
                            "[DEBUG] No contacts found in this page.");
                    }



                    // NextLink already holds the top and select query from the first request, so
                    // selectProps is never added again.
                    url = pageResult?.NextLink;
                }

                m_objLogger?.WriteLog(
                    $"[SUCCESS] GetContactItemsList completed. " +
                    $"Total contacts={allContacts.Count}, userId={userId}");

                return allContacts;
            }
            catch (Exception ex)
            {
                // Contacts gathered before the exception are returned with the message in error.
                error = ex.Message;

                m_objLogger?.WriteLog(
                    $"[EXCEPTION] GetContactItemsList failed. userId={userId}, Error={ex}");

                return allContacts;
            }
        }

        /// <summary>
        /// Same paging as GetContactItemsList but against the v1.0 endpoint, logging the running
        /// total after each page.
        /// </summary>
        public List<Contact> GetContactItemsListInResponse(
        ref string error,
        string userId,
        string folderId = null)
        {
            // Cleared on entry, so an empty value after the call means this method recorded no
            // failure.
            error = string.Empty;

            var allContacts = new List<Contact>();

            // Page size and property selection
            const string selectProps = "$top=100&$select=*";


            try
            {
                // The log text matches GetContactItemsList, so entries from the two methods differ
                // only by the URL in the debug lines.
                m_objLogger?.WriteLog(
                    "[INFO] GetContactItemsList started. userId=" + userId + ", folderId=" + folderId);

                string url;

                if (string.IsNullOrEmpty(folderId))
                {
                    // Default Contacts folder
                    url = GraphEndpoints.Graph + "/v1.0/users/" + userId + "/contacts?" + selectProps;

                    m_objLogger?.WriteLog(
                        "[INFO] Fetching contacts from root folder.");
                }
                else
                {
                    // Specific folder
                    url = GraphEndpoints.Graph + $"/v1.0/users/{userId}/contactFolders/{folderId}/contacts?{selectProps}";

                    m_objLogger?.WriteLog(
                        "[INFO] Fetching contacts from folderId=" + folderId);
                }

                int pageNumber = 0;

                while (!string.IsNullOrEmpty(url))
                {
                    pageNumber++;

                    m_objLogger?.WriteLog(
                        $"[DEBUG] Processing contact page {pageNumber}. URL={url}");

                    string lambdaError = string.Empty;

                    // Same per-attempt token fetch, synthetic 401 on token error, and fresh client
                    // per attempt as the other listing methods.
                    RestResponse response =
                            RetryHelper.ExecuteWithRetry(() =>
                            {
                                var accessToken = m_objTokenHandler.GetToken(ref lambdaError);
                                if (!string.IsNullOrEmpty(lambdaError))
                                {
                                    m_objLogger?.WriteLog(
                                        "[ERROR] Token error. userId=" + userId + ", Error=" + lambdaError);
                                    return new RestResponse
                                    {
                                        StatusCode = HttpStatusCode.Unauthorized,
                                        Content = lambdaError
                                    };
                                }
                                var client = new RestSharp.RestClient(url);

                                var request = new RestRequest().AddHeader("Authorization", "Bearer " + accessToken);

                                return client.ExecuteGet(request);
                            },
                                ref error, m_objLogger, m_CExeHandler);

                    // Stops at the first failed page and returns the contacts gathered so far.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;

                        m_objLogger?.WriteLog(
                            $"[ERROR] GetContactItemsList API failed. " +
                            $"Status={response.StatusCode}, " +
                            $"Error={response.Content}");

                        return allContacts;
                    }

                    var pageResult =
                        JsonConvert.DeserializeObject<GraphContactsResponse>(response.Content);

                    if (pageResult?.Value != null && pageResult.Value.Count > 0)
                    {
                        // Adds the whole page at once; unlike GetContactItemsList there is no
                        // per-item guard.
                        allContacts.AddRange(pageResult.Value);
                        m_objLogger?.WriteLog(
                                $"[INFO] Fetched {pageResult.Value.Count} contacts. Total={allContacts.Count}");

                    }
                    else
                    {
                        m_objLogger?.WriteLog(
                            "[DEBUG] No contacts found in this page.");
                    }
                    // Only logging; the loop condition alone decides whether another page is
                    // fetched.
                    if (!string.IsNullOrEmpty(pageResult?.NextLink))
                    {
                        m_objLogger?.WriteLog(
                            "[DEBUG] Moving to next contact page.");
                    }
                    else
                    {
                        m_objLogger?.WriteLog(
                            "[INFO] No more contact pages.");
                    }

                    url = pageResult?.NextLink;
                }

                m_objLogger?.WriteLog(
                    $"[SUCCESS] GetContactItemsList completed. " +
                    $"Total contacts={allContacts.Count}, userId={userId}");

                return allContacts;
            }
            catch (Exception ex)
            {
                // The exception message replaces error, and the partial list is still returned.
                error = ex.Message;

                m_objLogger?.WriteLog(
                    $"[EXCEPTION] GetContactItemsList failed. userId={userId}, Error={ex}");

                return allContacts;
            }
        }



        // ----------------------------------------------------
        // UPLOAD CONTACT (GRAPH JSON PAYLOAD)
        // ----------------------------------------------------
        public void UploadContact(Contact contact, string userId, string folderId, ref string error)
        {
            // Creates one contact by POST to the default Contacts folder or to folderId. Success
            // is marked only by error being left as it was, since error is not cleared on entry
            // and nothing is returned.
            try
            {
                m_objLogger?.WriteLog("[INFO] UploadMapiContact started. userId=" + userId +
                ", folderId=" + folderId);

                // A null contact is reported through error before anything else is checked.
                if (contact == null)
                {
                    error = "MapiContact is null.";
                    m_objLogger?.WriteLog("[ERROR] UploadMapiContact failed. Reason: " +
                        error + ", userId=" + userId);
                    return;
                }

                // The fields cleared from here on are changed on the caller's object itself. After
                // this call the passed contact no longer holds its id, timestamps, etag, parent
                // folder, change key or initials.
                if (contact.Id != null)
                {
                    contact.Id = null;
                }
                if (contact.createdDateTime != null)
                {
                    contact.createdDateTime = null;
                }


                if (contact.ODataEtag != null)
                {
                    contact.ODataEtag = null;
                }
                if (contact.parentFolderId != null)
                {
                    contact.parentFolderId = null;
                }

                if (contact.lastModifiedDateTime != null)
                {
                    contact.lastModifiedDateTime = null;
                }
                if (contact.changeKey != null)
                {
                    contact.changeKey = null;
                }

                if (contact.initials != null)
                { 
                contact.initials = null;
            }

                // Empty collections become null so the null-skipping serializer below leaves them
                // out. A filled list is kept: businessPhones [] is dropped from the body, while
                // ["555"] is sent.
                if (contact.children != null)
                {
                    if (contact.children.Count == 0)
                    {
                        contact.children = null;
                    }
                }
                if (contact.businessPhones != null)
                {
                    if (contact.businessPhones.Count == 0)
                    {
                        contact.businessPhones = null;
                    }
                }
                if (contact.websites != null)
                {
                    if (contact.websites.Count == 0)
                    {
                        contact.websites = null;
                    }
                }
                if (contact.categories != null)
                {
                    if (contact.categories.Count == 0)
                    {
                        contact.categories = null;
                    }
                }

                if (contact.imAddresses != null)
                {
                    if (contact.imAddresses.Count == 0)
                    {
                        contact.imAddresses = null;
                    }
                }
                if (contact.phones != null)
                {
                    if (contact.phones.Count == 0)
                    {
                        contact.phones = null;
                    }
                }

                if (contact.postalAddresses != null)
                {
                    if (contact.postalAddresses.Count == 0)
                    {
                        contact.postalAddresses = null;
                    }
                }
                // Checked only after the contact has been changed, so a missing userId still
                // leaves the caller's contact stripped.
                if (string.IsNullOrWhiteSpace(userId))
                {
                    error = "User ID is missing.";
                    m_objLogger?.WriteLog("[ERROR] UploadMapiContact failed. Reason: " +
                    error);
                    return;
                }


                    // Bound to the beta base, with the relative path below added per request.
                    var client = new RestClient(BaseUrl);



                    // WhenWritingNull drops every null property, including the fields cleared
                    // above, so none of them appears in the POST body. Property names follow
                    // System.Text.Json rules, while responses in this class are read with
                    // Newtonsoft.
                    string jsonBody = System.Text.Json.JsonSerializer.Serialize(contact, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                });

                    m_objLogger?.WriteLog(
                        $"[DEBUG] Contact mapped to Graph JSON. Size={jsonBody?.Length}");

                    // A relative path starting with a slash, joined to the client's base URL.
                    string url;

                    if (string.IsNullOrWhiteSpace(folderId))
                    {
                        url = "/users/" + userId + "/contacts";

                        m_objLogger?.WriteLog("[INFO] Uploading contact to default contacts folder.");
                    }
                    else
                    {
                        url = $"/users/{userId}/contactFolders/{folderId}/contacts";

                        m_objLogger?.WriteLog("[INFO] Uploading contact to folderId=" + folderId);
                    }

                    string lambdaError = string.Empty;

                    // The client and JSON body are built once. Each attempt makes a new request
                    // and fetches a new token, so a retry never reuses a stale Authorization
                    // header.
                    RestResponse response =
                        RetryHelper.ExecuteWithRetry(() =>
                        {
                            var accessToken = m_objTokenHandler.GetToken(ref lambdaError);

                            if (!string.IsNullOrEmpty(lambdaError))
                            {
                                m_objLogger?.WriteLog(
                                    "[ERROR] Token generation failed. userId=" + userId + ", Error=" + lambdaError);

                                return new RestResponse
                                {
                                    StatusCode = HttpStatusCode.Unauthorized,
                                    Content = lambdaError
                                };
                            }

                            var request = new RestRequest(url, Method.Post);
                            request.AddHeader("Authorization", "Bearer " + accessToken);
                            request.AddHeader("Content-Type", "application/json");
                            // Sends the pre-serialized string as-is, so the body is exactly
                            // jsonBody and is not serialized a second time.
                            request.AddStringBody(jsonBody, DataFormat.Json);

                            m_objLogger?.WriteLog(
                                "[INFO] Sending request to Graph API for contact upload.");

                            return client.Execute(request);
                        },
                        ref error, m_objLogger, m_CExeHandler);

                    // Unlike the listing methods, error gets the status code as well as the body.
                    if (!response.IsSuccessful)
                    {
                        error = $"Graph API Error: {response.StatusCode} - {response.Content}";

                        m_objLogger?.WriteLog(
                            $"[ERROR] UploadMapiContact API failed. userId={userId}, Status={response.StatusCode}, Error={response.Content}");

                        return;
                    }

                    m_objLogger?.WriteLog(
                        "[INFO] Contact uploaded successfully. Parsing response.");

                    // The body is parsed only to check that it reads as a contact; nothing from it
                    // is passed back to the caller.
                    var uploadedContact = JsonConvert.DeserializeObject<Contact>(response.Content);

                    if (uploadedContact == null)
                    {
                        m_objLogger?.WriteLog($"[ERROR] Deserialization failed. Response content: {response.Content}");
                        return;
                    }
                
            }
            catch (Exception e)
            {
                // Prefixed message, so callers can tell exceptions from Graph errors, which start
                // "Graph API Error".
                error = $"Exception occurred: {e.Message}";


                m_objLogger?.WriteLog("[Exception]: in Upload Contacts " + error);
            }
        }
        /// <summary>
        /// Serializes a contact with Newtonsoft and prunes empty values, returning indented JSON.
        /// Any exception yields an empty string rather than a throw.
        /// </summary>
        private string ConvertToJson(Contact contact)
        {
            string sJson = "";
            try
            {
                // Serializing with FromObject follows Newtonsoft naming, which can differ from the
                // System.Text.Json names used in UploadContact.
                JObject jsonObject = JObject.FromObject(contact);

                // Prunes the tree in place before it is turned into text.
                RemoveEmptyProperties(jsonObject);

                sJson = jsonObject.ToString(Formatting.Indented);
                return sJson;

            }
            catch (Exception)
            { }

            return sJson;


        }
        /// <summary>
        /// Each node's children are pruned before its own emptiness is tested, so a parent made
        /// empty by pruning is removed too. For example, {"a":{"b":""},"c":[]} loses b, then a as
        /// an empty object, then c, and ends as {}. Any exception stops pruning partway, and the
        /// tree is left partly pruned.
        /// </summary>
        private static void RemoveEmptyProperties(JToken token)
        {
            // This method recursively goes through the token depth-first
            // and removes children which are empty
            try
            {
                if (token.Type == JTokenType.Object)
                {
                    var jObject = (JObject)token;
                    // A snapshot list is used because Remove would change the live property
                    // collection while the loop runs over it.
                    var children = jObject.Properties().ToList();

                    foreach (JProperty prop in children)
                    {
                        RemoveEmptyProperties(prop.Value);

                        // If the value is still empty, remove the property
                        if (prop.Value.Type == JTokenType.Null ||
                            (prop.Value.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)prop.Value)) ||
                            (prop.Value.Type == JTokenType.Array && !prop.Value.HasValues) ||
                            (prop.Value.Type == JTokenType.Object && !prop.Value.HasValues))
                        {
                            prop.Remove();
                        }
                    }
                }
                else if (token.Type == JTokenType.Array)
                {
                    // Inside arrays, only null, blank strings and empty objects are removed. An
                    // empty array nested in an array is kept.
                    var arr = (JArray)token;
                    // Snapshot again, so item.Remove does not disturb the loop.
                    var children = arr.Children().ToList();

                    foreach (JToken item in children)
                    {
                        RemoveEmptyProperties(item);

                        // If item is still empty (e.g., ""), remove it
                        if (item.Type == JTokenType.Null ||
                            (item.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)item)) ||
                            (item.Type == JTokenType.Object && !item.HasValues))
                        {
                            item.Remove();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates a new contact folder in the user's mailbox.
        /// </summary>
        /// <param name="userId">User mailbox ID</param>
        /// <param name="parentFolderId">Parent folder ID (optional, for nested folders)</param>
        /// <param name="displayName">Name of the new folder</param>
        /// <param name="errorMessage">Error message if failed</param>
        /// <returns>Created folder ID or null on failure</returns>
        public string CreateContactFolder(
        ref string errorMessage,
        string userId,
        string displayName,
        string parentFolderId = null)
        {
            // Cleared on entry. On failure null is returned with error set; on success the new
            // folder id is returned.
            errorMessage = string.Empty;

            try
            {
                m_objLogger?.WriteLog(
                    $"[INFO] CreateContactFolder started. userId={userId}, displayName={displayName}, parentFolderId={parentFolderId}");

                // Both required inputs are checked before any network call; a whitespace-only
                // value counts as missing.
                if (string.IsNullOrWhiteSpace(userId))
                {
                    errorMessage = "User ID is required.";
                    m_objLogger?.WriteLog(
                        "[ERROR] CreateContactFolder failed. Reason: " + errorMessage);
                    return null;
                }

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    errorMessage = "Display name is required.";
                    m_objLogger?.WriteLog(
                        "[ERROR] CreateContactFolder failed. userId=" + userId + ", Reason: " + errorMessage);
                    return null;
                }

                // Uses the beta base. Paths below have no leading slash and are joined to it by
                // RestSharp.
                var client = new RestClient(BaseUrl);

                RestRequest request;

                // An empty parentFolderId creates a top-level folder; otherwise the folder is
                // created under that parent.
                if (string.IsNullOrEmpty(parentFolderId))
                {
                    request = new RestRequest("users/" + userId + "/contactFolders", Method.Post);
                }
                else
                {
                    request = new RestRequest($"users/{userId}/contactFolders/{parentFolderId}/childFolders", Method.Post);
                }
                request.AddHeader("Content-Type", "application/json");
                // The anonymous object serializes to a single displayName property, for example
                // {"displayName":"Clients"}.
                request.AddJsonBody(new
                {
                    displayName = displayName
                });
                string lambdaError = string.Empty;

                // Here, unlike UploadContact, one request object is reused for every attempt,
                // hence the add-or-update of the header shown below.
                RestResponse response =
                        RetryHelper.ExecuteWithRetry(() =>
                        {
                            var accessToken = m_objTokenHandler.GetToken(ref lambdaError);
                            if (!string.IsNullOrEmpty(lambdaError))
                            {
                                m_objLogger?.WriteLog(
                                    "[ERROR] Token generation failed. userId=" + userId + ", Error=" + lambdaError);
                                return new RestResponse
                                {
                                    StatusCode = HttpStatusCode.Unauthorized,
                                    Content = lambdaError
                                };
                            }

                            // The request object is shared across retries, so each attempt
                            // replaces its Authorization header with the fresh token.
                            request.AddOrUpdateHeader("Authorization", "Bearer " + accessToken);

                            m_objLogger?.WriteLog(
                                "[INFO] Sending request to Graph API for folder creation.");

                            return client.Execute(request);
                        },
                        ref errorMessage, m_objLogger, m_CExeHandler);

                // Status code and body are combined into errorMessage, in the same format as
                // UploadContact.
                if (!response.IsSuccessful)
                {
                    errorMessage = $"Graph API Error: {response.StatusCode} - {response.Content}";

                    m_objLogger?.WriteLog(
                        $"[ERROR] CreateContactFolder API failed. userId={userId}, Status={response.StatusCode}, Error={response.Content}");

                    return null;
                }

                // A success body that is not JSON throws and is caught below, returning null.
                var json = JObject.Parse(response.Content);
                // A response without an id gives an empty string, not null, with errorMessage
                // still empty.
                string folderId = json["id"]?.ToString() ?? string.Empty;

                m_objLogger?.WriteLog(
                    $"[SUCCESS] Contact folder created successfully. userId={userId}, folderId={folderId}, displayName={displayName}");

                return folderId;
            }
            catch (Exception ex)
            {
                // Only the message is kept, and unlike the other methods this path writes no log
                // entry.
                errorMessage = ex.Message;

                return null;
            }
        }
    }
}
