/*
 * Holds a migration until network access returns and records the pause in item status.
 * Connectivity counts only when a network interface is up and a GET to GraphEndpoints.Probe
 * through one shared five-second HttpClient answers 204 No Content. WaitUntilInternetAvailable
 * polls that check every five seconds and logs once when the connection drops and once when it
 * returns. It also gives up early when the execution handler reports the job Stopped.
 * IsInternetUpdate wraps the wait with status writes through the static mapping service: Stopped
 * while offline, then InProgress.
 */
using LocalOprations;
using RestSharp.Serializers.Json;
using System;
using System.Net.Http;
using System.Threading;

namespace MOCommunicator
{
    public static class ConnectivityGuard
    {
        private static bool m_wasOffline { get; set; }

        public static XmlUserMappingService objMappingService = new XmlUserMappingService();

        /// <summary>
        /// One static client serves every check, and the short timeout turns a hung probe into an
        /// exception, which counts as offline.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Waits infinitely until internet is available.
        /// Intended to be called between API calls during migration.
        /// </summary>
        public static void WaitUntilInternetAvailable(CommonAPI.LogGenerator logger, CExecutionHandlerForBackend m_CExeHandler=null)
        {
            bool wasOffline = false;

            // The loop has no limit. It ends only when the probe succeeds or the job is Stopped,
            // and an exception in one pass is logged before the next pass begins.
            while (true)
            {
                try
                {
                    
                    // Internet restored
                    if (IsInternetAvailable(logger))
                    {
                        if (wasOffline)
                        {
                            logger?.WriteLog("Internet restored. Resuming migration." , 32, nameof(WaitUntilInternetAvailable));
                        }
                        break;
                    }

                    if (m_CExeHandler !=null)
                    {
                        // The stop state is read only after a failed probe, so with working
                        // internet the method leaves through the success branch whatever the job
                        // status is.
                        CommonAPI.StatusEnum m_CurrentStatus = m_CExeHandler.GetCurrentJobStatus();

                        if (m_CurrentStatus == CommonAPI.StatusEnum.Stopped)
                        {
                            return;
                        }
                    }
                    // First offline detection
                    if (!wasOffline)
                    {
                        wasOffline = true;
                        logger?.WriteLog("Internet connection lost. Pausing migration...", 50, nameof(WaitUntilInternetAvailable));
                    }

                    // Polling interval (do NOT busy-wait)
                    Thread.Sleep(5000); // 5 seconds

                }
                catch (Exception ex)
                {
                    logger?.WriteLog( " [Exception]: in  connectivity Guard " + ex.ToString(), 57, nameof(WaitUntilInternetAvailable));
                }
            }
        }

        /// <summary>
        /// Lightweight connectivity check.
        /// </summary>
        private static bool IsInternetAvailable(CommonAPI.LogGenerator logger)
        {
            // With no interface up, the HTTP probe is skipped.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                logger.WriteLog("network Interface not availble ", 73, nameof(IsInternetAvailable));
                return false;
            }
            
                

            try
            {
                var response = _httpClient
                    .GetAsync(GraphEndpoints.Probe)
                    .GetAwaiter()
                    .GetResult();

                // Any other status, even 200, counts as offline.
                return response.StatusCode == System.Net.HttpStatusCode.NoContent;
            }
            catch (Exception e)
            {
                logger.WriteLog( "[Expetion] :  in IsInternetAvailable " + e.Message + " ", 90, nameof(IsInternetAvailable));
                return false;
            }
        }


        /// <summary>
        /// The caller's newStatus is replaced on both branches. Online, the item is written
        /// InProgress with the caller's remark. Offline, it is written Stopped, the call blocks in
        /// WaitUntilInternetAvailable, and the item is then written InProgress with the remark
        /// Restore Internet.
        /// </summary>
        public static void IsInternetUpdate(string jobId, string sourceUserId, CommonAPI.TypeEnum type, CommonAPI.StatusEnum newStatus, string Remark,CommonAPI.LogGenerator logger ,CExecutionHandlerForBackend m_CExecution = null)
        {
            if (!IsInternetAvailable(logger))
            {
                string CRemark = "No internet";
                newStatus = CommonAPI.StatusEnum.Stopped;
                objMappingService.UpdateStatus(jobId, sourceUserId, type, newStatus, Remark);

                WaitUntilInternetAvailable(logger, m_CExecution);

                newStatus = CommonAPI.StatusEnum.InProgress;

                objMappingService.UpdateStatus(jobId, sourceUserId, type, newStatus, "Restore Internet");
            }

            else
            {
                // There is internetf
                string CRemark = "";
                newStatus = CommonAPI.StatusEnum.InProgress;
                objMappingService.UpdateStatus(jobId, sourceUserId, type, newStatus, Remark);
            }

        }
    }

}
