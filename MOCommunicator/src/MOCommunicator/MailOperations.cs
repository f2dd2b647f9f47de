/*
 * Copies mail through the Microsoft Graph REST API for a mailbox user. It fetches a message's raw
 * MIME, turns MIME into an Aspose MapiMessage, and turns a MapiMessage into a Graph message JSON
 * body; it also creates messages and mail folders and lists folders and messages page by page. A
 * typical path is GetMimeContent, then ConvertMimeToMapi, then UploadMsg, which calls
 * ConvertMapiMsgToJson itself; CreateMail instead posts JSON the caller has already built. Each
 * network method asks the shared token handler for a bearer token on every attempt and logs
 * through the optional logger. Failures come back through a ref error string and a null, empty or
 * unsuccessful result, because every public method catches its own exceptions.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using CommonAPI;
using LocalOprations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Web;

namespace MOCommunicator
{
    /// <summary>
    /// Holds no per-call state beyond the three collaborators, so one instance can serve any number
    /// of users, folders and messages; each method builds its own RestClient and request.
    /// </summary>
    public class MailOperations
    {
        #region Properties
        /// <summary>
        /// Called for a fresh token before every request and every retry; it is dereferenced
        /// without a null check, so every network method needs it set.
        /// </summary>
        private TokkenHandler m_objTokenHandler = null;
        /// <summary>
        /// Every use goes through the null-conditional operator, so a null logger just turns
        /// logging off.
        /// </summary>
        private LogGenerator m_objLogger = null;
        /// <summary>
        /// Passed on to RetryHelper and ConnectivityGuard; this class never calls it directly.
        /// </summary>
        private CExecutionHandlerForBackend m_CExeHandler = null;
        #endregion

        #region Constructor
        /// <summary>
        /// Only stores the references; nothing is checked or called here, so a missing token
        /// handler shows up only when the first network call runs.
        /// </summary>
        public MailOperations(TokkenHandler objTokenHandler, LogGenerator objLogger, CExecutionHandlerForBackend CExeHandler)
        {
            m_objTokenHandler = objTokenHandler;
            m_objLogger = objLogger;
            m_CExeHandler = CExeHandler;
        }
        #endregion

        /// <summary>
        /// Parses the bytes with MailMessage.Load and converts the result with
        /// MapiMessage.FromMailMessage; on any exception it returns null and puts the full
        /// exception text, stack trace included, into error. GetMimeContent's MimeBytes is the
        /// usual input.
        /// </summary>
        public MapiMessage ConvertMimeToMapi(byte[] mimeBytes, ref string error)
        {
            try
            {
                // The stream only wraps the caller's array and is disposed once the MapiMessage
                // has been built.
                using (var stream = new MemoryStream(mimeBytes))
                {
                    var message = MailMessage.Load(stream);
                    return MapiMessage.FromMailMessage(message);
                }
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                return null;
            }
        }

        /// <summary>
        /// Maps the MAPI message into the nested dictionaries of a Graph message resource and
        /// serializes them, so the result can be posted to a folder's messages endpoint. Unlike
        /// ConvertMimeToMapi, a failure returns null with only the exception message plus a fixed
        /// prefix in error.
        /// </summary>
        public string ConvertMapiMsgToJson(MapiMessage mapi, ref string error)
        {
            try
            {
                // Both timestamps are UTC with second precision and a literal trailing Z; now
                // marks this conversion, while sentTime carries the message's own delivery time.
                var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                // DeliveryTime equal to DateTime.MinValue counts as unset, and the current UTC
                // time stands in so sentDateTime and the delivery-time property are never empty.
                var sentTime = (mapi.DeliveryTime != DateTime.MinValue
                        ? mapi.DeliveryTime.ToUniversalTime()
                        : DateTime.UtcNow)
                    .ToString("yyyy-MM-ddTHH:mm:ssZ");

                // Only an HTML body type picks the HTML branch; any other body type is sent as
                // plain text from Body.
                bool isHtml = mapi.BodyType == Aspose.Email.Mapi.BodyContentType.Html;
                // For HTML, BodyHtml is preferred, and an empty one falls back to the plain Body;
                // a null Body becomes an empty string, so content is always a string.
                string bodyContent = isHtml
                    ? (string.IsNullOrEmpty(mapi.BodyHtml) ? mapi.Body ?? string.Empty : mapi.BodyHtml)
                    : mapi.Body ?? string.Empty;

                // from and sender are built from the same name and address, and the three
                // recipient lists each hold an empty list when the message has no recipients of
                // that type.
                var message = new Dictionary<string, object>
                {
                    ["subject"] = mapi.Subject ?? string.Empty,
                    ["body"] = new Dictionary<string, object>
                    {
                        ["contentType"] = isHtml ? "HTML" : "Text",
                        ["content"] = bodyContent
                    },
                    ["from"] = CreateEmailAddress(mapi.SenderName, mapi.SenderEmailAddress),
                    ["sender"] = CreateEmailAddress(mapi.SenderName, mapi.SenderEmailAddress),
                    ["toRecipients"] = GetRecipients(mapi, MapiRecipientType.MAPI_TO),
                    ["ccRecipients"] = GetRecipients(mapi, MapiRecipientType.MAPI_CC),
                    ["bccRecipients"] = GetRecipients(mapi, MapiRecipientType.MAPI_BCC),
                    ["sentDateTime"] = sentTime,
                    ["singleValueExtendedProperties"] = new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object>
                        {
                            ["id"] = "Integer 0x0E07",
                            ["value"] = "4"  // PR_MESSAGE_FLAGS
                        },
                        new Dictionary<string, object>
                        {
                            ["id"] = "SystemTime 0x0039",  // PR_CLIENT_SUBMIT_TIME (current time)
                            ["value"] = now
                        },
                        new Dictionary<string, object>
                        {
                            ["id"] = "SystemTime 0x0E06",  // PR_MESSAGE_DELIVERY_TIME (original sent time)
                            ["value"] = sentTime
                        }
                    }
                };

                // The key is left out altogether when there are no categories, instead of being
                // sent as an empty array.
                if (mapi.Categories != null && mapi.Categories.Any())
                    message["categories"] = mapi.Categories.ToList();

                // Attachments without BinaryData, such as embedded messages or links, are dropped;
                // each kept one becomes a Graph file attachment with a default name and content
                // type when those are null and its bytes base64 encoded.
                var attachments = mapi.Attachments
                    ?.Where(a => a.BinaryData != null)
                    .Select(a => new Dictionary<string, object>
                    {
                        ["@odata.type"] = "#microsoft.graph.fileAttachment",
                        ["name"] = a.DisplayName ?? "attachment",
                        ["contentType"] = a.MimeTag ?? "application/octet-stream",
                        ["contentBytes"] = Convert.ToBase64String(a.BinaryData)
                    })
                    .ToList();

                // Like categories, the attachments key is added only when at least one attachment
                // carries data.
                if (attachments != null && attachments.Count > 0)
                    message["attachments"] = attachments;

                // Relaxed escaping leaves characters such as <, > and non-ASCII text unescaped in
                // the JSON, so HTML bodies stay readable; indentation makes the payload larger but
                // easier to log.
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };

                return System.Text.Json.JsonSerializer.Serialize(message, options);
            }
            catch (Exception ex)
            {
                error = $"Exception in ConvertMapiMsgToJson: {ex.Message}";
                return null;
            }
        }

        /// <summary>
        /// Wraps a name and address in the emailAddress object shape used for from and sender; null
        /// parts become empty strings.
        /// </summary>
        private Dictionary<string, object> CreateEmailAddress(string name, string email)
        {
            return new Dictionary<string, object>
            {
                ["emailAddress"] = new Dictionary<string, object>
                {
                    ["name"] = name ?? string.Empty,
                    ["address"] = email ?? string.Empty
                }
            };
        }

        /// <summary>
        /// Filters the recipients by one type and maps each to the same emailAddress shape; a null
        /// Recipients collection yields an empty list, not null.
        /// </summary>
        private List<Dictionary<string, object>> GetRecipients(MapiMessage mapi, MapiRecipientType type)
        {
            return mapi.Recipients
                ?.Where(r => r.RecipientType == type)
                .Select(r => new Dictionary<string, object>
                {
                    ["emailAddress"] = new Dictionary<string, object>
                    {
                        ["name"] = r.DisplayName ?? string.Empty,
                        ["address"] = r.EmailAddress ?? string.Empty
                    }
                })
                .ToList() ?? new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Posts an already serialized Graph message to a folder and returns the new message id, or
        /// null on failure with the reason in Error. The JSON is sent as given;
        /// ConvertMapiMsgToJson is one way to produce it.
        /// </summary>
        public string CreateMail(string jsonObj, string ParentFolderId, string UserId, ref string Error)
        {
            try
            {
                // UserId and ParentFolderId go into the path unencoded, so they must already be
                // valid path segments.
                var endpoint = GraphEndpoints.Graph + $"/v1.0/users/{UserId}/mailFolders/{ParentFolderId}/messages";
                var client = new RestClient(endpoint);
                string lambdaError = string.Empty;

                // The token error is captured in lambdaError by the closure. Inside the lambda it
                // is turned into a synthetic 401 response, so the retry helper sees it as an
                // ordinary failed response.
                var restResponse = RetryHelper.ExecuteWithRetry(() =>
                {
                    // A new request is built per attempt, so retries never re-add headers or a
                    // body to a request that has already been sent.
                    var request = new RestRequest("", Method.Post);
                    var accessToken = m_objTokenHandler.GetToken(ref lambdaError);
                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={UserId}, Error={lambdaError}");
                        return new RestResponse
                        {
                            StatusCode = HttpStatusCode.Unauthorized,
                            Content = lambdaError
                        };
                    }

                    request.AddHeader("Authorization", $"Bearer {accessToken}");
                    request.AddHeader("Accept", "application/json");
                    request.AddStringBody(jsonObj, ContentType.Json);
                    m_objLogger?.WriteLog($"[DEBUG] Sending mail create request. userId={UserId}, PayloadSize={jsonObj?.Length}");
                    // The whole lambda goes to RetryHelper with the same 3 and 10000 arguments
                    // that every RetryHelper call in this class uses, and RetryHelper writes its
                    // own failure text into Error.
                    return client.Execute(request);
                }, ref Error, m_objLogger, m_CExeHandler, 3, 10000);

                // A token failure from any attempt replaces RetryHelper's text in Error, but the
                // failed-response branch below then overwrites Error again with the response
                // content.
                if (!string.IsNullOrEmpty(lambdaError))
                {
                    Error = lambdaError;
                    m_objLogger?.WriteLog($"[ERROR] Token error after retry. userId={UserId}, Error={lambdaError}");
                }

                // A null response, for example if RetryHelper gives up without one, goes to the
                // failure branch and yields the fixed fallback message.
                if (restResponse != null && restResponse.IsSuccessful)
                {
                    // Only the id field of the created message is read; a success body without id
                    // returns null with no error text set.
                    var result = JsonConvert.DeserializeObject<dynamic>(restResponse.Content);
                    string messageId = result?.id;
                    m_objLogger?.WriteLog($"[SUCCESS] Mail created. userId={UserId}, messageId={messageId}");
                    return messageId;
                }
                else
                {
                    Error = restResponse?.Content ?? "Unknown error while creating mail.";
                    m_objLogger?.WriteLog($"[ERROR] CreateMail failed. userId={UserId}, Status={restResponse?.StatusCode}, Error={Error}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] CreateMail threw exception. userId={UserId}, Error={ex}");
                return null;
            }
        }

        /// <summary>
        /// Downloads a message's raw MIME through the /$value endpoint and returns it in a
        /// MimeOperationResult whose MimeBytes can go straight to ConvertMimeToMapi. Error is reset
        /// first, so a non-empty value after the call comes from this call.
        /// </summary>
        public MimeOperationResult GetMimeContent(string UserId, string MessageId, ref string error)
        {
            MimeOperationResult result = new MimeOperationResult();
            error = string.Empty;

            try
            {
                m_objLogger?.WriteLog($"[INFO] GetMimeContent started. userId={UserId}, messageId={MessageId}");

                string endpoint = GraphEndpoints.Graph + $"/v1.0/users/{UserId}/messages/{MessageId}/$value";
                var client = new RestClient(endpoint);
                string lambdaError = string.Empty;

                // Runs under RetryHelper like CreateMail; lambdaError is captured so a token
                // failure is still visible after the helper returns.
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    var accessToken = m_objTokenHandler.GetToken(ref lambdaError);
                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={UserId}, Error={lambdaError}");
                        return new RestResponse
                        {
                            StatusCode = HttpStatusCode.Unauthorized,
                            Content = lambdaError
                        };
                    }

                    // The full endpoint URL is passed both as the client base and as the request
                    // resource.
                    var request = new RestRequest(endpoint, Method.Get);
                    request.AddHeader("Authorization", $"Bearer {accessToken}");
                    // Requesting message/rfc822 returns the message as raw MIME bytes rather than
                    // JSON, which is why RawBytes is read instead of Content.
                    request.AddHeader("Accept", "message/rfc822");

                    m_objLogger?.WriteLog($"[INFO] Sending request to fetch MIME content.");

                    return client.Execute(request);
                }, ref error, m_objLogger, m_CExeHandler, 3, 10000);
                // error receives the token message, but result.ErrorMessage below takes the
                // response content, which for a token failure is that same message from the
                // synthetic 401.
                if (!string.IsNullOrEmpty(lambdaError))
                {
                    error = lambdaError;
                    m_objLogger?.WriteLog($"[ERROR] Token error after retry. userId={UserId}, Error={lambdaError}");
                }

                // A null response here throws and lands in the catch, which fills the result with
                // the exception.
                if (!response.IsSuccessful)
                {
                    result.IsSuccess = false;
                    result.ErrorMessage = response.Content;

                    m_objLogger?.WriteLog($"[ERROR] GetMimeContent API failed. Status={response.StatusCode}, Error={response.Content}");
                    return result;
                }

                result.IsSuccess = true;
                // The bytes are stored as received; an empty array still counts as success.
                result.MimeBytes = response.RawBytes;

                m_objLogger?.WriteLog($"[SUCCESS] MIME content fetched successfully. messageId={MessageId}, Size={response.RawBytes?.Length}");
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                result.Exception = ex;
                error = ex.Message;

                m_objLogger?.WriteLog($"[EXCEPTION] GetMimeContent failed. userId={UserId}, messageId={MessageId}, Error={ex}");
            }

            return result;
        }

        /// <summary>
        /// Converts a MapiMessage to Graph JSON and posts it to a folder, with up to three attempts
        /// of its own instead of RetryHelper. Returns true only when a post succeeded; otherwise
        /// Error keeps the last attempt's failure text.
        /// </summary>
        public bool UploadMsg(MapiMessage mapi, string ParentFolderId, string UserId, ref string Error)
        {
            bool isSuccess = false;

            try
            {
                var endpoint = GraphEndpoints.Graph + $"/v1.0/users/{UserId}/mailfolders/{ParentFolderId}/messages";
                // Percent-encodes characters such as spaces in the user and folder ids before the
                // URL is used as the client base.
                endpoint = HttpUtility.UrlPathEncode(endpoint);
                int attempt = 0;

                // attempt goes up once per pass, either at the loop's end or in the token-failure
                // branch before continue, so exactly three passes run unless a success or bad
                // request breaks out.
                while (attempt < 3)
                {
                    try
                    {
                        m_objLogger?.WriteLog($"[DEBUG] Upload attempt {attempt + 1} for userId={UserId}");
                        // Linear backoff from the attempt index: 0 seconds before the first try,
                        // 10 before the second and 20 before the third.
                        Thread.Sleep(attempt * 10000);
                        var client = new RestClient(endpoint);
                        // The token call shares Error with the rest of the method, so the last
                        // attempt's failure is cleared first and only a token failure is left in it.
                        Error = "";
                        string accessToken = m_objTokenHandler.GetToken(ref Error);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token generation failed. userId=" + UserId + ", Error=" + Error);
                            attempt++;
                            continue;
                        }

                        var request = new RestRequest(endpoint, Method.Post);
                        request.AddHeader("Authorization", "Bearer " + accessToken);
                        // The message is converted again on every attempt, and a conversion error
                        // goes into the same Error variable.
                        request.AddStringBody(ConvertMapiMsgToJson(mapi, ref Error), ContentType.Json);

                        m_objLogger?.WriteLog($"[INFO] Sending mail upload request.");
                        var response = client.Execute(request);

                        if (response.IsSuccessful)
                        {
                            Error = "";
                            isSuccess = true;
                            m_objLogger?.WriteLog($"[SUCCESS] UploadMsg successful. userId={UserId}, attempt={attempt + 1}");
                            break;
                        }
                        else
                        {
                            // ConnectivityGuard is called before the failure is looked at, so the
                            // next attempt starts only after that call returns.
                            ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);
                            // The transport error message is preferred over the response body, so
                            // the text tested below may be either one.
                            Error = response.ErrorMessage ?? response.Content;
                            m_objLogger?.WriteLog($"[ERROR] UploadMsg failed. Attempt={attempt + 1}, Status={response.StatusCode}, Error={Error}");

                            // A bad request is spotted by text, not by status code, in either
                            // spelling and in any case; it ends the loop with isSuccess still
                            // false and Error kept.
                            if (Error.ToLower().Contains("bad request") || Error.ToLower().Contains("badrequest"))
                            {
                                m_objLogger?.WriteLog("[ERROR] Bad request detected. Stopping retries.");
                                break;
                            }

                            // Throttling is also found by text; the Retry-After sleep adds to the
                            // loop's own backoff, so Retry-After 5 after the first attempt waits 5
                            // seconds here plus 10 before the second.
                            if (Error.ToLower().Contains("applicationthrottled") || Error.ToLower().Contains("application throttled"))
                            {
                                m_objLogger?.WriteLog("[WARN] Throttling detected. Checking Retry-After header.");
                                if (response.Headers != null)
                                {
                                    var retryHeader = response.Headers.FirstOrDefault(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));
                                    // Only a whole number of seconds is honoured; a missing or
                                    // date-form header skips the extra wait.
                                    if (retryHeader != null && int.TryParse(retryHeader.Value?.ToString(), out int retrySeconds))
                                    {
                                        m_objLogger?.WriteLog($"[INFO] Retrying after {retrySeconds} seconds due to throttling.");
                                        Thread.Sleep(retrySeconds * 1000);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception in one attempt is logged and counted as that attempt, and
                        // Error keeps whatever it held at that point.
                        m_objLogger?.WriteLog($"[EXCEPTION] Upload attempt failed. Attempt={attempt + 1}, Error={ex}");
                    }
                    attempt++;
                }
            }
            catch (Exception ex)
            {
                m_objLogger?.WriteLog($"[EXCEPTION] UploadMsg failed. userId={UserId}, Error={ex}");
            }

            if (!isSuccess)
            {
                m_objLogger?.WriteLog("[ERROR] UploadMsg failed after retries. userId=" + UserId + ", folderId=" + ParentFolderId);
            }

            return isSuccess;
        }

        /// <summary>
        /// Creates a mail folder named Name, either at the top level or under ParentFolderId, and
        /// returns the new id. Every failure, including invalid input, returns an empty string with
        /// the reason in Error.
        /// </summary>
        public string CreateFolder(string Name, string ParentFolderId, string UserId, ref string Error)
        {
            string folderId = "";

            try
            {
                // The user and the name are checked before any token or network call, and only
                // whitespace counts as empty for them.
                if (string.IsNullOrWhiteSpace(UserId))
                {
                    Error = "UserId cannot be null or empty.";
                    m_objLogger?.WriteLog($"[ERROR] CreateFolder called with invalid UserId.");
                    return folderId;
                }

                if (string.IsNullOrWhiteSpace(Name))
                {
                    Error = "Folder name cannot be null or empty.";
                    m_objLogger?.WriteLog($"[ERROR] CreateFolder called with empty Name.");
                    return folderId;
                }

                string url;
                // An empty parent selects the top-level mailfolders collection; otherwise the
                // parent's childFolders collection is used, e.g. parent P gives
                // /v1.0/users/{UserId}/mailfolders/P/childFolders.
                if (string.IsNullOrEmpty(ParentFolderId))
                {
                    url = $"/v1.0/users/{UserId}/mailfolders";
                    m_objLogger?.WriteLog("[INFO] Creating root mail folder.");
                }
                else
                {
                    url = $"/v1.0/users/{UserId}/mailfolders/{ParentFolderId}/childFolders";
                    m_objLogger?.WriteLog($"[INFO] Creating child folder under parentFolderId={ParentFolderId}");
                }

                // An anonymous object, so the JSON body is just {"displayName": Name}.
                var body = new { displayName = Name };
                int attempt = 0;

                // Same three-pass shape as UploadMsg; the token-failure branch raises attempt
                // itself because continue skips the increment at the loop's end.
                while (attempt < 3)
                {
                    try
                    {
                        m_objLogger?.WriteLog($"[DEBUG] CreateFolder attempt {attempt + 1}");

                        // Backoff of 10 seconds before the second attempt and 20 before the third;
                        // the first attempt goes out at once.
                        if (attempt > 0)
                            Thread.Sleep(attempt * 10000);

                        Error = "";
                        string accessToken = m_objTokenHandler.GetToken(ref Error);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={UserId}, Error={Error}");
                            attempt++;
                            continue;
                        }

                        // The client's base is the Graph root and url is relative, so url has to
                        // carry the /v1.0 prefix.
                        var client = new RestClient(GraphEndpoints.Graph + $"");
                        var request = new RestRequest(url, Method.Post);
                        request.AddHeader("Authorization", "Bearer " + accessToken);
                        request.AddHeader("Content-Type", "application/json");
                        request.AddJsonBody(body);

                        m_objLogger?.WriteLog($"[DEBUG] Sending request to: https://graph.microsoft.com{url}, Name={Name}");

                        var response = client.Execute(request);

                        if (response.IsSuccessful)
                        {
                            var folder = JsonConvert.DeserializeObject<dynamic>(response.Content);
                            // An empty id from a successful response still ends the loop, and the
                            // method then reports failure after all retries.
                            folderId = folder?.id;
                            m_objLogger?.WriteLog($"[SUCCESS] Folder created. folderId={folderId}, attempt={attempt + 1}");
                            break;
                        }
                        else
                        {
                            ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);
                            // Here the response body is preferred over the transport message, the
                            // reverse of UploadMsg.
                            Error = response.Content ?? response.ErrorMessage;
                            m_objLogger?.WriteLog($"[ERROR] CreateFolder failed. Attempt={attempt + 1}, Status={response.StatusCode}, Response={Error}");

                            // These four statuses stop retrying right away, so a bad parent id or
                            // a permission problem does not cost the 10 and 20 second waits.
                            if (response.StatusCode == HttpStatusCode.BadRequest ||
                                response.StatusCode == HttpStatusCode.NotFound ||
                                response.StatusCode == HttpStatusCode.Unauthorized ||
                                response.StatusCode == HttpStatusCode.Forbidden)
                            {
                                m_objLogger?.WriteLog($"[ERROR] Non-retryable status {response.StatusCode}. Stopping retries.");
                                break;
                            }

                            // HTTP 429 waits 30 seconds by default, or the Retry-After value when
                            // it parses as whole seconds, on top of the next attempt's backoff.
                            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                            {
                                var retryHeader = response.Headers?.FirstOrDefault(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));
                                int retrySeconds = 30;

                                if (retryHeader != null && int.TryParse(retryHeader.Value?.ToString(), out int retryVal))
                                {
                                    retrySeconds = retryVal;
                                }

                                m_objLogger?.WriteLog($"[WARN] Throttled. Retrying after {retrySeconds} seconds.");
                                Thread.Sleep(retrySeconds * 1000);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        m_objLogger?.WriteLog($"[EXCEPTION] CreateFolder attempt {attempt + 1} failed. Error={ex}");
                    }
                    attempt++;
                }

                // After the loop an empty folderId means failure, and Error holds the last
                // attempt's text.
                if (string.IsNullOrEmpty(folderId))
                {
                    m_objLogger?.WriteLog($"[ERROR] CreateFolder failed after all retries. userId={UserId}, name={Name}");
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] CreateFolder outer catch. userId={UserId}, Error={ex}");
            }

            return folderId;
        }

        /// <summary>
        /// Collects every mail folder at one level for a user, following paging links until none is
        /// left. With no folderId it lists top-level folders, otherwise the children of that
        /// folder; nested folders are not followed.
        /// </summary>
        public List<GraphMailFolder> GetMailFolders(ref string error, string userId, string folderId = null)
        {
            error = string.Empty;
            List<GraphMailFolder> allFolders = new List<GraphMailFolder>();
            string nextUrl;

            try
            {
                if (string.IsNullOrEmpty(folderId))
                {
                    // $top=50 asks for pages of up to 50 folders, so 120 folders take three
                    // requests.
                    nextUrl = GraphEndpoints.Graph + "/v1.0/users/" + userId + "/mailFolders?$top=50";
                    m_objLogger?.WriteLog("[INFO] Fetching root mail folders.");
                }
                else
                {
                    nextUrl = GraphEndpoints.Graph + $"/v1.0/users/{userId}/mailFolders/{folderId}/childFolders?$top=50";
                    m_objLogger?.WriteLog($"[INFO] Fetching child folders for folderId={folderId}");
                }

                int pageCount = 0;
                // The loop ends when a page has no next link, or early on a failed request or
                // exception.
                while (!string.IsNullOrEmpty(nextUrl))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing mail folder page {pageCount}. URL={nextUrl}");

                    // Reset per page so a token failure on one page is not carried into the next.
                    string lambdaError = string.Empty;
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        var accessToken = m_objTokenHandler.GetToken(ref lambdaError);
                        if (!string.IsNullOrEmpty(lambdaError))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token error. userId=" + userId + ", Error=" + lambdaError);
                            return new RestResponse
                            {
                                StatusCode = HttpStatusCode.Unauthorized,
                                Content = lambdaError
                            };
                        }

                        // The lambda reads nextUrl when it runs, so each page's absolute next link
                        // becomes the client base, with no separate resource path.
                        var client = new RestClient(nextUrl);
                        var request = new RestRequest();
                        request.AddHeader("Authorization", $"Bearer {accessToken}");

                        return client.ExecuteGet(request);
                    }, ref error, m_objLogger, m_CExeHandler, 3, 10000);
                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        error = lambdaError;
                        m_objLogger?.WriteLog("[ERROR] Token error after retry. userId=" + userId + ", Error=" + lambdaError);
                    }

                    // A failed page returns the folders gathered so far with error set to the
                    // response body, so callers must check error, not the list, to spot a partial
                    // result.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog($"[ERROR] GetMailFolders API failed. Status={response.StatusCode}, Error={response.Content}");
                        return allFolders;
                    }

                    // Folder entries and the next link come from GraphMailFolderResponse; a body
                    // that does not parse throws into the outer catch, which also returns the
                    // partial list.
                    var parsed = JsonConvert.DeserializeObject<GraphMailFolderResponse>(response.Content);

                    if (parsed?.value != null && parsed.value.Count > 0)
                    {
                        allFolders.AddRange(parsed.value);
                        m_objLogger?.WriteLog($"[INFO] Fetched {parsed.value.Count} folders. Total={allFolders.Count}");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[DEBUG] No folders found in this page.");
                    }

                    if (!string.IsNullOrEmpty(parsed?.NextLink))
                    {
                        m_objLogger?.WriteLog("[DEBUG] Moving to next folder page.");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more folder pages.");
                    }

                    nextUrl = parsed?.NextLink;
                }

                m_objLogger?.WriteLog($"[SUCCESS] GetMailFolders completed. Total folders={allFolders.Count}, userId={userId}");
                return allFolders;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetMailFolders failed. userId={userId}, Error={ex}");
                return allFolders;
            }
        }

        /// <summary>
        /// Lists the id and creation time of every message in one folder, following paging links,
        /// and wraps them in a MessageOperationResult. Data is set only after all pages succeed;
        /// any earlier failure returns IsSuccess false and no data.
        /// </summary>
        public MessageOperationResult GetMessages(string UserId, string FolderId, ref string error)
        {
            MessageOperationResult result = new MessageOperationResult();
            List<MailMessageInfo> list = new List<MailMessageInfo>();
            error = String.Empty;
            // $select cuts each message down to the two fields read below, which keeps pages
            // small.
            string apiUrl = GraphEndpoints.Graph + $"/v1.0/users/{UserId}/mailFolders/{FolderId}/messages?$select=id,createdDateTime";

            try
            {
                string nextUrl = apiUrl;
                int pageCount = 0;

                while (!string.IsNullOrEmpty(nextUrl))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing message page {pageCount}. URL={nextUrl}");

                    // The client base includes /v1.0, so each request has to use a path relative
                    // to it.
                    var client = new RestClient(GraphEndpoints.Graph + "/v1.0");
                    string lambdaError = string.Empty;

                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        var accessToken = m_objTokenHandler.GetToken(ref lambdaError);
                        if (!string.IsNullOrEmpty(lambdaError))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={UserId}, Error={lambdaError}");
                            return new RestResponse
                            {
                                StatusCode = HttpStatusCode.Unauthorized,
                                Content = lambdaError
                            };
                        }

                        // Next links are absolute, so the base URL plus /v1.0 is stripped to leave
                        // a relative resource, e.g. {Graph}/v1.0/users/u/messages?$skip=10 becomes
                        // /users/u/messages?$skip=10.
                        var request = new RestRequest(nextUrl.Replace(GraphEndpoints.Graph + "/v1.0", ""), Method.Get);
                        request.AddHeader("Authorization", $"Bearer {accessToken}");
                        request.AddHeader("Accept", "application/json");

                        m_objLogger?.WriteLog("[INFO] Sending request to Graph API for messages.");
                        return client.Execute(request);
                    }, ref error, m_objLogger, m_CExeHandler, 3, 10000);
                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        error = lambdaError;
                        m_objLogger?.WriteLog("[ERROR] Token error after retry. userId=" + UserId + ", Error=" + lambdaError);
                    }

                    if (!response.IsSuccessful)
                    {
                        result.IsSuccess = false;
                        result.ErrorMessage = response.Content;

                        m_objLogger?.WriteLog($"[ERROR] GetMessages API failed. Status={response.StatusCode}, Error={response.Content}");
                        return result;
                    }

                    // A body that is not valid JSON throws here, outside the parsing try, and is
                    // handled by the outer catch.
                    var json = JObject.Parse(response.Content);
                    int fetchedMessages = 0;

                    try
                    {
                        // A missing value array makes the loop throw, which the catch below
                        // reports as a parsing failure.
                        foreach (var item in json["value"])
                        {
                            try
                            {
                                list.Add(new MailMessageInfo
                                {
                                    MessageId = item["id"]?.ToString(),
                                    CreatedDateTime = DateTime.Parse(item["createdDateTime"]?.ToString())
                                });

                            }
                            catch { /* skip malformed item */ }
                            // Counted outside the item try, so the logged per-page count includes
                            // items that were skipped.
                            fetchedMessages++;
                        }

                        m_objLogger?.WriteLog($"[INFO] Fetched {fetchedMessages} messages in page {pageCount}. Total={list.Count}");
                    }
                    catch (Exception ex)
                    {
                        result.IsSuccess = false;
                        result.ErrorMessage = ex.Message;
                        result.Exception = ex;
                        error = ex.Message;
                        m_objLogger?.WriteLog($"[ERROR] Parsing failed. userId={UserId}, folderId={FolderId}, Error={ex}");
                        return result;
                    }

                    // A missing @odata.nextLink gives null, which ends the loop after this page.
                    nextUrl = json["@odata.nextLink"]?.ToString();
                    if (!string.IsNullOrEmpty(nextUrl))
                    {
                        m_objLogger?.WriteLog($"[DEBUG] Moving to next message page.");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more message pages.");
                    }
                }

                result.IsSuccess = true;
                result.Data = list;
                m_objLogger?.WriteLog($"[SUCCESS] GetMessages completed. Total messages={list.Count}, userId={UserId}");
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                result.Exception = ex;
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetMessages failed. userId={UserId}, folderId={FolderId}, Error={ex}");
            }
            return result;
        }

        /// <summary>
        /// Same paging and parsing as the folder overload, but the whole path after /users/ comes
        /// from Path; UserId is used only in log text.
        /// </summary>
        public MessageOperationResult GetMessages(string UserId, ref string error, string Path)
        {
            MessageOperationResult result = new MessageOperationResult();
            List<MailMessageInfo> list = new List<MailMessageInfo>();
            error = String.Empty;
            // Path is inserted unencoded, so any folder segments it holds must already be valid
            // URL path text.
            string apiUrl = GraphEndpoints.Graph + $"/v1.0/users/{Path}/messages?$select=id,createdDateTime";

            try
            {
                string nextUrl = apiUrl;
                int pageCount = 0;

                while (!string.IsNullOrEmpty(nextUrl))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing message page {pageCount}. URL={nextUrl}");

                    var client = new RestClient(GraphEndpoints.Graph + "/v1.0");
                    string lambdaError = string.Empty;

                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        var accessToken = m_objTokenHandler.GetToken(ref lambdaError);
                        if (!string.IsNullOrEmpty(lambdaError))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={UserId}, Error={lambdaError}");
                            return new RestResponse
                            {
                                StatusCode = HttpStatusCode.Unauthorized,
                                Content = lambdaError
                            };
                        }

                        // Same prefix stripping as the folder overload, so the first request also
                        // resolves against the /v1.0 base.
                        var request = new RestRequest(nextUrl.Replace(GraphEndpoints.Graph + "/v1.0", ""), Method.Get);
                        request.AddHeader("Authorization", $"Bearer {accessToken}");
                        request.AddHeader("Accept", "application/json");

                        m_objLogger?.WriteLog("[INFO] Sending request to Graph API for messages.");
                        return client.Execute(request);
                    }, ref error, m_objLogger, m_CExeHandler, 3, 10000);
                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        error = lambdaError;
                        m_objLogger?.WriteLog("[ERROR] Token error after retry. userId=" + UserId + ", Error=" + lambdaError);
                    }

                    if (!response.IsSuccessful)
                    {
                        result.IsSuccess = false;
                        result.ErrorMessage = response.Content;

                        m_objLogger?.WriteLog($"[ERROR] GetMessages API failed. Status={response.StatusCode}, Error={response.Content}");
                        return result;
                    }

                    var json = JObject.Parse(response.Content);
                    int fetchedMessages = 0;

                    try
                    {
                        foreach (var item in json["value"])
                        {
                            try
                            {
                                list.Add(new MailMessageInfo
                                {
                                    MessageId = item["id"]?.ToString(),
                                    CreatedDateTime = DateTime.Parse(item["createdDateTime"]?.ToString())
                                });

                            }
                            catch { /* skip malformed item */ }
                            // As in the other overload, skipped items are still counted in the
                            // logged total for the page.
                            fetchedMessages++;
                        }

                        m_objLogger?.WriteLog($"[INFO] Fetched {fetchedMessages} messages in page {pageCount}. Total={list.Count}");
                    }
                    catch (Exception ex)
                    {
                        result.IsSuccess = false;
                        result.ErrorMessage = ex.Message;
                        result.Exception = ex;
                        error = ex.Message;
                        m_objLogger?.WriteLog($"[ERROR] Parsing failed. userId={UserId}, folderId={Path}, Error={ex}");
                        return result;
                    }

                    // Stored as the absolute link; the prefix is stripped when the next request is
                    // built.
                    nextUrl = json["@odata.nextLink"]?.ToString();
                    if (!string.IsNullOrEmpty(nextUrl))
                    {
                        m_objLogger?.WriteLog($"[DEBUG] Moving to next message page.");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more message pages.");
                    }
                }

                result.IsSuccess = true;
                result.Data = list;
                m_objLogger?.WriteLog($"[SUCCESS] GetMessages completed. Total messages={list.Count}, userId={UserId}");
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                result.Exception = ex;
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetMessages failed. userId={UserId}, folderId={Path}, Error={ex}");
            }
            return result;
        }

        /// <summary>
        /// Returns the message id and creation time list for one folder directly instead of a
        /// result object. The MessageOperationResult is used only as a holder, so success yields
        /// the full list and an early failure returns its Data before this method has set it.
        /// </summary>
        public List<MailMessageInfo> GetMailItemList(string userId, string folderId, ref string error)
        {
            MessageOperationResult result = new MessageOperationResult();
            List<MailMessageInfo> list = new List<MailMessageInfo>();
            error = String.Empty;
            // Unlike GetMessages, the starting URL is already relative to the /v1.0 base, so no
            // stripping is needed for the first page.
            string apiUrl = $"/users/{userId}/mailFolders/{folderId}/messages?$select=id,createdDateTime";

            try
            {
                string nextUrl = apiUrl;
                int pageCount = 0;

                while (!string.IsNullOrEmpty(nextUrl))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing mail page {pageCount}. URL={nextUrl}");
                    string lambdaError = string.Empty;
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        var accessToken = m_objTokenHandler.GetToken(ref lambdaError);
                        if (!string.IsNullOrEmpty(lambdaError))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token generation failed. userId=" + userId + ", Error=" + lambdaError);
                            return new RestResponse
                            {
                                StatusCode = HttpStatusCode.Unauthorized,
                                Content = lambdaError
                            };
                        }

                        var client = new RestClient(GraphEndpoints.Graph + "/v1.0");
                        // nextUrl is relative on every page, because each next link is stripped
                        // before it is stored below.
                        var request = new RestRequest(nextUrl, Method.Get);
                        request.AddHeader("Authorization", $"Bearer {accessToken}");
                        request.AddHeader("Accept", "application/json");

                        m_objLogger?.WriteLog("[INFO] Sending request to Graph API for mail fetch.");
                        return client.Execute(request);
                    }, ref error, m_objLogger, m_CExeHandler, 3, 10000);
                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        error = lambdaError;
                        m_objLogger?.WriteLog("[ERROR] Token error after retry. userId=" + userId + ", Error=" + lambdaError);
                    }

                    if (!response.IsSuccessful)
                    {
                        result.IsSuccess = false;
                        result.ErrorMessage = response.Content;

                        m_objLogger?.WriteLog($"[ERROR] GetMailItemList API failed. Status={response.StatusCode}, Error={response.Content}");
                        // A failed page discards any messages already gathered and returns
                        // result.Data, which this method has not yet set.
                        return result.Data;
                    }

                    var json = JObject.Parse(response.Content);
                    int fetchedMessages = 0;

                    try
                    {
                        foreach (var item in json["value"])
                        {
                            try
                            {
                                list.Add(new MailMessageInfo
                                {
                                    MessageId = item["id"]?.ToString(),
                                    CreatedDateTime = DateTime.Parse(item["createdDateTime"]?.ToString())
                                });
                                // Counted inside the item try, so here the logged count covers
                                // only messages actually added.
                                fetchedMessages++;
                            }
                            catch { /* skip malformed item */ }
                        }

                        m_objLogger?.WriteLog($"[INFO] Fetched {fetchedMessages} messages in page {pageCount}. Total={list.Count}");
                    }
                    catch (Exception ex)
                    {
                        result.IsSuccess = false;
                        result.ErrorMessage = ex.Message;
                        result.Exception = ex;
                        error = ex.Message;
                        m_objLogger?.WriteLog($"[ERROR] Parsing failed. userId={userId}, folderId={folderId}, Error={ex}");
                        return result.Data;
                    }

                    nextUrl = json["@odata.nextLink"]?.ToString();
                    if (!string.IsNullOrEmpty(nextUrl))
                    {
                        m_objLogger?.WriteLog($"[DEBUG] Moving to next mail page.");
                        // Stripped right away so the next request can use nextUrl as a relative
                        // resource, e.g. {Graph}/v1.0/users/u/mailFolders/f/messages?$skip=10
                        // becomes /users/u/mailFolders/f/messages?$skip=10.
                        nextUrl = nextUrl.Replace(GraphEndpoints.Graph + "/v1.0", "");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more mail pages.");
                    }
                }

                // Data is assigned only after every page parsed, so the returned list holds all
                // messages in the folder.
                result.IsSuccess = true;
                result.Data = list;
                m_objLogger?.WriteLog($"[SUCCESS] GetMailItemList completed. Total messages={list.Count}, userId={userId}, folderId={folderId}");
            }
            catch (Exception ex)
            {
                // The outer catch returns Data without assigning it, so a mid-paging exception
                // loses the pages already fetched.
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                result.Exception = ex;
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetMailItemList failed. userId={userId}, folderId={folderId}, Error={ex}");
            }
            return result.Data;
        }
    }
}
