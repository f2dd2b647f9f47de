/*
 * Runs a caller-supplied operation repeatedly until it succeeds or a retry limit is reached,
 * sleeping between attempts and reporting the last failure through a ref error string. Two
 * overloads wrap EWS calls that signal failure by throwing. The third wraps RestSharp calls that
 * signal failure through the returned response's status. After each failure, ConnectivityGuard is
 * asked to wait until the internet is reachable again. The non-generic EWS overload and the REST
 * overload also check the backend job status and stop early when the job is stopping.
 */
using RestSharp;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Text.Json;
using CommonAPI;
using LocalOprations;


namespace MOCommunicator
{
    public class RetryHelper
    {

        /// <summary>
        /// Returns true on the first attempt that doesn't throw, and false otherwise. error holds
        /// the last exception message, or a stop message. With the defaults there are three
        /// attempts and two 10-second pauses, so a persistent failure costs at least 20 seconds
        /// plus any connectivity waits.
        /// </summary>
        public static bool ExecuteWithRetryEWS(Action action, ref string error, LogGenerator logger, CExecutionHandlerForBackend cExecutionStatus, int maxRetries = 3, int defaultDelayMilliseconds = 10000)
        {
            // Cleared so that a success reports null even if the caller passed in an old message.
            error = null;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                // Checked before every attempt, so a stop request made during a sleep takes effect
                // before the next call.
                var ljobStatus = cExecutionStatus.GetCurrentJobStatus();
                if (ljobStatus == CommonAPI.StatusEnum.JobStopping)
                {
                    logger?.WriteLog("Job stopping requested. Exiting execution.");
                    error = "Execution stopped by user.";
                    return false;
                }
                try
                {
                    logger?.WriteLog($"[INFO] EWS attempt {attempt} started.");
                    action(); 
                    logger?.WriteLog($"[INFO] EWS attempt {attempt} succeeded.");
                    return true; 
                }
                catch (Exception ex)
                {
                    // Waits for connectivity first, so the next attempt isn't spent against an
                    // unreachable network.
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);
                    error = $"Attempt {attempt} - Exception: {ex.Message}";
                    logger?.WriteLog($"[ERROR] Exception on attempt {attempt}: {ex}");

                    // The final attempt gets no sleep; the method returns false immediately.
                    if (attempt < maxRetries)
                    {
                        Thread.Sleep(defaultDelayMilliseconds);
                        continue;
                    }

                    return false;
                }
            }

            // Reached only when maxRetries is below 1, because every path inside the loop returns.
            return false;
        }

        /// <summary>
        /// Same retry pattern for operations that return a reference-type result. Returns that
        /// result on success and null after the last failed attempt. A null returned by action
        /// itself also comes back as success, so callers should check error rather than the value
        /// alone.
        /// </summary>
        public static T ExecuteWithRetryEWS<T>(Func<T> action, ref string error, LogGenerator logger, CExecutionHandlerForBackend cExecutionStatus, int maxRetries = 3, int defaultDelayMilliseconds = 10000) where T : class
        {
            error = null;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    logger?.WriteLog($"[INFO] EWS attempt {attempt} started.");
                    var result = action(); // Execute the EWS operation
                    logger?.WriteLog($"[INFO] EWS attempt {attempt} succeeded.");
                    return result;
                }
                catch (Exception ex)
                {
                    error = $"Attempt {attempt} - Exception: {ex.Message}";
                    logger?.WriteLog($"[ERROR] Exception on attempt {attempt}: {ex}");
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);
                    if (attempt < maxRetries)
                    {
                        Thread.Sleep(defaultDelayMilliseconds);
                        continue;
                    }
                    return default;
                }
            }

            return default;
        }



        /// <summary>
        /// Retries a REST call and returns the last response seen. error is null on success or
        /// describes the last failure. Non-success responses are returned, not thrown. A job stop,
        /// or running out of attempts through exceptions, yields an empty RestResponse.
        /// </summary>
        public static RestResponse ExecuteWithRetry(Func<RestResponse> action, ref String error, LogGenerator logger, CExecutionHandlerForBackend cExecutionStatus = null, int maxRetries = 3, int delayMs = 10000)
        {
            // True only during the first attempt, which makes any first-attempt failure retryable
            // whatever its status. Later attempts retry only for the conditions classified below.
            bool isAuthFailure = true;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    if(attempt > 1)
                    {
                        isAuthFailure = false;
                    }
                    // The stop check runs once per attempt. Returning the empty response leaves
                    // error as it was.
                    if (cExecutionStatus != null)
                    {
                        var jobStatus = cExecutionStatus.GetCurrentJobStatus();
                        if (jobStatus == CommonAPI.StatusEnum.JobStopping)
                        {
                            logger.WriteLog("Job stopping requested. Exiting folder enumeration.");
                            return new RestResponse(); 
                        }
                    }

                    var response = action(); 

                    // A 401 has its own budget. With maxRetries 3, a 401 on attempt 1 sleeps and
                    // retries, but a 401 on attempt 2 returns at once with the unauthorized
                    // message. The pause is a fixed 10000 ms, not delayMs.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {

                        logger.WriteLog($"Token expired (401 Unauthorized), retrying... Attempt {attempt + 1}/{maxRetries}");

                   
                        if (attempt < maxRetries - 1)
                        {
                            
                            Thread.Sleep(10000);
                            continue;
                        }
                        else
                        {
                            error = "Unauthorized: Token could not be refreshed";
                            return response;
                        }
                    }

               
                    if (response != null && response.IsSuccessful)
                    {
                        error = null;
                        return response;
                    }
                    
                    // Only non-success responses reach this point, and connectivity is awaited
                    // before they are classified.
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);

                    error = $"Attempt {attempt} failed. " +
                            $"Status: {response?.StatusCode}, " +
                            $"Message: {response?.ErrorMessage}";

                    bool isThrottle = (response != null && response.StatusCode == HttpStatusCode.TooManyRequests);
                    bool isServiceDown = response != null && response.StatusCode == HttpStatusCode.ServiceUnavailable;
                    bool hasException = response != null && response.ErrorException != null;
                    // RestSharp reports status 0 when no HTTP response arrived, for example after
                    // a connection failure.
                    bool isNoResponse = response != null && response.StatusCode == 0;
                    bool isBadRequest = response != null && response.StatusCode == HttpStatusCode.BadRequest;
                    bool isInternetIssue = response != null && response.ResponseStatus != ResponseStatus.Completed;
                    // 429 is handled separately below. Other statuses, such as 400 or 500, are
                    // retried only on attempt 1, through isAuthFailure.
                    bool shouldRetry = (isServiceDown || isNoResponse || hasException || isInternetIssue || isAuthFailure);



                    // A Retry-After header in whole seconds overrides the delay, so "5" gives 5000
                    // ms. A non-integer value, such as an HTTP date, keeps delayMs. On the last
                    // attempt a 429 falls through and is returned.
                    if (isThrottle)
                    {
                        int throttleDelayMs = delayMs;

                        if (response.Headers != null && response.Headers.Any(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase)))
                        {
                            var retryAfter = response.Headers.First(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));
                            if (int.TryParse(retryAfter.Value?.ToString(), out int delaySeconds))
                            {
                                throttleDelayMs = delaySeconds * 1000; 
                            }
                        }
                        logger.WriteLog($"[Error] throttle  attempt {attempt} retry after {attempt}s ");
                       
                        if (attempt < maxRetries)
                        {
                            Thread.Sleep(throttleDelayMs);
                            continue;
                        }
                    }
                   

                    // For example, a 503 on attempt 2 of 3 sleeps delayMs and retries, while the
                    // same status on attempt 3 is returned.
                    if (shouldRetry && attempt < maxRetries)
                    {                        
                        logger.WriteLog($"[Error] Something went wrong ( RETRY ACTIVE) Error attempt {attempt} retry after {attempt}s ");
                        Thread.Sleep(delayMs);
                        continue;
                    }

                    
                    // A 400 is returned like any other failure that isn't retried, only with an
                    // extra log line.
                    if(isBadRequest)
                    {
                        logger.WriteLog($"[Error] Bad request  invalid {error} ");
                        return response;         
                    }

                    return response;
                }
                catch (Exception ex)
                {
                    // An exception from action is retried on every attempt, and the sleep also
                    // happens after the last one. The loop then ends and an empty response is
                    // returned, with error marked as max attempts reached.
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, cExecutionStatus);
                    error = $"Attempt {attempt} exception: {ex.Message}";

                    if (attempt == maxRetries)
                    {
                        error += " - Max retry attempts reached.";
                    }
                    Thread.Sleep(delayMs);
                    logger.WriteLog($" sleeped for {delayMs} mile seconds ");
                    continue;
                }
            }

            return new RestResponse();
        }



       


    }

}
