/*
 * Reads one user's calendar data from Microsoft Graph v1.0 through RestSharp, sending a bearer
 * token from the shared token handler on every call. The two folder listings return FolderInfo
 * lists and report trouble only through the ref error string and the log, handing back whatever
 * they had gathered. The event reader pages through one calendar's events, deserializes each one
 * into a GraphEvent and rethrows any failure. The model classes below mirror the JSON of a Graph
 * event and are filled by name, with case ignored.
 */
using CommonAPI;
using LocalOprations;
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using RestSharp;

namespace MOCommunicator
{
    public class CalendarOperations
    {
        private TokkenHandler m_objTokenHandler = null;

        private CommonAPI.LogGenerator m_objLogger = null;

        private LocalOprations.CExecutionHandlerForBackend m_CExeHandler = null;

        /// <summary>
        /// Every call needs the token handler. The logger is only used through null-conditional
        /// calls, so it may be null, and the execution handler is only stored here.
        /// </summary>
        public CalendarOperations(TokkenHandler objTokenHandler, CommonAPI.LogGenerator objLogger, CExecutionHandlerForBackend cExecutionHandler)
        {
            m_objTokenHandler = objTokenHandler;
            m_objLogger = objLogger;
            m_CExeHandler = cExecutionHandler;
        }
        /// <summary>
        /// Lists the user's calendars in one request of up to 999 entries, and no further page is
        /// requested. It logs through the logger parameter rather than m_objLogger. On a missing
        /// token, a failed response or an exception it returns the list built so far, with error
        /// holding the reason; that list is empty unless the exception came partway through the
        /// value array.
        /// </summary>
        public List<FolderInfo> getCalendarFolder(string userId, CommonAPI.LogGenerator logger, ref string error)
        {
            var result = new List<FolderInfo>();
            try
            {
                // Get Access Token
                string token = m_objTokenHandler.GetToken(ref error);
                // An empty token means authentication failed, error already holds what GetToken
                // reported, and no request is sent.
                if (string.IsNullOrEmpty(token))
                {
                    logger?.WriteLog($"getCalenderFolder: Access token is null. Error: {error}", 52, "getCalenderFolder");
                    return result;
                }

                var client = new RestClient(GraphEndpoints.Graph + $"/v1.0");
                var request = new RestRequest($"/users/{userId}/calendars?$top=999", Method.Get);
                request.AddHeader("Authorization", $"Bearer {token}");
                request.AddHeader("Accept", "application/json");

                var response = client.Execute(request);

                if (!response.IsSuccessful)
                {
                    logger?.WriteLog($"getCalenderFolder failed: {response.StatusCode} {response.Content}", 65, "getCalenderFolder");
                    // Only the status code goes into error, while the response body goes to the
                    // log.
                    error = $"Graph API call failed: {response.StatusCode}";
                    return result;
                }

                using var doc = JsonDocument.Parse(response.Content);
                // A body without a value array yields an empty list rather than an error.
                if (doc.RootElement.TryGetProperty("value", out var items))
                {
                    foreach (var folder in items.EnumerateArray())
                    {
                        // GetProperty throws if id, name or isDefaultCalendar is missing, and the
                        // catch then returns the folders already added.
                        result.Add(new FolderInfo
                        {
                            Id = folder.GetProperty("id").GetString(),
                            DisplayName = folder.GetProperty("name").GetString(),
                            isDefaultCalendar = folder.GetProperty("isDefaultCalendar").GetBoolean()
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                logger?.WriteLog($"getCalenderFolder Exception: {ex}", 89, "getCalenderFolder");
                return result;
            }
            return result;
        }


        /// <summary>
        /// Lists the child folders of folderId under the user's mailFolders path and reads
        /// displayName rather than name. Failures are handled as in getCalendarFolder. No $top is
        /// set, so only the first page the service returns is read.
        /// </summary>
        public List<FolderInfo> getSubFolders(string userId, string folderId, CommonAPI.LogGenerator logger, ref string error)
        {
            var result = new List<FolderInfo>();
            try
            {
                // Get Access Token
                string token = m_objTokenHandler.GetToken(ref error);
                if (string.IsNullOrEmpty(token))
                {
                    logger?.WriteLog($"getSubFolders: Access token is null. Error: {error}", 105, "getSubFolders");
                    return result;
                }
                var client = new RestClient(GraphEndpoints.Graph + $"/v1.0");


                var request = new RestRequest($"/users/{userId}/mailFolders/{folderId}/childFolders");
                request.AddHeader("Authorization", $"Bearer {token}");
                request.AddHeader("Accept", "application/json");

                var response = client.Execute(request);

                if (!response.IsSuccessful)
                {
                    logger?.WriteLog($"getSubFolders failed: {response.StatusCode} {response.Content}", 120, "getSubFolders");
                    error = $"Graph API call failed: {response.StatusCode}";
                    return result;
                }

                using var doc = JsonDocument.Parse(response.Content);
                if (doc.RootElement.TryGetProperty("value", out var items))
                {
                    foreach (var folder in items.EnumerateArray())
                    {
                        // isDefaultFolder is optional here, so a folder without it, or with false,
                        // gets isDefaultCalendar false.
                        result.Add(new FolderInfo
                        {
                            Id = folder.GetProperty("id").GetString(),
                            DisplayName = folder.GetProperty("displayName").GetString(),
                            isDefaultCalendar = folder.TryGetProperty("isDefaultFolder", out var f) && f.GetBoolean()
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                logger?.WriteLog($"getSubFolders Exception: {ex}", 146, "getSubFolders");
                return result;
            }
            return result;
        }


        // Fetch events directly by specific Calendar ID (works for distinct sub-folders)
        public List<GraphEvent> GetEventsByCalendarId(string userId, string calendarId)
        {
            // This method has no ref error. A failed page is logged and thrown, and the catch logs
            // it again and rethrows, so the caller gets the exception and no partial list. A
            // missing token is the only failure that returns an empty list, apart from the log
            // entry.
            var events = new List<GraphEvent>();
            string error = "";

            try
            {
                // One token is fetched and reused for every page.
                string token = m_objTokenHandler.GetToken(ref error);
                if (string.IsNullOrEmpty(token))
                {
                    m_objLogger?.WriteLog($"GetEventsByCalendarId: Token not found for user {userId}", 167, "GetEventsByCalendarId");
                    return events;
                }
                var client = new RestClient(GraphEndpoints.Graph + $"/v1.0");

                // Endpoint: /users/{userId}/calendars/{calendarId}/events
                string nextLink = $"/users/{userId}/calendars/{calendarId}/events?$top=200&$expand=attachments";
                // Each page holds up to 200 events with their attachments expanded. The loop runs
                // while a response carries @odata.nextLink, and that link replaces the relative
                // path for the next request.
                bool hasMore = true;

                // Graph sends camelCase names, and case-insensitive matching lets them fill the
                // PascalCase GraphEvent properties.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

                while (hasMore)
                {
                    var request = new RestRequest(nextLink, Method.Get);
                    request.AddHeader("Authorization", $"Bearer {token}");
                    request.AddHeader("Accept", "application/json");

                    var response = client.Execute(request);

                    if (!response.IsSuccessful)
                    {
                        m_objLogger?.WriteLog($"GetEventsByCalendarId failed: {response.StatusCode} {response.Content}", 194, "GetEventsByCalendarId");
                        throw new Exception($"GetEventsByCalendarId failed: {response.StatusCode}");
                    }

                    using var doc = JsonDocument.Parse(response.Content);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("value", out var valueElement))
                    {
                        foreach (var item in valueElement.EnumerateArray())
                        {
                            // Properties typed object or object[] receive the raw JsonElement, so
                            // attendees, organizer, attachments and similar fields stay unparsed.
                            var evt = JsonSerializer.Deserialize<GraphEvent>(item.GetRawText(), options);
                            events.Add(evt);
                        }
                    }

                    if (root.TryGetProperty("@odata.nextLink", out var next))
                        nextLink = next.GetString();
                    else
                        hasMore = false;
                }
            }
            catch (Exception ex)
            {
                m_objLogger?.WriteLog($"GetEventsByCalendarId Exception: {ex}", 229, "GetEventsByCalendarId");
                throw;
            }

            return events;
        }
        /// <summary>
        /// Shared result type for both folder listings. isDefaultCalendar holds the calendar flag,
        /// or the isDefaultFolder value for child folders.
        /// </summary>
        public class FolderInfo
        {
            public string Id { get; set; }
            public string DisplayName { get; set; }
            public bool isDefaultCalendar { get; set; }
        }
    }

    // --- Supporting Models ---
    public class GraphEvent
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public ItemBody Body { get; set; }
        public string BodyPreview { get; set; }

        /// <summary>
        /// The date-time is kept as received, as text beside its time-zone name, with no
        /// conversion.
        /// </summary>
        public DateTimeZone Start { get; set; }
        public DateTimeZone End { get; set; }

        public EventLocation Location { get; set; }
        public object[] Locations { get; set; }

        public object[] Attendees { get; set; }
        public object Organizer { get; set; }

        public bool IsAllDay { get; set; }
        public bool IsCancelled { get; set; }
        public string ShowAs { get; set; }
        public string Sensitivity { get; set; }
        public string Importance { get; set; }

        public string[] Categories { get; set; }

        public string WebLink { get; set; }
        public object OnlineMeeting { get; set; }
        public string OnlineMeetingUrl { get; set; }
        public string OnlineMeetingProvider { get; set; }

        public PatternedRecurrence Recurrence { get; set; }
        public int? ReminderMinutesBeforeStart { get; set; }
        public bool? ResponseRequested { get; set; }
        public object ResponseStatus { get; set; }
        public string SeriesMasterId { get; set; }
        public string Type { get; set; }
        public string TransactionId { get; set; }

        /// <summary>
        /// These are nullable so that an event without these timestamps still deserializes.
        /// </summary>
        public DateTimeOffset? CreatedDateTime { get; set; }
        public DateTimeOffset? LastModifiedDateTime { get; set; }

        public bool HasAttachments { get; set; }
        public object[] Attachments { get; set; }

        public object[] Extensions { get; set; }
    }

    public class ItemBody { public string Content { get; set; } public string ContentType { get; set; } }
    public class DateTimeZone { public string DateTime { get; set; } public string TimeZone { get; set; } }
    public class EventLocation { public string DisplayName { get; set; } }
    public class PatternedRecurrence { public RecurrencePattern Pattern { get; set; } public RecurrenceRange Range { get; set; } }
    public class RecurrencePattern { public string Type { get; set; } public int Interval { get; set; } }
    /// <summary>
    /// NumberOfOccurrences is nullable so that a range without a count still deserializes.
    /// </summary>
    public class RecurrenceRange { public string Type { get; set; } public string StartDate { get; set; } public string EndDate { get; set; } public int? NumberOfOccurrences { get; set; } }

    public class Class1
    {
    }

}
