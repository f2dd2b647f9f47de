/*
 * Calls the Microsoft Graph To Do API for one user at a time to create a task list, list the
 * top-level lists, list every task in a list and read a single task. Each public method clears its
 * error argument and asks the shared TokkenHandler for a bearer token. It then opens a fresh
 * HttpClient, blocks on the request with .Result and deserializes the JSON with Newtonsoft into
 * the Graph* classes at the end of the file. List results are then mapped to FolderInfo or
 * TaskInfo. Failures do not throw out of these methods: they come back through the ref error
 * string along with null or a possibly partial list, and Graph errors and exceptions are logged.
 * The logger may be null, since every use goes through ?..
 */
using CommonAPI;
using LocalOprations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using static System.Net.WebRequestMethods;

namespace MOCommunicator
{
    public class TaskOperations
    {
        /// <summary>
        /// Shared token source; its GetToken caches the Graph token, so calling it at the start of
        /// every method does not fetch a new token each time.
        /// </summary>
        TokkenHandler m_objTokenHandler = null;
        LogGenerator m_objLogger = null;

        CExecutionHandlerForBackend m_CExeHandler = null;

        public TaskOperations(LogGenerator objLogger, TokkenHandler objTokenHandler, CExecutionHandlerForBackend cExecutionHandler)
        {
            m_objTokenHandler = objTokenHandler;
            m_objLogger = objLogger;
            m_CExeHandler = cExecutionHandler;
        }

        /// <summary>
        /// Creates a To Do list named displayName at the top level of userSmtp's To Do and returns
        /// the Graph id of the new list, or null with error set.
        /// </summary>
        public string CreateTaskFolder(string parentFolderId, string displayName, string userSmtp, ref string error)
        {
            // Cleared first because GetToken only writes error on failure and never clears it; the
            // check below treats any non-empty text as a failed token fetch.
            error = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(userSmtp))
                { 
                    error = "User SMTP is required.";
                    return null;
                }

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    error = "Display name cannot be empty.";
                    return null;
                }

                // GetToken can return an older cached token or an empty string even when it fails,
                // so both error and the token are tested.
                string token = m_objTokenHandler.GetToken(ref error);
                if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(token))
                {
                    m_objLogger?.WriteLog($"CreateTaskFolder: Token generation failed. Error={error}", 54, "CreateTaskFolder");
                    return null;
                }

                // A new client per call, so the bearer header set on it applies only to this
                // request.
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", token);

                    // Create at root of To Do
                    string url = GraphEndpoints.Graph + $"/v1.0/users/{userSmtp}/todo/lists";

                    // The anonymous object serializes to a JSON body holding just displayName.
                    var payload = new { displayName = displayName };
                    string json = JsonConvert.SerializeObject(payload);
                    HttpContent content = new StringContent(json, Encoding.UTF8, "application/json");

                    // Blocks the calling thread; a failure status does not throw and is handled
                    // below, while a network failure surfaces from .Result as an
                    // AggregateException, whose generic message ends up in error.
                    HttpResponseMessage response = httpClient.PostAsync(url, content).Result;
                    string responseContent = response.Content.ReadAsStringAsync().Result;

                    if (response.IsSuccessStatusCode)
                    {
                        // Only id and displayName are bound; if the body deserializes to null,
                        // folder?.id makes the method return null while error stays empty.
                        GraphTaskFolder folder = JsonConvert.DeserializeObject<GraphTaskFolder>(responseContent);
                        m_objLogger?.WriteLog($"[INFO] CreateTaskFolder: Folder created. Name={displayName}, Id={folder?.id}, user={userSmtp}", 73, "CreateTaskFolder");
                        return folder?.id;
                    }
                    else
                    {
                        // error carries the status name and the raw Graph body, for example a
                        // Forbidden status followed by Graph's JSON error object.
                        error = $"[Graph Error]: {response.StatusCode} - {responseContent}";
                        m_objLogger?.WriteLog($"CreateTaskFolder failed: {error}", 79, "CreateTaskFolder");
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"CreateTaskFolder Exception: {ex}", 87, "CreateTaskFolder");
                return null;
            }
        }

        /// <summary>
        /// Reads one task by id and returns the full GraphTaskItem with body, status and dates, or
        /// null with error set. When listId is null or empty the user's default list is used.
        /// </summary>
        public GraphTaskItem GetTaskContent(string userSmtp, string listId, string taskId, ref string error)
        {
            error = string.Empty;
            try
            {
                string token = m_objTokenHandler.GetToken(ref error);
                // A token failure returns null without logging, passing the handler's error text
                // back unchanged.
                if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(token))
                {
                    return null;
                }

                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", token);

                    // defaultTaskList is Graph's alias for the user's default To Do list, so
                    // callers need not know that list's id.
                    string listSegment = string.IsNullOrEmpty(listId) ? "defaultTaskList" : listId;
                    // userSmtp, the list segment and taskId are inserted into the path as given,
                    // without escaping.
                    string url = GraphEndpoints.Graph + $"/v1.0/users/{userSmtp}/todo/lists/{listSegment}/tasks/{taskId}";

                    HttpResponseMessage response = httpClient.GetAsync(url).Result;
                    string responseContent = response.Content.ReadAsStringAsync().Result;

                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<GraphTaskItem>(responseContent);
                    }
                    else
                    {
                        error = $"[Graph Error]: {response.StatusCode} - {responseContent}";
                        m_objLogger?.WriteLog("GetTaskContent failed: " + error, 206, "GetTaskContent");
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"GetTaskContent Exception: {ex}", 214, "GetTaskContent");
                return null;
            }
        }

        /// <summary>
        /// With no parentFolderId this returns the user's top-level lists. With one, it returns no
        /// folders, as To Do lists have no sub-lists. Only the first page is read, and on failure
        /// the list comes back partly filled or empty with error set.
        /// </summary>
        public List<FolderInfo> GetTaskFolders(string userId, string parentFolderId, ref string error)
        {
            error = string.Empty;
            List<FolderInfo> folders = new List<FolderInfo>();

            try
            {
                string token = m_objTokenHandler.GetToken(ref error);

                if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(token))
                {
                    return folders;
                }

                using (HttpClient httpClient = new HttpClient())
                {
                    // The token check above already returned on failure, so the header here always
                    // carries a token that GetToken reported without error.
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    string url;
                    bool isRootLevel = string.IsNullOrEmpty(parentFolderId);
                    if (isRootLevel)
                    {
                        // Root-level folders
                        url = GraphEndpoints.Graph + "/v1.0/users/" + userId + "/todo/lists";
                    }
                    else
                    {
                        // A To Do list holds tasks, never lists: it has no sub-folders.
                        return folders;
                    }

                    HttpResponseMessage response = httpClient.GetAsync(url).Result;
                    string responseContent = response.Content.ReadAsStringAsync().Result;

                    if (response.IsSuccessStatusCode)
                    {
                        if (isRootLevel)
                        {
                            var folderResponse = JsonConvert.DeserializeObject<GraphTaskFolderResponse>(responseContent);
                            if (folderResponse?.value != null)
                            {
                                // Lists are matched only by displayName, ignoring case, so any
                                // list whose name equals Flagged Emails in any casing is dropped
                                // too.
                                foreach (var folder in folderResponse.value)
                                {
                                    // Skip the Flagged Emails list
                                    if (!string.Equals(folder.displayName, "Flagged Emails", StringComparison.OrdinalIgnoreCase))
                                    {
                                        folders.Add(new FolderInfo { Id = folder.id, DisplayName = folder.displayName });
                                    }
                                }
                            }
                        }
                        else
                        {
                            var folderResponse = JsonConvert.DeserializeObject<GraphTaskFolderResponse>(responseContent);
                            if (folderResponse?.value != null)
                            {
                                foreach (var folder in folderResponse.value)
                                {
                                    folders.Add(new FolderInfo { Id = folder.id, DisplayName = folder.displayName });
                                }
                            }
                        }
                    }
                    else
                    {
                        // The status and raw body are joined with a newline; folders stays empty
                        // because nothing is added before a successful response.
                        error = $"[Graph Error]: {response.StatusCode}\n{responseContent}";
                        m_objLogger?.WriteLog("GetTaskFolders failed: " + error, 302, "GetTaskFolders");
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"GetTaskFolders Exception: {ex}", 309, "GetTaskFolders");
            }

            // Reached after success, a Graph error or an exception alike, so the logged count can
            // be 0 while error is set; the token failure and non-root returns skip this line.
            m_objLogger?.WriteLog($"[INFO] Data fetched successfully. Count: {folders.Count}", 312, "GetTaskFolders");
            return folders;
        }

        /// <summary>
        /// Collects every task in a list by following Graph paging, using the default list when
        /// taskFolderId is null or empty. Each task becomes a TaskInfo holding its id, its title as
        /// Subject and a parsed start date.
        /// </summary>
        public List<TaskInfo> GetTaskItemsList(string userId, string taskFolderId, ref string error)
        {
            error = string.Empty;

            List<TaskInfo> tasks = new List<TaskInfo>();

            try
            {
                string token = m_objTokenHandler.GetToken(ref error);

                if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(token))
                {
                    return tasks;
                }

                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    string listId = string.IsNullOrEmpty(taskFolderId) ? "defaultTaskList" : taskFolderId;
                    string url = GraphEndpoints.Graph + $"/v1.0/users/{userId}/todo/lists/{listId}/tasks";

                    // Pagination handling
                    while (!string.IsNullOrEmpty(url))
                    {
                        // One request per page. The url is then replaced by that page's
                        // @odata.nextLink, an absolute URL, so the client needs no base address.
                        // Example: if Graph returns 10 tasks per page, a list of 25 takes three
                        // requests, and the third page has no next link, which ends the loop.
                        HttpResponseMessage response = httpClient.GetAsync(url).Result;
                        string responseContent = response.Content.ReadAsStringAsync().Result;

                        if (response.IsSuccessStatusCode)
                        {
                            // If deserialization yields null, the next link read below is null too
                            // and the loop ends after this page.
                            var taskResponse = JsonConvert.DeserializeObject<GraphTaskItemResponse>(responseContent);
                            if (taskResponse != null && taskResponse.value != null)
                            {
                                foreach (var task in taskResponse.value)
                                {
                                    DateTime? createtime = null;
                                    // createdTime comes from startDateTime, not the task's
                                    // creation time. DateTimeTimeZone.DateTime is a non-nullable
                                    // DateTime, so its text is never empty; the value is formatted
                                    // and re-parsed in the current culture. The TimeZone name is
                                    // not applied. A task with no startDateTime keeps createdTime
                                    // null.
                                    if (task.startDateTime != null && !string.IsNullOrEmpty(task.startDateTime.DateTime.ToString()) && DateTime.TryParse(task.startDateTime.DateTime.ToString(), out DateTime  parsedTime))
                                    {
                                        createtime = parsedTime;
                                    }
                                    tasks.Add(new TaskInfo
                                    {
                                        Id = task.id,
                                        Subject = task.title,
                                        createdTime = createtime 
                                    });
                                }
                            }

                            // Check for next page
                            url = taskResponse?.ODataNextLink;
                        }
                        else
                        {
                            // Stops at the first failing page; tasks gathered from earlier pages
                            // stay in the returned list alongside error.
                            error = $"[Graph Error]: {response.StatusCode} \n {responseContent}";
                            m_objLogger?.WriteLog("GetTaskItemsList failed: " + error, 369, "GetTaskItemsList");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"GetTaskItemsList Exception: {ex}", 376, "GetTaskItemsList");
            }

            // Logged on every path past the token check, failures included, so the count only
            // reports how many tasks were gathered.
            m_objLogger?.WriteLog($"[SUCCESS] Total tasks fetched successfully. Count: {tasks.Count}, user={userId}", 379, "GetTaskItemsList");
            return tasks;
        }
    }

    /// <summary>
    /// Flattened list entry built by GetTaskFolders from a Graph list's id and displayName.
    /// </summary>
    public class FolderInfo
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Flattened task built by GetTaskItemsList; createdTime holds the task's parsed start date, or
    /// null when none was given.
    /// </summary>
    public class TaskInfo
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public DateTime? createdTime { get; set; }
    }

    /// <summary>
    /// Only id and displayName are bound from a Graph list object; any other fields in the response
    /// are ignored when deserializing.
    /// </summary>
    public class GraphTaskFolder
    {
        public string id { get; set; }
        public string displayName { get; set; }
    }

    /// <summary>
    /// Graph returns collections inside a value array; no next-link property is mapped here.
    /// </summary>
    public class GraphTaskFolderResponse
    {
        public List<GraphTaskFolder> value { get; set; }
    }

    /// <summary>
    /// Task as Graph returns it, read by GetTaskContent and by each page of GetTaskItemsList.
    /// isReminderOn is false when the field is absent, and each date is a DateTimeTimeZone.
    /// </summary>
    public class GraphTaskItem
    {
        public string id { get; set; }
        public string title { get; set; }
        public string importance { get; set; }
        public string status { get; set; }
        public ItemBody body { get; set; }

        public DateTimeTimeZone startDateTime { get; set; }
        public DateTimeTimeZone dueDateTime { get; set; }
        public DateTimeTimeZone completedDateTime { get; set; }
        public bool isReminderOn { get; set; }
        public DateTimeTimeZone reminderDateTime { get; set; }
    }

    /// <summary>
    /// Graph's pair of a local date-time and a time-zone name. Because DateTime is non-nullable, an
    /// absent dateTime field leaves DateTime.MinValue rather than null.
    /// </summary>
    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
        public string TimeZone { get; set; }
    }


    public class GraphTaskItemResponse
    {
        public List<GraphTaskItem> value { get; set; }

        // Next page link for pagination
        [JsonProperty("@odata.nextLink")]
        public string ODataNextLink { get; set; }
    }
}
