/*
 * Reads SharePoint data through the Microsoft Graph REST API with RestSharp and copies document
 * library files to local disk. The listing methods return sites, subsites, drives, pages and
 * folder items. Most of them return an empty or partial list on failure, while GetDrivesAsync and
 * GetFileDetailsAsync throw instead. Downloads fetch each file as inclusive 10 MB Range requests
 * through a GetBytesFromFile overload and append each chunk to a FileStream. The
 * progress-reporting download overload gets its own token from the constructor's credentials,
 * checks the job's stored status before each chunk and writes FileProgressStatus records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net;
using RestSharp;
using MOCommunicator;
using CommonAPI;
using LocalOprations;
using static MOCommunicator.SitesOperations;
using System.Collections.Concurrent;
using Newtonsoft.Json.Serialization;
namespace MOCommunicator
{
    /// <summary>
    /// One instance holds a logger, one set of app credentials and its own status services. Every
    /// method creates its own RestClient, so only these fields are shared between calls on the same
    /// instance.
    /// </summary>
    public class SitesOperations
    {
        /// <summary>
        /// The constructor sets this field. GetBytesFromFile fills it when it is null, and two
        /// GetSharePointItemsAsync overloads replace it on every call. Its value therefore depends
        /// on which methods ran before.
        /// </summary>
        private CommonAPI.LogGenerator logger;
        /// <summary>
        /// Tenant, client id and secret are read only by the progress-reporting
        /// DownloadLargeFileInChunks overload, to request a fresh token. The parameterless
        /// constructor leaves all three null.
        /// </summary>
        private string _TenantId;
        private string _clientId;
        private string _ClientSecret;

        /// <summary>
        /// The progress overload replaces this with a new handler for its job id before each status
        /// read. It is then handed to the retry helper as the execution status.
        /// </summary>
        private LocalOprations.CExecutionHandlerForBackend m_objExecutionHandler = null;

        /// <summary>
        /// Marks a file as Cancelled when a chunked download stops on a user request.
        /// </summary>
        LocalOprations.XmlUserMappingService objMappingService = new XmlUserMappingService();
        /// <summary>
        /// Receives the FileProgressStatus snapshots written during the progress-reporting
        /// download.
        /// </summary>
        XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        public SitesOperations()
        {
        }
        /// <summary>
        /// Stores the credentials for later token requests. logger may be null; most methods here
        /// test for null before writing to it.
        /// </summary>
        public SitesOperations(string TenantId,string clientId,string ClientSecret,LogGenerator logger=null)
        {
            _clientId = clientId;
            _TenantId = TenantId;
            _ClientSecret = ClientSecret;
            this.logger = logger;
        }

        /// <summary>
        /// Pages through a tenant-wide site search, up to 300 sites per page, and looks up each
        /// site's group visibility. It never throws. A failed page ends the loop, keeps the sites
        /// gathered so far and sets Error. A site that fails on its own is logged and skipped.
        /// </summary>
        public List<SiteInfo> GetSites(
    string token,
    ref string Error,
    LogGenerator logger,
    CExecutionHandlerForBackend cExecutionStatus = null)
        {
            var sites = new List<SiteInfo>();

            try
            {
                // One client serves both the paged search and the per-site group lookups below,
                // because both use paths relative to the Graph base.
                var client = new RestClient(GraphEndpoints.Graph);
                string error = "";
                string url = "/v1.0/sites?search=*&$top=300";

                // url starts as the first-page path and is then replaced by each page's next link.
                // The loop ends when a page has no next link, when a page fails or when a body is
                // empty.
                while (!string.IsNullOrEmpty(url))
                {
                    // If the 'url' is a full link from @odata.nextLink (starts with http),
                    // extract only the path and query part to use with RestRequest.
                    string requestUrl = url;

                    if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        var uri = new Uri(url);
                        // uri.PathAndQuery extracts "/v1.0/sites?search=*&$skip=300..."
                        requestUrl = uri.PathAndQuery;
                    }

                    var request = new RestRequest(requestUrl);
                    request.AddHeader("Authorization", "Bearer " + token);
                    request.AddHeader("Accept", "application/json");

                    // The retry helper writes its message into the local error, which is never
                    // copied out. The caller's Error is filled from the response further down
                    // instead.
                    var response = RetryHelper.ExecuteWithRetry(
                        () => client.Execute(request),
                         ref error,
                         logger,
                         cExecutionStatus,
                        maxRetries: 3,
                        delayMs: 10000
                    );

                    if (response == null || !response.IsSuccessful)
                    {
                        // Error is set only while it is still empty, so a message the caller
                        // passed in is kept. The fallback order is the exception message, then
                        // RestSharp's ErrorMessage, then the response body.
                        if (string.IsNullOrEmpty(Error))
                            Error = response?.ErrorException?.Message ?? response?.ErrorMessage ?? response?.Content;

                        break;
                    }

                    // A successful page with an empty body ends paging without setting any error.
                    if (string.IsNullOrEmpty(response.Content)) break;

                    var json = JObject.Parse(response.Content);

                    if (json["value"] != null)
                    {
                        foreach (var site in json["value"])
                        {
                            try
                            {
                                string siteId = site["id"]?.ToString();
                                string siteName = site["name"]?.ToString();
                                string siteUrl = site["webUrl"]?.ToString();

                                // Visibility stays Unknown when the site has no webUrl, because
                                // the group lookup needs a host and a path.
                                string visibility = "Unknown";

                                if (!string.IsNullOrEmpty(siteUrl))
                                {
                                    try
                                    {
                                        var uri = new Uri(siteUrl);
                                        string hostname = uri.Host;
                                        // Example: a webUrl with host {host} and path /sites/Team/
                                        // loses its trailing slash, which gives the request
                                        // /v1.0/sites/{host}:/sites/Team:/group.
                                        string relativePath = uri.AbsolutePath.TrimEnd('/');
                                        var groupReq = new RestRequest(
                                            $"/v1.0/sites/{hostname}:{relativePath}:/group"
                                        );

                                        groupReq.AddHeader("Authorization", "Bearer " + token);
                                        groupReq.AddHeader("Accept", "application/json");
                                        String groupError = "";
                                        // Each site gets one direct group call with no retry, so
                                        // the page loop makes one extra request for every listed
                                        // site.
                                        var groupRes = client.Execute(groupReq);

                                        if (groupRes != null &&
                                            groupRes.IsSuccessful &&
                                            !string.IsNullOrEmpty(groupRes.Content))
                                        {
                                            var groupJson = JObject.Parse(groupRes.Content);
                                            // The group's visibility string is stored exactly as
                                            // Graph returns it. A missing field falls back to
                                            // Unknown.
                                            visibility = groupJson["visibility"]?.ToString() ?? "Unknown";
                                        }
                                        else if (groupRes != null &&
                                                 groupRes.StatusCode == HttpStatusCode.BadRequest)
                                        {
                                            // A 400 from the group endpoint is treated as a site
                                            // without a group and recorded as No Group Site
                                            // instead of Unknown.
                                            visibility = "No Group Site";
                                        }
                                        else
                                        {
                                            visibility = "Unknown";
                                            if (logger != null)
                                                logger.WriteLog(
                                                    $"Group lookup failed for site '{siteName}'. " +
                                                    $"Status: {groupRes?.StatusCode}, Error: {groupError}", 140);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        visibility = "Unknown";
                                        if (logger != null)
                                            logger.WriteLog(
                                                $"Group lookup exception for site '{siteName}': {ex.Message}", 146);
                                    }
                                }

                                // The site is added whatever the group lookup produced, so every
                                // site that parses appears even when its visibility stays Unknown.
                                sites.Add(new SiteInfo
                                {
                                    Id = siteId,
                                    Name = siteName,
                                    WebUrl = siteUrl,
                                    Visibility = visibility
                                });
                            }
                            catch (Exception exSite)
                            {
                                if (logger != null)
                                    logger.WriteLog($"Error processing site: {exSite.Message}", 160);
                            }
                        }
                    }

                    // A missing next link gives null, which ends the while loop.
                    url = json["@odata.nextLink"]?.ToString();
                }
            }
            catch (Exception ex)
            {
                // Only exceptions outside the per-site handlers reach this point, such as a page
                // body that is not JSON. Unlike the page-failure branch, this overwrites Error
                // even when it is already set.
                Error = ex.Message;
                if (logger != null)
                    logger.WriteLog($"GetSites failed: {ex.Message}", 172);
            }

            return sites;
        }



        /// <summary>
        /// Lists the direct child sites of one site with a single request. Paging links are not
        /// followed, and Visibility is fixed at Unknown because no group lookup is made.
        /// </summary>
        public List<MOCommunicator.SiteInfo> GetSubSites(string token, string siteid, ref string error, LogGenerator logger)
        {
            var sites = new List<MOCommunicator.SiteInfo>();
            // error is cleared first, so an empty value after the call means the request and the
            // parse both succeeded.
            error = string.Empty;
            try
            {
                var client = new RestSharp.RestClient(GraphEndpoints.Graph);
                var url = "/v1.0/sites/" + siteid + "/sites";
                var request = new RestSharp.RestRequest(url);
                request.AddHeader("Authorization", "Bearer " + token);

                var response = client.Execute(request);
                // A failed request or an empty body returns an empty list, with the status code
                // and RestSharp's message in error.
                if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
                {
                    error = $"Graph API error: {response.StatusCode} - {response.ErrorMessage}";
                    return sites;
                }
                var json = JObject.Parse(response.Content);
                if (json["value"] != null)
                {
                    foreach (var site in json["value"])
                    {
                        string subid = site["id"]?.ToString();
                        string subname = site["name"]?.ToString();
                        string subweb = site["webUrl"]?.ToString();
                        sites.Add(new MOCommunicator.SiteInfo
                        {
                            Id = subid,
                            Name = subname,
                            WebUrl = subweb,
                            Visibility = "Unknown"
                        });
                    }
                }

            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return sites;
        }

        /// <summary>
        /// Reads one page of the children of a drive root. Any exception, including a body that is
        /// not JSON, is written to the console and the items collected so far are returned. A
        /// failure therefore looks the same as a partly read or empty folder.
        /// </summary>
        public async Task<List<ItemDetails>> GetDriveRootFolderAsync(string token, string siteId, string driveId)
        {
            var result = new List<ItemDetails>();
            try
            {
                var client = new RestClient(GraphEndpoints.Graph);
                string url = $"/v1.0/sites/{siteId}/drives/{driveId}/root/children";

                var request = new RestRequest(url);
                request.AddHeader("Authorization", "Bearer " + token);

                var response = await client.ExecuteAsync(request);
                var json = JObject.Parse(response.Content);

                if (json["value"] != null)
                {
                    foreach (var item in json["value"])
                    {
                        // IsFolder is true when the item has a folder facet. Size reads the size
                        // field for folders and files alike and is 0 when the field is absent.
                        result.Add(new ItemDetails
                        {
                            Id = item["id"]?.ToString(),
                            Name = item["name"]?.ToString(),
                            IsFolder = item["folder"] != null,
                            Size = item["size"] != null ? (long)item["size"] : 0
                        });
                    }
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Backs up a site's Documents library to local disk and returns a log of lines. The log
        /// holds the site id, each drive name, then one Folder, File or Download Error line per
        /// item visited. TraverseFolder does the download itself.
        /// </summary>
        public async Task<List<string>> GetFilesFromSiteAsync(string token, string siteid, string siteName)
        {
            var resultList = new List<string>();
            var client = new RestClient(GraphEndpoints.Graph);
            resultList.Add($"SiteId: {siteid}");

            string sharepointPath = siteName + "_backup";
            // The stamp uses local time in yyyyMMdd form. Two runs on the same day share one
            // folder, and FileMode.Create overwrites files already there.
            string dateStamp = DateTime.Now.ToString("yyyyMMdd");
            string backupFolderName = sharepointPath + "_" + dateStamp;
            string baseFolder = @"C:\new\" + backupFolderName;

            // Fetch drives
            var driveRequest = new RestRequest($"/v1.0/sites/{siteid}/drives");
            driveRequest.AddHeader("Authorization", "Bearer " + token);
            var driveResponse = await client.ExecuteAsync(driveRequest);

            // Only the first response body is read, with no status check. A body that is not JSON
            // throws to the caller.
            var driveJson = JObject.Parse(driveResponse.Content);
            string driveId = "";

            if (driveJson["value"] == null)
            {
                resultList.Add("No drives found");
                return resultList;
            }

            // The loop does not stop at the first match, so the last drive whose name contains
            // Documents is used. Example: drives named Documents and Shared Documents, in that
            // order, select Shared Documents. Every drive name is logged either way.
            foreach (var drive in driveJson["value"])
            {
                string name = drive["name"].ToString();
                resultList.Add($"Drive: {name}");

                if (name.Contains("Documents"))
                {
                    driveId = drive["id"].ToString();
                }
            }

            if (string.IsNullOrEmpty(driveId))
            {
                resultList.Add("Documents drive not found");
                return resultList;
            }

            // Separates the drive names from the per-item lines that TraverseFolder adds.
            resultList.Add("------ FILES & FOLDERS ------");

            // Recursive fetch with download
            await TraverseFolder(token, driveId, "root", baseFolder, resultList, client);

            return resultList;
        }

        /// <summary>
        /// Depth-first download of one folder. The local directory is created first so both files
        /// and subfolders have a place to go. Every page of children is read.
        /// </summary>
        private async Task TraverseFolder(string token, string driveId, string folderId, string localPath, List<string> resultList, RestClient client)
        {
            if (!Directory.Exists(localPath))
                Directory.CreateDirectory(localPath);

            var request = new RestRequest($"/v1.0/drives/{driveId}/items/{folderId}/children");
            request.AddHeader("Authorization", "Bearer " + token);

            // The status code is not checked. A body that is not JSON throws, and neither this
            // recursion nor GetFilesFromSiteAsync catches it, so one failed listing ends the whole
            // walk.
            var response = await client.ExecuteAsync(request);
            var json = JObject.Parse(response.Content);
            if (json["value"] == null) return;

            // The children of the later pages are added to the first page's list before the walk.
            for (var page = json; page["@odata.nextLink"] != null; )
            {
                // Each next link is a full URL handed straight to RestRequest. JArray.Merge with
                // default settings concatenates arrays, so the first page's value array ends up
                // holding every child in page order. The loop stops at the first page without a
                // next link.
                var nextRequest = new RestRequest(page["@odata.nextLink"].ToString());
                nextRequest.AddHeader("Authorization", "Bearer " + token);
                page = JObject.Parse((await client.ExecuteAsync(nextRequest)).Content);
                ((JArray)json["value"]).Merge(page["value"]);
            }

            foreach (var item in json["value"])
            {
                string name = item["name"]?.ToString();
                string id = item["id"]?.ToString();

                // A folder is walked completely before the loop moves to its next sibling. Folder
                // names go into the path as given, while file names are cleaned below.
                if (item["folder"] != null) // Folder
                {
                    string newPath = Path.Combine(localPath, name);
                    resultList.Add($"Folder: {newPath}");
                    await TraverseFolder(token, driveId, id, newPath, resultList, client);
                }
                else // File
                {
                    // Every character that is invalid in a file name becomes an underscore.
                    // Example: on Windows, a:b?.txt splits into a, b and .txt and is joined back
                    // as a_b_.txt.
                    string safeName = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
                    string savePath = Path.Combine(localPath, safeName);
                    resultList.Add($"File: {savePath}");

                    try
                    {
                        // Download file
                        var fileDetails = await GetFileDetailsAsync(token, driveId, id);
                        // Only Size from the details is used here. The details call throws for
                        // zero-byte files and for items without a download URL, and those cases
                        // become Download Error lines. The five-argument overload then fetches the
                        // bytes with the token the caller passed in.
                        await DownloadLargeFileInChunks(token, driveId, id, savePath, fileDetails.Size);
                    }
                    catch (Exception ex)
                    {
                        // The error is logged and the walk continues with the next item. If the
                        // failure came after the file was opened, the partly written file stays on
                        // disk.
                        resultList.Add($"Download Error: {ex.Message}");
                    }
                }
            }
        }


        /// <summary>
        /// Lists one site's pages with a single request and no paging. Nothing here catches
        /// exceptions: a body that is not JSON, empty content included, makes JObject.Parse throw
        /// to the caller. A JSON body without value gives an empty list.
        /// </summary>
        public async Task<List<PageDetail>> GetPageDetail(string token, string siteid)
        {
            var result = new List<PageDetail>();
            var client = new RestClient(GraphEndpoints.Graph);
            var request = new RestRequest("/v1.0/sites/" + siteid + "/pages");
            request.AddHeader("Authorization", "Bearer " + token);

            var response = await client.ExecuteAsync(request);

            if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
            {
                Console.WriteLine("erorr is scomr ");
            }

            var resJson = JObject.Parse(response.Content);

            if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
            {
                Console.WriteLine("erorr is scomr ");
            }
            var page =  resJson["value"];

            if (page == null)
            {
                return result;
            }
            foreach (var item in resJson["value"])
            {
                result.Add(new PageDetail
                {
                    Id = item["id"]?.ToString(),
                    name = item["name"]?.ToString(),
                    weburl = item["webUrl"]?.ToString(),
                    Title = item["title"]?.ToString()
                });
            }

            return result;
        }

        /// <summary>
        /// Reads one drive item and returns its size, download URL and name. It throws instead of
        /// returning defaults when the call fails, when the body has an error object, when the size
        /// is zero or missing, or when there is no download URL. Only a missing name gets a
        /// default.
        /// </summary>
        public async Task<(long Size, string DownloadUrl, string FileName)> GetFileDetailsAsync(string token, string driveId, string fileId)
        {
            var client = new RestClient(GraphEndpoints.Graph);
            var request = new RestRequest($"/v1.0/drives/{driveId}/items/{fileId}");
            request.AddHeader("Authorization", "Bearer " + token);

            var response = await client.ExecuteAsync(request);

            if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
            {
                throw new Exception("Failed to get file details: " + response.Content);
            }

            var json = JObject.Parse(response.Content);
            if(json["error"] != null)
            {
                throw new Exception("Graph API Error: " + json["error"]["message"]?.ToString());
            }
            // Size as long
            long size = json["size"] != null ? json["size"].ToObject<long>() : 0;

            // Download URL & Name
            string downloadUrl = json["@microsoft.graph.downloadUrl"]?.ToString();
            string name = json["name"]?.ToString();
            // A zero-byte file fails here as well, because a size of 0 cannot be told apart from a
            // missing size field.
            if (size <= 0)
                throw new Exception("Invalid file size");
            if (string.IsNullOrEmpty(downloadUrl))
                throw new Exception("Download URL missing");

            if (string.IsNullOrEmpty(name))
                name = "unknown_file";

            return (size, downloadUrl, name);
        }


        /// <summary>
        /// Fetches a whole file from a download URL with one request and holds all of it in memory
        /// before writing. No Authorization header is added, so the URL alone must grant access.
        /// </summary>
        public async Task DownloadFileAsync(string downloadUrl, string fileName, string folderPath)
        {
            string fullpath = Path.Combine(folderPath, fileName);
            var client = new RestClient(downloadUrl);
            var request = new RestRequest();
            request.Method = Method.Get;

            var response = await client.ExecuteAsync(request);

            if (!response.IsSuccessful || response.RawBytes == null)
            {
                throw new Exception("Download failed: " + response.Content);
            }

            // WriteAllBytes replaces any existing file. folderPath is not created here, so it must
            // already exist.
            File.WriteAllBytes(fullpath, response.RawBytes);
        }

        /// <summary>
        /// Downloads a file in 10 MB ranges, reports progress through fi and stops when the job's
        /// stored status reads Stopped. The token argument is replaced with one fetched from the
        /// instance credentials. Failures never reach the caller: their message goes to fi.Remark,
        /// and fi is written once more in finally.
        /// </summary>
        public async Task DownloadLargeFileInChunks(string token, string driveId, string fileId, string savePath, long fileSize,FileProgressStatus fi,string m_jobId,LogGenerator logger)
        {
           
            try
            {
                long chunkSize = 10 * 1024 * 1024; // 10 MB chunks
                long start = 0;
                string error = "";

                // fi is the caller's record. FileSize is set once, and Remark is cleared so that a
                // message from an earlier attempt does not remain.
                fi.FileSize = fileSize.ToString();
                fi.Remark = "";

                TokkenHandler srcTokenHandler = new TokkenHandler(_TenantId, _clientId, _ClientSecret);
                // The passed token is overwritten before any request is made, so this overload
                // needs the constructor that stores tenant and client credentials.
                token = srcTokenHandler.GetToken(ref error);

                RetryHelper retryHelper = new();
                string err = "";

                // Ensure destination folder exists
                string dir = Path.GetDirectoryName(savePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // FileMode.Create truncates any existing file, so every call starts again from
                // byte 0.
                using (var fs = new FileStream(savePath, FileMode.Create, FileAccess.Write))
                {
                    while (start < fileSize)
                    {
                        try
                        {
                           
                                // A new status service and handler are built for every chunk so
                                // that the latest stored job status is read. The same handler also
                                // goes into the shared field that the retry call below receives.
                                XmlExecutionStatusService xmlService = new XmlExecutionStatusService();
                                m_objExecutionHandler = new CExecutionHandlerForBackend(xmlService, m_jobId);

                                var CurrentJobStatus = m_objExecutionHandler.GetCurrentJobStatus();
                                if (CurrentJobStatus == StatusEnum.Stopped)
                                {
                                    // On a stop, the file is marked Cancelled with the message
                                    // stopped by user and the method returns. The partly written
                                    // file stays on disk, and finally still writes fi.
                                    objMappingService.UpdateStatus(m_jobId, fileId, TypeEnum.File, StatusEnum.Cancelled, "stopped by user");

                                    return;
                                }
                            
                            // A token is requested again before every chunk, so a long download
                            // keeps renewing it. Exceptions from the status check or the token
                            // request are ignored, and the chunk goes ahead with the previous
                            // token.
                            token = srcTokenHandler.GetToken(ref error);
                        }
                        catch (Exception er)
                        {

                        }
                        // UploadedBytes is the count written before this chunk, so the recorded
                        // progress lags one chunk behind until the final write after the loop.
                        fi.UploadedBytes = start.ToString();
                        fileProgressStatusService.Write(fi, false);
                        // end is inclusive. Example: a fileSize of 26214400 gives the ranges
                        // 0-10485759, 10485760-20971519 and 20971520-26214399. Math.Min shortens
                        // the last range to end at fileSize - 1.
                        long end = Math.Min(start + chunkSize - 1, fileSize - 1);

                        // Download bytes for this chunk
                        var data = GetBytesFromFile(token, driveId, fileId, start, end, ref error);

                        // An empty chunk leads to one more status check and token refresh, then a
                        // retried fetch of the same range.
                        if (data == null || data.Length == 0)
                        {
                            try
                            {
                               
                                    XmlExecutionStatusService xmlService = new XmlExecutionStatusService();
                                    m_objExecutionHandler = new CExecutionHandlerForBackend(xmlService, m_jobId);

                                    var CurrentJobStatus = m_objExecutionHandler.GetCurrentJobStatus();
                                    if (CurrentJobStatus == StatusEnum.Stopped)
                                    {
                                        objMappingService.UpdateStatus(m_jobId, fileId, TypeEnum.File, StatusEnum.Cancelled, "stopped by user");

                                        return;
                                    }

                                    token = srcTokenHandler.GetToken(ref error);
                                
                            }
                            
                            catch (Exception er)
                            {
                           
                            }
                            // GetBytesFromFile returns bytes rather than a response, so each
                            // attempt is wrapped in a built RestResponse. It reports OK and
                            // Completed when bytes came back, and 500 and Error otherwise, which
                            // gives the retry helper a status to judge. The lambda assigns the
                            // outer data, so afterwards data holds the last attempt's bytes.
                            var retryResult = RetryHelper.ExecuteWithRetry(
                           () =>
                           {
                               data = GetBytesFromFile(token, driveId, fileId, start, end, ref error);
                               var response = new RestSharp.RestResponse();

                               if (data != null && data.Length > 0)
                               {
                                   response.StatusCode = HttpStatusCode.OK;
                                   response.ResponseStatus = ResponseStatus.Completed;
                               }
                               else
                               {
                                   response.StatusCode = HttpStatusCode.InternalServerError;
                                   response.ResponseStatus = ResponseStatus.Error;
                                   response.ErrorMessage = error ?? "Bytes are null or empty";
                               }

                               return response;
                           },
                           ref error,
                           logger,
                           m_objExecutionHandler,
                           maxRetries: 3,
                           delayMs: 10000

               );
                        }

                        // Check if still failed → throw
                        if (data == null || data.Length == 0)
                        {
                            // The failure is written to the progress record before the throw. The
                            // outer catch then stores the wrapped message in Remark, replacing
                            // this one.
                            fi.Remark = error;
                            fileProgressStatusService.Write(fi, false);
                            throw new Exception("Download failed: " + error);
                        }


                        await fs.WriteAsync(data, 0, data.Length);
                        // The next range starts right after the inclusive end that was just
                        // fetched.
                        start = end + 1;
                    }
                    // UploadedBytes is set to the full size before the length check. After a
                    // mismatch, fi shows the full size with the mismatch message in Remark.
                    fi.UploadedBytes = fileSize.ToString();
                    fileProgressStatusService.Write(fi, false);
                    // Verify file size for migration safety
                    if (fs.Length != fileSize)
                    {
                        // fs.Length counts every byte written through this stream, so a chunk
                        // longer or shorter than its range shows up as a difference here.
                        throw new Exception($"Incomplete download! Expected: {fileSize}, Got: {fs.Length}");
                    }
                }
            }
            catch(Exception ex)
            {
                fi.Remark = ex.Message;
            }
            finally
            {
                // Only this final write passes true, and every path through the method reaches it,
                // including a stop request and any caught failure.
                fileProgressStatusService.Write(fi, true);
            }
            
        }

        /// <summary>
        /// Downloads a file in 10 MB inclusive ranges using the token as given, with no status
        /// checks and no progress records. Any empty chunk throws at once. GetBytesFromFile already
        /// wraps each range in the retry helper, so this loop does not retry again.
        /// </summary>
        public async Task DownloadLargeFileInChunks(string token, string driveId, string fileId, string savePath, long fileSize)
        {
            long chunkSize = 10 * 1024 * 1024; // 10 MB chunks
            long start = 0;
            string error = "";

            // Make sure destination folder exists
            string dir = Path.GetDirectoryName(savePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using (var fs = new FileStream(savePath, FileMode.Create, FileAccess.Write))
            {
                while (start < fileSize)
                {
                    long end = Math.Min(start + chunkSize - 1, fileSize - 1);

                    // Download bytes for this chunk
                    var data = GetBytesFromFile(token, driveId, fileId, start, end, ref error);

                    if (data == null || data.Length == 0)
                    {
                        throw new Exception("Download failed: " + error);
                    }

                    await fs.WriteAsync(data, 0, data.Length);
                    start = end + 1;
                }

                // A range that returned more or fewer bytes than requested makes the total differ
                // from fileSize. It fails here only after the whole file has been written.
                if (fs.Length != fileSize)
                {
                    throw new Exception(
                        $"Incomplete download! Expected: {fileSize}, Got: {fs.Length}");
                }
            }
        }


        /// <summary>
        /// Fetches one inclusive byte range of the item's current content. On any status other than
        /// 200 or 206, on an empty body or on an exception, it returns null and sets error. On
        /// success error is left as it was.
        /// </summary>
        private byte[] GetBytesFromFile(string accessToken, string driveId, string fileId, long startOffset, long endOffset, ref string error)
        {
            try
            {
                string retryerror = "";
                // Fills the shared logger field when it is unset, so later calls on this instance
                // log through the same generator.
                logger ??= new LogGenerator("migration", "wqw");
                var response = RetryHelper.ExecuteWithRetry(
                        () =>
                        {
                            // Client and request are rebuilt inside the lambda, so every attempt
                            // sends a new request with the same range and token.
                            RestSharp.RestResponse response = new RestSharp.RestResponse();

                            var client = new RestClient(GraphEndpoints.Graph + "/v1.0");
                            var request = new RestRequest($"drives/{driveId}/items/{fileId}/content");
                            request.AddHeader("Authorization", "Bearer " + accessToken);
                            // Both ends of the range are inclusive: bytes=0-9 asks for ten bytes.
                            // Both a 206 and a plain 200 are accepted below.
                            request.AddHeader("Range", $"bytes={startOffset}-{endOffset}");
                            response = client.Execute(request);
                            return response;

                        },
                        ref retryerror,
                        logger,
                        null,
                        maxRetries: 3,
                        delayMs: 10000
                    );

                // Only the status of the response the retry helper returns decides the outcome;
                // retryerror is not read.
                if (response.StatusCode != HttpStatusCode.PartialContent &&
                    response.StatusCode != HttpStatusCode.OK)
                {
                    error = $"Status: {response.StatusCode}, Content: {response.Content}";
                    return null;
                }

                if (response.RawBytes == null || response.RawBytes.Length == 0)
                {
                    error = "Empty response bytes";
                    return null;
                }

                return response.RawBytes;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }


        /// <summary>
        /// Uses the same chunk loop as the five-argument overload, but each range comes from the
        /// version-aware GetBytesFromFile. A non-empty versionId downloads that version's content
        /// instead of the current content.
        /// </summary>
        public async Task DownloadLargeFileInChunks(string token, string driveId, string fileId, string versionId, string savePath, long fileSize)
        {
            long chunkSize = 10 * 1024 * 1024; // 10 MB chunks
            long start = 0;
            string error = "";

            // Ensure destination folder exists
            string dir = Path.GetDirectoryName(savePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using (var fs = new FileStream(savePath, FileMode.Create, FileAccess.Write))
            {
                while (start < fileSize)
                {
                    long end = Math.Min(start + chunkSize - 1, fileSize - 1);

                    // Download bytes for this chunk
                    var data = GetBytesFromFile(token, driveId, fileId, versionId, start, end, ref error);

                    if (data == null || data.Length == 0)
                    {
                        throw new Exception("Download failed: " + error);
                    }

                    await fs.WriteAsync(data, 0, data.Length);
                    start = end + 1;
                }

                //  Verify file size for migration safety
                if (fs.Length != fileSize)
                {
                    throw new Exception($"Incomplete download! Expected: {fileSize}, Got: {fs.Length}");
                }
            }
        }

        /// <summary>
        /// Builds either a version path or a current-content path, then sends one request object
        /// through the retry helper with no logger. Unlike the six-argument overload, any message
        /// left in retryerror counts as failure before the response status is read.
        /// </summary>
        private byte[] GetBytesFromFile(string accessToken, string driveId, string fileId, string versionId, long startOffset, long endOffset, ref string error)
        {
            try
            {
                
                var client = new RestClient(GraphEndpoints.Graph + "/v1.0");
                
                string path;

                // A null or empty versionId falls back to the current content path.
                if (!string.IsNullOrEmpty(versionId))
                {
                    path = $"drives/{driveId}/items/{fileId}/versions/{versionId}/content";
                }
                else
                {
                    path = $"drives/{driveId}/items/{fileId}/content";
                }
                var request = new RestRequest(path);
                request.AddHeader("Authorization", "Bearer " + accessToken);
                request.AddHeader("Range", $"bytes={startOffset}-{endOffset}");
                string retryerror = "";

                // The same request object is sent on every attempt, so its Range and Authorization
                // headers stay fixed, token included.
                var response = RetryHelper.ExecuteWithRetry(
                       () => client.Execute(request),
                       ref retryerror,
                        null,
                        null,
                       maxRetries: 3,
                       delayMs: 10000
                   );
                if (!string.IsNullOrEmpty(retryerror))
                {
                    error = retryerror;
                    return null;
                }

                if (response == null)
                {
                    error = "Response was null after retries.";
                    return null;
                }
                if (response.StatusCode != HttpStatusCode.PartialContent &&
                    response.StatusCode != HttpStatusCode.OK)
                {
                    error = $"Status: {response.StatusCode}, Content: {response.Content}";
                    return null;
                }

                if (response.RawBytes == null || response.RawBytes.Length == 0)
                {
                    error = "Empty response bytes";
                    return null;
                }

                return response.RawBytes;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Lists the items in one folder. "root" selects the drive root; any other folderId is
        /// treated as an item id. The site's "Documents" drive must exist or nothing is returned.
        /// The children request is built from driveId. Every failure is logged and yields an empty
        /// list.
        /// </summary>
        public async Task<List<ItemDetails>> GetSharePointItemsAsync(
        string token,
        string siteId,
        string driveId,
        string folderId, LogGenerator logger = null)
        {
            var result = new List<ItemDetails>();

            var client = new RestClient(GraphEndpoints.Graph);

            try
            {
                // Fetch Site Drives with Retry Logic
                string driveError = "";
                var driveRequest = new RestRequest($"/v1.0/sites/{siteId}/drives");
                driveRequest.AddHeader("Authorization", "Bearer " + token);

                var driveResponse = RetryHelper.ExecuteWithRetry(
                    () => client.Execute(driveRequest),
                    ref driveError,
                    logger,
                    null,
                    maxRetries: 3,
                    delayMs: 10000);

                // Without the drive list the Documents check cannot run, so any failure returns
                // the empty list. A 401 gets an extra log line.
                if (driveResponse == null || !driveResponse.IsSuccessful)
                {
                    logger?.WriteLog($"[API Error] Failed to fetch drives after retry. StatusCode: {driveResponse?.StatusCode}, Error: {driveError}", 1216, "GetSharePointItemsAsync");
                    if (driveResponse?.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        logger?.WriteLog("[API Error] Unauthorized (401): Token expired while fetching drives.", 1219, "GetSharePointItemsAsync");
                    }
                    return result;
                }

                var driveJson = JObject.Parse(driveResponse.Content);

                // Find "Documents" Drive ID
                string documentsDriveId = "";
                if (driveJson["value"] == null)
                {
                    logger?.WriteLog($"[API Warning] Drive JSON 'value' is null for site: {siteId}", 1229, "GetSharePointItemsAsync");
                    return result;
                }

                foreach (var drive in driveJson["value"])
                {
                    // The first drive whose name contains Documents is taken. A drive with no name
                    // fails the == true test and is skipped.
                    if (drive["name"]?.ToString().Contains("Documents") == true)
                    {
                        documentsDriveId = drive["id"]?.ToString();
                        break;
                    }
                }

                if (string.IsNullOrEmpty(documentsDriveId))
                {
                    logger?.WriteLog($"[API Warning] 'Documents' drive not found for site: {siteId}", 1244, "GetSharePointItemsAsync");
                    return result;
                }

                // Construct the URL for Items Inside Folder
                string url = (folderId == "root")
                    ? $"/v1.0/sites/{siteId}/drives/{driveId}/root/children"
                    : $"/v1.0/sites/{siteId}/drives/{driveId}/items/{folderId}/children";

                // Fetch Items with Retry Logic
                string itemError = "";
                // The URL uses the driveId argument. The Documents drive found above only decides
                // whether the request is made. Example: folderId root gives
                // /v1.0/sites/{siteId}/drives/{driveId}/root/children.
                var request = new RestRequest(url);
                request.AddHeader("Authorization", "Bearer " + token);

                var response = RetryHelper.ExecuteWithRetry(
                    () => client.Execute(request),
                    ref itemError,
                    logger,
                    null,
                    maxRetries: 3,
                    delayMs: 10000);

                // Every failure returns an empty list. A 401, 429 or 404 also gets its own log
                // line after the general one.
                if (response == null || !response.IsSuccessful)
                {
                    logger?.WriteLog($"[API Error] Failed to fetch items for folder {folderId} after retry. StatusCode: {response?.StatusCode}, Error: {itemError}", 1265, "GetSharePointItemsAsync");
                    if (response?.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        logger?.WriteLog("[API Error] Unauthorized (401): Token expired while fetching folder items.", 1269, "GetSharePointItemsAsync");
                    }
                    else if (response?.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        logger?.WriteLog("[API Error] Throttled (429 Too Many Requests) from Microsoft Graph API.", 1273, "GetSharePointItemsAsync");
                    }
                    else if (response?.StatusCode == HttpStatusCode.NotFound)
                    {
                        logger?.WriteLog($"[API Error] Folder ID not found (404): {folderId}", 1277, "GetSharePointItemsAsync");
                    }
                    return result;
                }

                var json = JObject.Parse(response.Content);

                if (json["value"] == null)
                {
                    logger?.WriteLog($"[API Warning] Items JSON 'value' is null for folder ID: {folderId}", 1285, "GetSharePointItemsAsync");
                    return result;
                }

                // Only one page of children is read. Size is taken only for items with a file
                // facet, so folders report 0. LastdateTime converts the lastModifiedDateTime token
                // to a nullable DateTime.
                foreach (var item in json["value"])
                {
                    result.Add(new ItemDetails
                    {
                        Id = item["id"]?.ToString(),
                        Name = item["name"]?.ToString(),
                        IsFolder = item["folder"] != null,
                        Size = item["file"] != null ? (long)(item["size"] ?? 0) : 0,
                        LastdateTime = item["lastModifiedDateTime"] != null ? (DateTime?)item["lastModifiedDateTime"] : null
                    });
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"Error fetching SharePoint items exception: {ex.Message}", 1305, "GetSharePointItemsAsync");
            }

            return result;
        }
        /// <summary>
        /// Performs the same drive lookup as the logger overload, but the item URL uses the
        /// Documents drive found here, and the driveId argument is not used. A non-empty fileId
        /// takes priority over folderId and fetches that single item. Failures return an empty
        /// list, and exceptions are written to the console.
        /// </summary>
        public async Task<List<ItemDetails>> GetSharePointItemsAsync(
        string token, string siteId, string driveId, string folderId, string fileId = null)
        {
            var result = new List<ItemDetails>();

            var client = new RestClient(GraphEndpoints.Graph);
            try
            {
                // The shared logger field is replaced on every call, so a logger given to the
                // constructor is not used by this instance afterwards.
                logger = new LogGenerator("d", "2323");
                // Fetch Site Drives
                string driveError = "";
                var driveRequest = new RestRequest($"/v1.0/sites/" + siteId + "/drives");
                driveRequest.AddHeader("Authorization", "Bearer " + token);

                var driveResponse = RetryHelper.ExecuteWithRetry(
                   () =>
                   {
                       return client.Execute(driveRequest);
                   },
                   ref driveError,
                   logger,
                   null,
                   maxRetries: 3,
                   delayMs: 10000
               );
                if (driveResponse == null || !driveResponse.IsSuccessful)
                {
                    return result;
                }

                var driveJson = JObject.Parse(driveResponse.Content);
                string documentsDriveId = "";
                if (driveJson["value"] == null)
                {
                    return result;
                }
                foreach (var drive in driveJson["value"])
                {
                    if (drive["name"]?.ToString().Contains("Documents") == true)
                    {
                        documentsDriveId = drive["id"]?.ToString();
                        break;
                    }
                }

                // Construct the URL for Items Inside Folder
                if (string.IsNullOrEmpty(documentsDriveId))
                {
                    return result;
                }
                string url;
                if (!string.IsNullOrEmpty(fileId))
                    url = $"/v1.0/sites/{siteId}/drives/{documentsDriveId}/items/{fileId}";
                else if (folderId == "root")
                    url = $"/v1.0/sites/{siteId}/drives/{documentsDriveId}/root/children";
                else
                    url = $"/v1.0/sites/{siteId}/drives/{documentsDriveId}/items/{folderId}/children";

                // Fetch Items
                string itemError = "";
                var request = new RestRequest(url);
                request.AddHeader("Authorization", "Bearer " + token);
                var response = RetryHelper.ExecuteWithRetry(
                   () =>
                   {
                       return client.Execute(request);
                   },
                   ref itemError,
                   logger,
                   null,
                   maxRetries: 3,
                   delayMs: 10000
               );
                if (response == null || !response.IsSuccessful)
                {
                    return result;
                }

                var json = JObject.Parse(response.Content);

                // With fileId the body is the item itself rather than a value array, so exactly
                // one ItemDetails is added.
                if (!string.IsNullOrEmpty(fileId))
                {
                    // Single file details
                    if (json != null)
                    {
                        result.Add(new ItemDetails
                        {
                            Id = json["id"]?.ToString(),
                            Name = json["name"]?.ToString(),
                            IsFolder = json["folder"] != null,
                            Size = json["file"] != null ? (long)(json["size"] ?? 0) : 0,
                            LastdateTime = json["lastModifiedDateTime"] != null
                                ? (DateTime?)json["lastModifiedDateTime"]
                                : null
                        });
                    }
                }
                else
                {
                    // All files inside folder
                    if (json["value"] == null)
                    {
                        return result;
                    }
                    foreach (var item in json["value"])
                    {
                        result.Add(new ItemDetails
                        {
                            Id = item["id"]?.ToString(),
                            Name = item["name"]?.ToString(),
                            IsFolder = item["folder"] != null,
                            Size = item["file"] != null ? (long)(item["size"] ?? 0) : 0,
                            LastdateTime = item["lastModifiedDateTime"] != null ? (DateTime?)(item["lastModifiedDateTime"]) : null
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error fetching SharePoint items: " + ex.Message);
            }

            return result;
        }


        /// <summary>
        /// Requests /v1.0/sites/ followed by paths as given and turns every element of the
        /// response's value array into an ItemDetails. The Documents lookup only sets a local value
        /// and does not change the returned list.
        /// </summary>
        public async Task<List<ItemDetails>> GetSharePointItemsAsync(
        string token, string paths)
        {
            var result = new List<ItemDetails>();

            var client = new RestClient(GraphEndpoints.Graph);
            // Replaces the shared logger field on every call, as the folder overload does.
            logger = new LogGenerator("d", "2323");
            try
            {
                // Fetch Site Drives
                string error = "";
                var driveRequest = new RestRequest($"/v1.0/sites/" + paths);
                driveRequest.AddHeader("Authorization", "Bearer " + token);

                var driveResponse = RetryHelper.ExecuteWithRetry(
                  () =>
                  {
                      return client.Execute(driveRequest);
                  },
                  ref error,
                  logger,
                  null,
                  maxRetries: 3,
                  delayMs: 10000
              );
                if (driveResponse == null || !driveResponse.IsSuccessful)
                {
                    Console.WriteLine("Error fetching SharePoint items: " + error);
                    return result;
                }

                var driveJson = JObject.Parse(driveResponse.Content);
                string driveId = "";
                if (driveJson["value"] == null)
                {
                    return result;
                }
                foreach (var drive in driveJson["value"])
                {
                    if (drive["name"]?.ToString().Contains("Documents") == true)
                    {
                        driveId = drive["id"]?.ToString();
                        break;
                    }
                }

                // Elements are mapped exactly as the endpoint returns them. Elements without a
                // file facet get Size 0, and those without a folder facet get IsFolder false.
                foreach (var item in driveJson["value"])
                {
                    result.Add(new ItemDetails
                    {
                        Id = item["id"]?.ToString(),
                        Name = item["name"]?.ToString(),
                        IsFolder = item["folder"] != null,
                        Size = item["file"] != null ? (long)(item["size"] ?? 0) : 0,
                        LastdateTime = item["lastModifiedDateTime"] != null ? (DateTime?)(item["lastModifiedDateTime"]) : null
                    });
                }
                // The list is already filled, so this return and the final one give the same
                // result.
                if (string.IsNullOrEmpty(driveId))
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error fetching SharePoint items: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Resolves a site from the text after /v1.0/sites/, then lists its drives from the first
        /// response page as id and name pairs. Unlike the listing methods above, any failure is
        /// logged and rethrown to the caller.
        /// </summary>
        public async Task<List<(string Id, string Name)>> GetDrivesAsync(string token, string siteUrl,LogGenerator logger,CExecutionHandlerForBackend cExecutionStatus=null)
        {
            var result = new List<(string Id, string Name)>();

            try
            {
                var client = new RestClient(GraphEndpoints.Graph);

                // ---------------------------------------------------
                // Get Site ID
                // ---------------------------------------------------
                string siteError = null;

                var siteResponse = RetryHelper.ExecuteWithRetry(
                    () =>
                    {
                        // siteUrl is appended as is, so it must be a form Graph accepts, such as a
                        // site id or {host}:/sites/Team. The request is built inside the lambda,
                        // so every attempt gets a new one.
                        var request = new RestRequest("/v1.0/sites/" + siteUrl);
                        request.AddHeader("Authorization", "Bearer " + token);
                        request.AddHeader("Accept", "application/json");
                        return client.Execute(request);
                    },
                    ref siteError,
                     logger,
                  cExecutionStatus,
                    maxRetries: 3,
                    delayMs: 10000
                );

                if (siteResponse == null || !siteResponse.IsSuccessful)
                {
                    throw new Exception(
                        $"Failed to get site information. " +
                        $"Error: {siteError}, " +
                        $"Status: {siteResponse?.StatusCode}");
                }

                if (string.IsNullOrEmpty(siteResponse.Content))
                {
                    throw new Exception("Site response content is empty.");
                }

                var siteJson = JObject.Parse(siteResponse.Content);
                // The resolved id, not siteUrl, addresses the drives request below.
                string siteId = siteJson["id"]?.ToString();

                if (string.IsNullOrEmpty(siteId))
                {
                    throw new Exception("Site ID was not found in Graph response.");
                }

                // ---------------------------------------------------
                // Get Drives
                // ---------------------------------------------------
                string driveError = null;

                var driveResponse = RetryHelper.ExecuteWithRetry(
                    () =>
                    {
                        var request = new RestRequest("/v1.0/sites/" + siteId + "/drives");
                        request.AddHeader("Authorization", "Bearer " + token);
                        request.AddHeader("Accept", "application/json");
                        return client.Execute(request);
                    },
                    ref driveError,
                     logger,
                  cExecutionStatus,
                    maxRetries: 3,
                    delayMs: 10000
                );

                if (driveResponse == null || !driveResponse.IsSuccessful)
                {
                    throw new Exception(
                        $"Failed to get drives. " +
                        $"Error: {driveError}, " +
                        $"Status: {driveResponse?.StatusCode}");
                }

                if (string.IsNullOrEmpty(driveResponse.Content))
                {
                    throw new Exception("Drive response content is empty.");
                }

                var driveJson = JObject.Parse(driveResponse.Content);
                var drives = driveJson["value"];

                if (drives != null)
                {
                    foreach (var drive in drives)
                    {
                        string id = drive["id"]?.ToString();
                        string name = drive["name"]?.ToString();

                        // A drive without an id is dropped. A missing name is kept as null.
                        if (!string.IsNullOrEmpty(id))
                        {
                            result.Add((id, name));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This uses the logger parameter, not the field. The exception is rethrown after
                // logging.
                logger.WriteLog($"GetDrivesAsync failed for site '{siteUrl}': {ex.Message}", 1616);
                throw;
            }

            // Task.FromResult wraps an already finished list, because every request above ran
            // synchronously.
            return await Task.FromResult(result);
        }

        /// <summary>
        /// Flattened view of a drive item, filled by the listing methods. The
        /// GetSharePointItemsAsync overloads give folders a Size of 0, and no method in this class
        /// sets Version.
        /// </summary>
        public class ItemDetails
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public bool IsFolder { get; set; }
            public long Size { get; set; }
            public DateTime? LastdateTime { get; set; }
            public string Version { get; set; }
        }

        /// <summary>
        /// GetSites fills Visibility with the group's visibility string, with No Group Site when
        /// the group lookup answered 400, or with Unknown in every other case.
        /// </summary>
        public class SiteInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string WebUrl { get; set; }
            public string Visibility { get; set; }
        }
    }
}
