/*
 * Wraps Microsoft Graph OneDrive REST calls against a user's drive: single-request and
 * range-by-range uploads, folder creation, ranged downloads, paged child listings, and reading,
 * adding, updating and deleting item permissions. Every method gets a bearer token from the shared
 * token handler, except the chunk upload, which sends none. Each method logs through the shared
 * logger and reports problems through a ref error string rather than by throwing. The two upload
 * methods, GetUploadSession and CreateFolder run their own three-attempt loops with growing
 * sleeps. Those loops stop early on a bad-request reply and wait out a numeric Retry-After when
 * throttled. The download, listing and permission methods instead hand a request-building delegate
 * to RetryHelper.ExecuteWithRetry. A large upload runs GetUploadSession first, then
 * UploadFileChunk once per byte range, and the final range's reply yields the file id.
 */
using CommonAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using RestSharp;
using LocalOprations;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace MOCommunicator
{
    /// <summary>
    /// Holds no per-call state beyond the three injected collaborators, so calls on one instance
    /// share only the token handler, the logger and the job handler.
    /// </summary>
    public class OneDriveOperations
    {
        /// <summary>
        /// Source of bearer tokens. GetToken is called inside every attempt rather than once per
        /// method, so each retry uses whatever token the handler returns at that moment, and a
        /// token failure is written into the caller's error string.
        /// </summary>
        TokkenHandler m_objTokenHandler = null;
        CommonAPI.LogGenerator m_objLogger = null;
        /// <summary>
        /// Its job status is checked for StatusEnum.Stopping at the start of each attempt in
        /// UploadFileWithoutChunk, UploadFileChunk and CreateFolder. It is also passed to
        /// ConnectivityGuard and to some of the RetryHelper calls.
        /// </summary>
        private LocalOprations.CExecutionHandlerForBackend m_CExeHandler = null;

        /// <summary>
        /// Keeps references to the collaborators that every method below shares; no call is made
        /// here.
        /// </summary>
        public OneDriveOperations(TokkenHandler objTokenHandler, CommonAPI.LogGenerator objLogger, LocalOprations.CExecutionHandlerForBackend executionHandler)
        {
            this.m_objTokenHandler = objTokenHandler;
            this.m_objLogger = objLogger;
            this.m_CExeHandler = executionHandler;
        }

        /// <summary>
        /// Sends the whole file in one PUT to the item's content path and returns the new item's
        /// id. It returns null when the job is stopping, when a bad-request reply ends the loop,
        /// when all three attempts fail, or when anything throws outside the loop. Error is cleared
        /// at the start of each attempt, so on return it holds that last attempt's message. After a
        /// success it can still hold a token-handler message from the same attempt.
        /// </summary>
        public string UploadFileWithoutChunk(string ParentFolderId, string UserId, string FileName, byte[] fileContent, ref string Error)
        {
            string FileId = null;
            try
            {
                string UploadURL = "";
                // The name sits inside the URL path, so it is percent-encoded; for example "a
                // b#.txt" becomes "a%20b%23.txt" before being placed between "root:/" and
                // ":/content".
                string encodedFileName = Uri.EscapeDataString(FileName);
                // With no parent id the file is addressed under the drive root; otherwise the path
                // is relative to the parent item, and Graph creates or overwrites the named child
                // there.
                if (string.IsNullOrEmpty(ParentFolderId))
                {
                    UploadURL = GraphEndpoints.Graph + $"/v1.0/users/{UserId}/drive/root:/{encodedFileName}:/content";
                }
                else
                {
                    UploadURL = GraphEndpoints.Graph + $"/v1.0/users/{UserId}/drive/items/{ParentFolderId}:/{encodedFileName}:/content";
                }



                // At most three tries, attempt 0 to 2; success or a bad-request reply leaves early
                // through break.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    Error = "";

                    m_objLogger.WriteLog($"Upload attempt {attempt + 1} for file {FileName}", 69, "UploadFileWithoutChunk");
                    try
                    {
                        // Checked before the back-off sleep, so a stop request ends the method
                        // without waiting, and FileId is returned as null.
                        var status = m_CExeHandler.GetCurrentJobStatus();
                        if (status == StatusEnum.Stopping)
                        {
                            m_objLogger.WriteLog("Job stopping requested. Exiting folder enumeration.", 75, "UploadFileWithoutChunk");
                            return null;
                        }

                        // Linear back-off: attempt 0 sleeps 0 ms, attempt 1 sleeps 10 s and
                        // attempt 2 sleeps 20 s. Three failed tries therefore spend at least 30 s
                        // asleep, plus any Retry-After wait taken on throttling.
                        Thread.Sleep(attempt * 10000);
                        // A token failure is only logged here; the PUT below is still sent with
                        // whatever string GetToken returned, and the reply decides the outcome.
                        string accessToken = m_objTokenHandler.GetToken(ref Error);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger.WriteLog(" Error not able to get access token", 84, "UploadFileWithoutChunk");
                        }
                        // A fresh client and request for each attempt; the request holds the
                        // absolute URL, so the client needs no base address.
                        var client = new RestClient();
                        var request = new RestRequest(UploadURL, Method.Put);

                        request.AddHeader("Authorization", "Bearer " + accessToken);
                        request.AddHeader("Content-Type", "application/octet-stream");
                        // The byte array is sent as the raw request body under the octet-stream
                        // content type.
                        request.AddParameter("application/octet-stream", fileContent, ParameterType.RequestBody);

                        var response = client.Execute(request);
                        // RestSharp reports success only for a completed request with a 2xx
                        // status; anything else, including a transport failure, goes to the else
                        // branch.
                        if (response.IsSuccessful)
                        {
                            m_objLogger.WriteLog("File uploaded successfully: " + FileName, 99, "UploadFileWithoutChunk");
                            // The reply is the created driveItem JSON, read dynamically; the id
                            // token is converted to a string when assigned. A parse exception here
                            // is caught by the attempt's catch, and the loop then goes on to the
                            // next attempt.
                            dynamic data = Newtonsoft.Json.JsonConvert.DeserializeObject(response.Content);
                            FileId = data.id;
                            m_objLogger.WriteLog("Uploaded File ID: " + FileId, 107, "UploadFileWithoutChunk");
                            break;
                        }
                        else
                        {
                            // Called for every failed reply, before the error text is classified
                            // and before the next attempt's sleep.
                            ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);
                            // Transport failures fill ErrorMessage. HTTP error replies leave it
                            // null and carry Graph's error JSON in Content, and that is the text
                            // searched below.
                            if (response.ErrorMessage != null)
                            {
                                Error = response.ErrorMessage;
                            }
                            else
                            {
                                Error = response.Content;
                            }

                            m_objLogger.WriteLog($"request failed at {attempt} try", 127, "UploadFileWithoutChunk");



                            // Matching is on the lower-cased text, so "BadRequest" and "Bad
                            // Request" both match. Such a reply stops retrying at once, because
                            // the same request would draw the same answer, and FileId stays null.
                            if (Error.ToLower().Contains("bad request") || Error.ToLower().Contains("badrequest"))
                            {
                                break;
                            }

                            // Throttling adds a wait taken from the Retry-After header on top of
                            // the loop's own back-off; for example, "Retry-After: 120" sleeps
                            // 120000 ms. A value that is not an integer, such as an HTTP date,
                            // fails TryParse and adds no wait.
                            if (Error.ToLower().Contains("applicationthrottled") || Error.ToLower().Contains("application throttled"))
                            {
                                if (response.Headers != null)
                                {
                                    var retryAfterHeader = response.Headers.FirstOrDefault(
                                        h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));

                                    if (retryAfterHeader != null &&
                                        int.TryParse(retryAfterHeader.Value?.ToString(), out int retryAfterSeconds))
                                    {
                                        // Wait as instructed by Microsoft
                                        Thread.Sleep(retryAfterSeconds * 1000);
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // An exception in one attempt is logged and the loop moves on to the next
                        // attempt; Error keeps whatever it held when the exception occurred.
                        m_objLogger.WriteLog($"Upload attampt exception {attempt} try for {FileName}: {ex.Message}", 150, "UploadFileWithoutChunk");
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only for failures outside the attempt loop, such as building the URL
                // from a null FileName; FileId is still null then.
                m_objLogger.WriteLog($"Upload exception for {FileName}: {e.Message}", 156, "UploadFileWithoutChunk");
            }
            return FileId;
        }

        /// <summary>
        /// PUTs one byte range to an upload URL and reports whether the range was accepted. It
        /// fills FileId only when the reply body contains an id, which the code expects on the last
        /// range. IsUploaded stays false when the job is stopping, on a bad-request reply, after
        /// three failures, or on an exception.
        /// </summary>
        public UploadResult UploadFileChunk(string ParentFolderId, string UploadURL, string UserId, long totalFileSize, long startOffset, long endOffset, byte[] ContentArray, ref string Error)
        {
            // These defaults are what every failure path returns, including the early return on a
            // stop request.
            UploadResult objResult = new UploadResult() { IsUploaded = false, FileId = null };
            try
            {

                long startByte;
                long endByte;

                // Offsets are inclusive, as in the HTTP Content-Range header. The range 0 to
                // 327679 of a 1000000-byte file produces "bytes 0-327679/1000000" and expects
                // ContentArray.Length to be 327680.
                startByte = startOffset;
                endByte = endOffset;

                int size = ContentArray.Length;


                // The upload URL is the client's base and the request path is empty. No
                // Authorization header is added, unlike the other Graph calls in this class.
                var client = new RestClient(UploadURL);
                var request = new RestRequest("", Method.Put);

                // Content-Length is taken from the array itself, so it must equal endOffset -
                // startOffset + 1 for the Content-Range header to agree with the body.
                request.AddHeader("Content-Length", size.ToString());
                request.AddHeader("Content-Range", $"bytes {startByte}-{endByte}/{totalFileSize}");
                request.AddParameter("application/octet-stream", ContentArray, ParameterType.RequestBody);


                // The same request object, built once above, is executed on every attempt, so the
                // headers and body are identical across retries.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        Error = "";
                        var status = m_CExeHandler.GetCurrentJobStatus();
                        if (status == StatusEnum.Stopping)
                        {
                            m_objLogger.WriteLog("Job stopping requested. Exiting folder enumeration.", 193, "UploadFileChunk");
                            return objResult;
                        }
                        // Same linear back-off as the single-request upload: 0, 10 and 20 seconds
                        // before attempts 0, 1 and 2.
                        Thread.Sleep(attempt * 10000);
                        var response = client.Execute(request);

                        if (response.IsSuccessful)
                        {
                            string responseBody = response.Content;

                            // Last chunk response JSON contains "id"
                            if (!string.IsNullOrEmpty(responseBody) && responseBody.Contains("\"id\""))
                            {
                                dynamic data = Newtonsoft.Json.JsonConvert.DeserializeObject(responseBody);
                                objResult.FileId = data.id;
                                m_objLogger.WriteLog("Final File ID: " + objResult.FileId, 215, "UploadFileChunk");
                            }
                            // An intermediate range succeeds with a body that has no id, so
                            // IsUploaded is true while FileId stays null. A non-null FileId is the
                            // sign that the final range completed the file.
                            objResult.IsUploaded = true;
                            break; // success, exit retry loop
                        }
                        else
                        {
                            // Called for every failed range reply before the error is classified.
                            ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);
                            if (response.ErrorMessage != null)
                            {
                                Error = response.ErrorMessage;
                            }
                            else
                            {
                                Error = response.Content;
                            }

                            // Logs the raw error text, either the transport message or Graph's
                            // error body.
                            m_objLogger.WriteLog(Error, 232, "UploadFileChunk");



                            // A bad-request reply ends retrying for this range, and IsUploaded
                            // stays false.
                            if (Error.ToLower().Contains("bad request") || Error.ToLower().Contains("badrequest"))
                            {
                                break;
                            }

                            // For a throttled range, the numeric Retry-After value in seconds is
                            // slept before the next attempt's own back-off.
                            if (Error.ToLower().Contains("applicationthrottled") || Error.ToLower().Contains("application throttled"))
                            {
                                if (response.Headers != null)
                                {
                                    var retryAfterHeader = response.Headers.FirstOrDefault(
                                        h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));

                                    if (retryAfterHeader != null &&
                                        int.TryParse(retryAfterHeader.Value?.ToString(), out int retryAfterSeconds))
                                    {
                                        // Wait as instructed by Microsoft
                                        Thread.Sleep(retryAfterSeconds * 1000);
                                    }
                                }
                            }
                        }


                    }
                    catch (Exception ex)
                    {
                        // A failed attempt is logged with its index and the loop continues,
                        // reusing the same request.
                        m_objLogger.WriteLog($"Chunk upload exception attampt {attempt}: {ex.Message}", 254, "UploadFileChunk");
                    }

                }
            }
            catch (Exception e)
            {
                // Reached only for failures before the loop, for example a null ContentArray when
                // reading its length.
                m_objLogger.WriteLog("Chunk upload exception: " + e.Message, 261, "UploadFileChunk");
            }

            return objResult;
        }

        /// <summary>
        /// POSTs to createUploadSession for the target path and returns the uploadUrl from the
        /// reply. It returns an empty string if every attempt fails, a bad-request reply ends the
        /// loop, or anything throws. Unlike the upload and folder methods, it does not check the
        /// job's stopping status.
        /// </summary>
        public string GetUploadSession(string FileName, string ParentFolderId, string UserId, ref string Error)
        {
            string uploadUrl = "";
            try
            {
                string graphURL = "";
                // The name is percent-encoded for the path, and the root-versus-parent choice
                // follows the same rule as the single-request upload.
                string encodedFileName = Uri.EscapeDataString(FileName);
                if (string.IsNullOrEmpty(ParentFolderId))
                {
                    graphURL = GraphEndpoints.Graph + $"/v1.0/users/{UserId}/drive/root:/{encodedFileName}:/createUploadSession";
                }
                else
                {
                    graphURL = GraphEndpoints.Graph + $"/v1.0/users/{UserId}/drive/items/{ParentFolderId}:/{encodedFileName}:/createUploadSession";
                }


                // One client serves all attempts, while a new request is built per attempt, so
                // each attempt carries exactly one set of headers and one body.
                var client = new RestClient(graphURL);

                // FileName is reassigned to its encoded form after the URL is built, so the JSON
                // body's name field carries the percent-encoded text; for example, "a b.txt" is
                // sent as "a%20b.txt".
                FileName = Uri.EscapeDataString(FileName);



                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        Error = "";
                        // Back-off of 0, 10 and 20 seconds before attempts 0, 1 and 2.
                        Thread.Sleep(attempt * 10000);
                        string accessToken = m_objTokenHandler.GetToken(ref Error);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger.WriteLog(" Error not able to get access token :" + Error, 298, "GetUploadSession");
                        }
                        var request = new RestRequest("", Method.Post);


                        request.AddHeader("Authorization", "Bearer " + accessToken);
                        request.AddHeader("Content-Type", "application/json");

                        var body = new
                        {
                            name = FileName,
                            conflictBehavior = "replace"
                        };

                        request.AddJsonBody(body);

                        var response = client.Execute(request);

                        if (response.IsSuccessful)
                        {
                            // If the reply has no uploadUrl, ToString on the missing token throws.
                            // The attempt's catch logs it, and the loop tries again.
                            var json = JObject.Parse(response.Content);
                            uploadUrl = json["uploadUrl"].ToString();
                            break;
                        }
                        else
                        {
                            // Called on every failed reply before the error is classified.
                            ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);
                            if (response.ErrorMessage != null)
                            {
                                Error = response.ErrorMessage;
                            }
                            else
                            {
                                Error = response.Content;
                            }

                            m_objLogger.WriteLog(Error, 335, "GetUploadSession");


                            // A bad-request reply ends the loop with uploadUrl still empty.
                            if (Error.ToLower().Contains("bad request") || Error.ToLower().Contains("badrequest"))
                            {
                                break;
                            }

                            // A throttled reply waits the numeric Retry-After value before the
                            // next attempt.
                            if (Error.ToLower().Contains("applicationthrottled") || Error.ToLower().Contains("application throttled"))
                            {
                                if (response.Headers != null)
                                {
                                    var retryAfterHeader = response.Headers.FirstOrDefault(
                                        h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));

                                    if (retryAfterHeader != null &&
                                        int.TryParse(retryAfterHeader.Value?.ToString(), out int retryAfterSeconds))
                                    {
                                        // Wait as instructed by Microsoft
                                        Thread.Sleep(retryAfterSeconds * 1000);
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception)
                    {
                        // Only the attempt index is logged, not the exception's message, and Error
                        // keeps its value from that attempt.
                        m_objLogger.WriteLog($"[Exception]: failed to get uploading session url at attampt {attempt} ", 361, "GetUploadSession");
                    }
                }
            }
            catch (Exception)
            {
                m_objLogger.WriteLog("[Exception]: failed to get uploading session url ", 369, "GetUploadSession");
            }

            return uploadUrl;
        }

        /// <summary>
        /// POSTs a new folder item under the parent, or under the root when no parent id is given,
        /// and returns its id. It returns an empty string when stopping, after a bad-request reply,
        /// after three failures, or on an exception.
        /// </summary>
        public string CreateFolder(string Name, string ParentFolderId, string UserId, ref string Error)
        {
            string FolderId = "";
            try
            {
                string graphURL = "";
                if (string.IsNullOrEmpty(ParentFolderId))
                {
                    graphURL = GraphEndpoints.Graph + "/v1.0/users/" + UserId + "/drive/root/children";
                }
                else
                {
                    graphURL = GraphEndpoints.Graph + $"/v1.0/users/{UserId}/drive/items/{ParentFolderId}/children";
                }


                // Built once and sent on every attempt. The empty folder object is what makes
                // Graph create a folder rather than a file.
                var folderBody = new
                {
                    name = Name,
                    folder = new { }
                };

                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        Error = "";
                        // A stop request returns the empty FolderId without sending anything.
                        var status = m_CExeHandler.GetCurrentJobStatus();
                        if (status == StatusEnum.Stopping)
                        {
                            m_objLogger.WriteLog("Job stopping requested. Exiting folder enumeration.", 406, "CreateFolder");
                            return FolderId;
                        }
                        // Back-off of 0, 10 and 20 seconds before attempts 0, 1 and 2.
                        Thread.Sleep(attempt * 10000);
                        var client = new RestClient(graphURL);

                        // A token failure is only logged; the POST is still sent and its reply
                        // decides the outcome.
                        string accessToken = m_objTokenHandler.GetToken(ref Error);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger.WriteLog(" Error not able to get access token", 416, "CreateFolder");
                        }
                        var request = new RestRequest(graphURL, Method.Post);

                        request.AddHeader("Authorization", "Bearer " + accessToken);
                        request.AddJsonBody(folderBody);

                        var response = client.Execute(request);
                        if (response.IsSuccessful)
                        {
                            var json = JObject.Parse(response.Content);
                            // A success body without an id yields null instead of throwing, and
                            // the loop still stops.
                            FolderId = json["id"]?.ToString();
                            break;
                        }
                        else
                        {
                            // Called on every failed reply before the error is classified.
                            ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);
                            if (response.ErrorMessage != null)
                            {
                                Error = response.ErrorMessage;
                            }
                            else
                            {
                                Error = response.Content;
                            }

                            m_objLogger.WriteLog(Error, 441, "CreateFolder");

                            // A bad-request reply, for example an invalid folder name, stops
                            // retrying with FolderId empty.
                            if (Error.ToLower().Contains("bad request") || Error.ToLower().Contains("badrequest"))
                            {
                                break;
                            }

                            // A throttled reply sleeps the numeric Retry-After value before the
                            // next attempt's back-off.
                            if (Error.ToLower().Contains("applicationthrottled") || Error.ToLower().Contains("application throttled"))
                            {
                                if (response.Headers != null)
                                {
                                    var retryAfterHeader = response.Headers.FirstOrDefault(
                                        h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));

                                    if (retryAfterHeader != null &&
                                        int.TryParse(retryAfterHeader.Value?.ToString(), out int retryAfterSeconds))
                                    {
                                        // Wait as instructed by Microsoft
                                        Thread.Sleep(retryAfterSeconds * 1000);
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception)
                    {
                        // Logs the current Error text rather than the exception's message.
                        m_objLogger.WriteLog($"Folder creation failed attampt {attempt}: {Error}", 463, "CreateFolder");
                    }
                }
            }
            catch (Exception)
            {
                m_objLogger.WriteLog("Folder creation failed: " + Error, 469, "CreateFolder");
            }

            return FolderId;
        }

        /// <summary>
        /// Downloads the inclusive byte range startOffset to endOffset of a drive item with a Range
        /// GET and returns the raw bytes. Retries are handed to RetryHelper.ExecuteWithRetry,
        /// together with the job handler, and the outcome is reported through Error.
        /// </summary>
        public byte[] GetBytesFromFile(string UserId, string fileId, long fileSize, long startOffset, long endOffset, ref string Error)
        {
            byte[] rawBytes = null;
            try
            {


                // The delegate builds its own client, token and request, so every time RetryHelper
                // invokes it, the call is independent of earlier calls.
                RestResponse response = RetryHelper.ExecuteWithRetry(() =>
                {
                    var client = new RestClient(GraphEndpoints.Graph + "/v1.0");
                    string lambdaError = "";
                    string Token = m_objTokenHandler.GetToken(ref lambdaError);

                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        m_objLogger.WriteLog(" Error not able to get access token", 489, "GetBytesFromFile");

                        // A token failure produces a made-up 401 response carrying the token error
                        // as Content, with no network call, so the retry helper sees it like any
                        // other failed reply.
                        return new RestResponse
                        {
                            StatusCode = System.Net.HttpStatusCode.Unauthorized,
                            Content = lambdaError
                        };
                    }

                    // Create a NEW request every time
                    var request = new RestRequest(
                        $"users/{UserId}/drive/items/{fileId}/content",
                        Method.Get
                    );

                    request.AddHeader("Authorization", $"Bearer {Token}");
                    // For example, startOffset 0 and endOffset 1048575 ask for the first 1048576
                    // bytes; both ends are inclusive.
                    request.AddHeader("Range", $"bytes={startOffset}-{endOffset}");

                    return client.Execute(request);

                }, ref Error, m_objLogger, m_CExeHandler);

                // Taken before the success check, so a failed reply still returns whatever bytes
                // its body held, possibly error JSON, or null.
                rawBytes = response.RawBytes;

                // On failure Error is set to the reply content, so callers need to test Error
                // rather than only the returned array.
                if (!response.IsSuccessful || response.RawBytes == null)
                {
                    m_objLogger.WriteLog($"download chunk failed {response.Content} ", 506, "GetBytesFromFile");
                    Error = response.Content;
                    return rawBytes;
                }

            }
            catch (Exception e)
            {
                // An exception, including a null response from the retry helper, leaves rawBytes
                // null; this catch does not set Error.
                m_objLogger.WriteLog("Chunk error: " + e.Message, 516, "GetBytesFromFile");
            }
            return rawBytes;
        }

        public List<ItemDetails> GetItems(string folderId, string userId, ref string error)
        {
            var objList = new List<ItemDetails>();
            // Starts null, so a non-null value afterwards means a page failed, an exception
            // occurred, or the retry helper wrote a message.
            error = null;

            try
            {
                string url = "";
                if (string.IsNullOrEmpty(folderId))
                {
                    url = GraphEndpoints.Graph + "/v1.0/users/" + userId + "/drive/root/children";
                }
                else
                {
                    url = GraphEndpoints.Graph + $"/v1.0/users/{userId}/drive/items/{folderId}/children";
                }
                // A client without a base address, since every page URL, including nextLink
                // values, is absolute.
                var client = new RestClient();

                while (!string.IsNullOrEmpty(url))
                {
                    try
                    {
                        string lambdaError = "";
                        // The delegate reads the current url each time it runs. url is reassigned
                        // only after the page is parsed, so a retry repeats the same page.
                        var response = RetryHelper.ExecuteWithRetry(() =>
                        {
                            string accessToken = m_objTokenHandler.GetToken(ref lambdaError);
                            if (!string.IsNullOrEmpty(lambdaError))
                            {
                                m_objLogger.WriteLog(" Error not able to get access token", 556, "GetItems");

                                return new RestResponse
                                {
                                    StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                    Content = lambdaError
                                };
                            }

                            // Create a NEW request every time
                            var request = new RestRequest(url, Method.Get);
                            request.AddHeader("Authorization", "Bearer " + accessToken);

                            request.AddHeader("Prefer",
                                "deltashowremovedasdeleted, deltatraversepermissiongaps, deltashowsharingchanges");

                            return client.Execute(request);

                        }, ref error, m_objLogger, m_CExeHandler);
                        // An empty body also counts as failure. Only the status code goes into
                        // error, and paging stops with the earlier pages' items kept.
                        if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
                        {
                            m_objLogger.WriteLog($"Graph error: {response.StatusCode}", 568, "GetItems");
                            error = $"Graph error: {response.StatusCode}";
                            return objList;
                        }

                        // using var disposes the parsed page at the end of each loop iteration,
                        // after nextLink has been read from it.
                        using var doc = JsonDocument.Parse(response.Content);

                        // GetProperty throws if the page has no value array. That lands in the
                        // catch below, which ends paging with error set.
                        foreach (var item in doc.RootElement.GetProperty("value").EnumerateArray())
                        {
                            try
                            {
                                string driveId = null;
                                // driveId comes from parentReference when present and otherwise
                                // stays null; the permission methods in this class address items
                                // by such a drive id.
                                if (item.TryGetProperty("parentReference", out var pr) && pr.TryGetProperty("driveId", out var di))
                                {
                                    driveId = di.GetString();
                                }

                                // A missing id or name, or an unparseable size or date, throws
                                // here, and the catch skips just this item. Size defaults to 0,
                                // and isFile is true for every item without a folder facet.
                                var itemDetails = new ItemDetails
                                {
                                    Id = item.GetProperty("id").GetString(),
                                    Name = item.GetProperty("name").GetString(),
                                    Size = item.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0,
                                    isFile = !item.TryGetProperty("folder", out _),
                                    DriveId = driveId,
                                    Lastupdatetime = item.TryGetProperty("lastModifiedDateTime", out var ly) ? ly.GetDateTime() as DateTime? : null
                                };

                                objList.Add(itemDetails);
                            }
                            catch (Exception e)
                            {
                                m_objLogger.WriteLog(e.Message, 606, "GetItems");
                            }

                        }

                        // Each page's nextLink replaces url; a page without one sets url to null,
                        // which ends the while loop.
                        if (doc.RootElement.TryGetProperty("@odata.nextLink", out var next))
                            url = next.GetString();
                        else
                            url = null;
                    }
                    catch (Exception ex)
                    {
                        // An exception on a page ends paging; the items from earlier pages are
                        // still returned.
                        error = ex.Message;
                        m_objLogger.WriteLog("Exception error: in while loop of get items one drive " + ex.Message, 621, "GetItems");
                        return objList;
                    }
                }

            }
            catch (Exception ex)
            {
                // Reached only for failures before the loop starts, such as building the first
                // URL.
                error = ex.Message;
                m_objLogger.WriteLog("Exception error: " + ex.Message, 637, "GetItems");
            }

            return objList;
        }

        /// <summary>
        /// Runs the same paging loop as the other overload, but takes the path after "/v1.0/users/"
        /// as given, for example a user id followed by "/drive/root/children" or "/drive/items/"
        /// and an item id. It accepts either a listing reply or a single-item reply. Items are
        /// built by ProcessSingleJsonElement, which leaves Lastupdatetime unset.
        /// </summary>
        public List<ItemDetails> GetItems(string paths, ref string error)
        {
            var objList = new List<ItemDetails>();
            error = null;

            try
            {
                // Safety check for empty paths
                if (string.IsNullOrEmpty(paths))
                {
                    m_objLogger.WriteLog("GetItems called with an empty path.", 653, "GetItems");
                    // An empty path returns an empty list with error still null, so callers cannot
                    // tell it apart from an empty folder by error alone.
                    return objList;
                }

                // The text is appended with no escaping, so any special characters in paths must
                // already be encoded.
                string url = GraphEndpoints.Graph + "/v1.0/users/" + paths;
                var client = new RestClient();

                while (!string.IsNullOrEmpty(url))
                {
                    try
                    {
                        string lambdaError = "";
                        // As in the other overload, the delegate reads url when it runs, so a
                        // retry repeats the current page.
                        var response = RetryHelper.ExecuteWithRetry(() =>
                        {
                            string accessToken = m_objTokenHandler.GetToken(ref lambdaError);
                            if (!string.IsNullOrEmpty(lambdaError))
                            {
                                m_objLogger.WriteLog("Error: Not able to get access token", 671, "GetItems");

                                return new RestResponse
                                {
                                    StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                    Content = lambdaError
                                };
                            }

                            // Create a NEW request every time
                            var request = new RestRequest(url, Method.Get);
                            request.AddHeader("Authorization", "Bearer " + accessToken);

                            request.AddHeader("Prefer",
                                "deltashowremovedasdeleted, deltatraversepermissiongaps, deltashowsharingchanges");

                            return client.Execute(request);

                        }, ref error, m_objLogger, m_CExeHandler);
                        // Also guards against a null response, whose status is reported as
                        // "Unknown".
                        if (response == null || !response.IsSuccessful || string.IsNullOrEmpty(response.Content))
                        {
                            string statusCodeStr = response != null ? response.StatusCode.ToString() : "Unknown";
                            m_objLogger.WriteLog("Graph error: " + statusCodeStr, 684, "GetItems");
                            error = "Graph error: " + statusCodeStr;
                            return objList;
                        }

                        using var doc = JsonDocument.Parse(response.Content);

                        // Check if it's a list of children (folder/drive root)
                        if (doc.RootElement.TryGetProperty("value", out var valueArray) && valueArray.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in valueArray.EnumerateArray())
                            {
                                ProcessSingleJsonElement(item, objList);
                            }
                        }
                        else
                        {
                            // It's a single item, process the root element directly
                            ProcessSingleJsonElement(doc.RootElement, objList);
                        }

                        // A single-item reply has no nextLink, so paging ends after that one
                        // request.
                        if (doc.RootElement.TryGetProperty("@odata.nextLink", out var next))
                        {
                            url = next.GetString();
                        }
                        else
                        {
                            url = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception on any page returns the items gathered from earlier pages,
                        // with error set to the message.
                        error = ex.Message;
                        m_objLogger.WriteLog("Exception error in while loop of GetItems: " + ex.Message, 724, "GetItems");
                        return objList;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger.WriteLog("Exception error in GetItems: " + ex.Message, 732, "GetItems");
            }

            return objList;
        }

        // Helper method to safely extract properties from individual JSON elements
        private void ProcessSingleJsonElement(JsonElement element, List<ItemDetails> objList)
        {
            // Appends one ItemDetails for a driveItem element and skips elements without an id; a
            // missing name becomes "Unknown_Item". A malformed field, such as a non-numeric size,
            // is logged, and the element is dropped with objList unchanged.
            try
            {
                string driveId = null;
                if (element.TryGetProperty("parentReference", out var pr) && pr.TryGetProperty("driveId", out var di))
                {
                    driveId = di.GetString();
                }

                string itemId = element.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;
                string itemName = element.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : "Unknown_Item";

                // Checked before the object is built, so an element lacking an id adds nothing and
                // logs nothing.
                if (string.IsNullOrEmpty(itemId)) return; // Skip invalid items

                var itemDetails = new ItemDetails
                {
                    Id = itemId,
                    Name = itemName,
                    Size = element.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0,
                    isFile = !element.TryGetProperty("folder", out _),
                    DriveId = driveId
                };

                objList.Add(itemDetails);
            }
            catch (Exception ex)
            {
                m_objLogger.WriteLog("Exception error parsing single item element: " + ex.Message, 772, "ProcessSingleJsonElement");
            }
        }

        /// <summary>
        /// Returns all permissions tied to a specific file or folder.
        /// GET /drives/{driveId}/items/{itemId}/permissions
        /// </summary>
        public List<CommonAPI.PermissionModel> GetFilePermissions(string driveId, string fileId, ref string error)
        {
            // Reads the item's permissions and keeps only entries granted to a user that have a
            // roles list. Each kept entry is mapped to a PermissionModel with the user's email and
            // whether it is inherited. A failed reply has no value array, so it too ends in the
            // outer catch, which returns an empty list with error set.
            try
            {
                string url = GraphEndpoints.Graph + $"/v1.0/drives/{driveId}/items/{fileId}/permissions";
                var client = new RestClient(url);
                string lambdaError = string.Empty;

                // This call passes no job handler to RetryHelper, unlike the listing and download
                // calls.
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    string token = m_objTokenHandler.GetToken(ref lambdaError);
                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        lambdaError = "Failed to get access token: " + lambdaError;
                    }

                    var request = new RestRequest("", Method.Get);
                    request.AddHeader("Authorization", "Bearer " + token);
                    return client.Execute(request);
                }, ref error, m_objLogger);
                lambdaError = error;
                var content = response.Content;
                var permissions = new List<CommonAPI.PermissionModel>();
                var json = JObject.Parse(content);

                // Iterating a missing value array throws; the outer catch turns that into an empty
                // list.
                foreach (var item in json["value"])
                {
                    try
                    {
                        var roles = item["roles"]?.ToObject<List<string>>();
                        var user = item["grantedToV2"]?["user"];
                        // The entry counts as inherited when inheritedFrom exists and is not JSON
                        // null; an explicit null means not inherited.
                        bool isInherited = item["inheritedFrom"] != null && item["inheritedFrom"].Type != JTokenType.Null;
                        var id = item["id"]?.ToString();

                        // Entries without a grantedToV2 user object, or without roles, are
                        // skipped. UserId can still be null when the user object has no email.
                        if (user != null && roles != null)
                            permissions.Add(new CommonAPI.PermissionModel
                            {
                                Id = id,
                                Roles = roles,
                                UserId = user["email"]?.ToString(),
                                IsInherited = isInherited
                            });
                    }
                    catch (Exception ex)
                    {
                        // A single malformed entry is logged and skipped, while the other entries
                        // are still returned.
                        m_objLogger.WriteLog("Permission parsing error: " + ex.Message, 831, "GetFilePermissions");
                    }
                }
                return permissions;
            }
            catch (Exception ex)
            {
                error = "Exception in GetFilePermissions: " + ex.Message;
                m_objLogger.WriteLog(error, 843, "GetFilePermissions");
                return new List<CommonAPI.PermissionModel>();
            }
        }

        // ---------------------------------------------------------------------
        // ADD PERMISSIONS
        // POST /drives/{driveId}/items/{itemId}/invite
        // ---------------------------------------------------------------------
        public void AddPermissionsForGroup(
            string driveId,
            string itemId,
            List<string> userEmails,
            List<string> roles,
            ref string error)
        {
            // Invites every listed email in one request with the given roles, requiring sign-in
            // and asking Graph to send invitation notices. Nothing is returned: failure sets error
            // to the status and reply body, and success only writes a log line.
            try
            {
                var url = GraphEndpoints.Graph + $"/v1.0/drives/{driveId}/items/{itemId}/invite";
                var client = new RestClient(url);
                string lambdaError = string.Empty;

                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    string token = m_objTokenHandler.GetToken(ref lambdaError);
                    if (!string.IsNullOrEmpty(lambdaError))
                        lambdaError = "Failed to get access token: " + lambdaError;

                    var request = new RestRequest("", Method.Post);
                    request.AddHeader("Authorization", "Bearer " + token);
                    request.AddHeader("Content-Type", "application/json");

                    // For example, two emails and roles ["read"] give a recipients array of two
                    // objects, each with a single email field, and roles ["read"].
                    var body = new
                    {
                        recipients = userEmails.Select(email => new { email = email })
                                               .ToArray(),
                        roles = roles,
                        requireSignIn = true,
                        sendInvitation = true
                    };

                    request.AddJsonBody(body);
                    return client.Execute(request);

                }, ref error, m_objLogger);

                // A null response or any non-2xx status counts as failure; RestSharp's own
                // ErrorMessage is not included in error.
                if (response == null || !response.IsSuccessful)
                {
                    error = $"AddPermissionsForGroup failed: {response?.StatusCode} — {response?.Content}";
                    m_objLogger.WriteLog(error, 890, "AddPermissionsForGroup");
                    return;
                }

                // The logged count is the size of the input list, not a count returned by Graph.
                m_objLogger.WriteLog(
                    $"ADD OK — {userEmails.Count} user(s) granted [{string.Join(", ", roles)}]",
                    894, "AddPermissionsForGroup");
            }
            catch (Exception ex)
            {
                // Exceptions, such as a null userEmails list, are turned into the error text
                // instead of being rethrown.
                error = "AddPermissionsForGroup exception: " + ex.Message;
                m_objLogger.WriteLog(error, 900, "AddPermissionsForGroup");
            }
        }

        // ---------------------------------------------------------------------
        // DELETE PERMISSIONS
        // DELETE /drives/{driveId}/items/{itemId}/permissions/{permissionId}
        // Returns 204 No Content on success.
        // ---------------------------------------------------------------------
        public void DeletePermission(
            string driveId,
            string itemId,
            string permissionId,
            ref string error)
        {
            // Removes one permission by id. The 204 reply counts as success, so the OK line is
            // logged. A null response or a non-2xx status sets error with the status and body.
            try
            {
                var url = GraphEndpoints.Graph + $"/v1.0/drives/{driveId}/items/{itemId}/permissions/{permissionId}";
                var client = new RestClient(url);
                string lambdaError = string.Empty;

                // The delegate builds a fresh DELETE request each time the retry helper runs it;
                // the client and URL are shared across runs.
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    string token = m_objTokenHandler.GetToken(ref lambdaError);
                    if (!string.IsNullOrEmpty(lambdaError))
                        lambdaError = "Failed to get access token: " + lambdaError;

                    var request = new RestRequest("", Method.Delete);
                    request.AddHeader("Authorization", "Bearer " + token);
                    return client.Execute(request);

                }, ref error, m_objLogger);

                if (response == null || !response.IsSuccessful)
                {
                    error = $"DeletePermission failed: {response?.StatusCode} — {response?.Content}";
                    m_objLogger.WriteLog(error, 932, "DeletePermission");
                    return;
                }

                m_objLogger.WriteLog("DELETE OK — permissionId: " + permissionId, 936, "DeletePermission");
            }
            catch (Exception ex)
            {
                error = "DeletePermission exception: " + ex.Message;
                m_objLogger.WriteLog(error, 942, "DeletePermission");
            }
        }

        // ---------------------------------------------------------------------
        // UPDATE PERMISSIONS
        // PATCH /drives/{driveId}/items/{itemId}/permissions/{permissionId}
        // Only roles can be patched — cannot change the grantee.
        // ---------------------------------------------------------------------
        public void UpdatePermission(
            string driveId,
            string itemId,
            string permissionId,
            List<string> roles,
            ref string error)
        {
            // Replaces the permission's roles with the given list via PATCH. Outcomes show only in
            // error and the log; nothing is returned.
            try
            {
                var url = GraphEndpoints.Graph + $"/v1.0/drives/{driveId}/items/{itemId}/permissions/{permissionId}";
                var client = new RestClient(url);
                string lambdaError = string.Empty;

                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    string token = m_objTokenHandler.GetToken(ref lambdaError);
                    if (!string.IsNullOrEmpty(lambdaError))
                        lambdaError = "Failed to get access token: " + lambdaError;

                    var request = new RestRequest("", Method.Patch);
                    request.AddHeader("Authorization", "Bearer " + token);
                    request.AddHeader("Content-Type", "application/json");

                    // Only the roles array is sent; for example, roles ["write"] gives the body
                    // {"roles":["write"]}.
                    var body = new { roles = roles };
                    request.AddJsonBody(body);

                    return client.Execute(request);

                }, ref error, m_objLogger);

                // A null response or a non-2xx status sets error to the status and reply body and
                // returns.
                if (response == null || !response.IsSuccessful)
                {
                    error = $"UpdatePermission failed: {response?.StatusCode} — {response?.Content}";
                    m_objLogger.WriteLog(error, 978, "UpdatePermission");
                    return;
                }

                m_objLogger.WriteLog(
                    $"UPDATE OK — permissionId: {permissionId}, roles: [{string.Join(", ", roles)}]",
                    982, "UpdatePermission");
            }
            catch (Exception ex)
            {
                error = "UpdatePermission exception: " + ex.Message;
                m_objLogger.WriteLog(error, 988, "UpdatePermission");
            }
        }

        /// <summary>
        /// JSON shape for a folder-creation body under System.Text.Json. With default options it
        /// serializes the empty folder object, the "replace" conflict behavior under its Graph
        /// annotation name, and Name under "Name", since that property has no rename attribute.
        /// CreateFolder above builds its own anonymous body instead of this type.
        /// </summary>
        public class CreateFolderRequest
        {
            [System.Text.Json.Serialization.JsonPropertyName("folder")]
            public object FolderProperties { get; set; } = new { };
            [System.Text.Json.Serialization.JsonPropertyName("@microsoft.graph.conflictBehavior")]
            public string ConflictBehavior { get; set; } = "replace";
            public string Name { get; set; }
        }

        /// <summary>
        /// Flattened driveItem filled by both GetItems overloads. isFile comes from the absence of
        /// a folder facet, Size is 0 when Graph omits size, DriveId is null without a
        /// parentReference, and only the folder-id overload fills Lastupdatetime.
        /// </summary>
        public class ItemDetails
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public bool isFile { get; set; }
            public long Size { get; set; }
            public string DriveId { get; set; }
            public DateTime? Lastupdatetime { get; set; }
        }
    }
}
