/*
 * Obtains app-only access tokens from the tenant's OAuth 2.0 v2.0 token endpoint with the
 * client-credentials grant and caches them in memory. GetToken requests the Microsoft Graph scope
 * and GetEWSToken the Exchange Online scope, and each keeps its own token and renewal time. A
 * cached token is reused until its renewal time, which is set a safety buffer before the real
 * expiry. Only after that time is a new token requested.
 */
using System;
using System.Linq;
using System.Text;
using CommonAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace MOCommunicator
{
    public class TokkenHandler
    {
        private LogGenerator m_objLogger;
        private string m_StrTenantID = "";
        private string m_StrClientID = "";
        private string m_StrClientSecret = "";
        /// <summary>
        /// The moment after which a new Graph token must be fetched. It starts at now, but the
        /// empty m_Token forces a fetch on the first call anyway.
        /// </summary>
        private DateTime TokenRenewalDateTime = DateTime.Now;
        private string m_Token = "";

        private string m_EWSToken = string.Empty;
        /// <summary>
        /// MinValue marks the EWS token as already due for renewal before its first fetch.
        /// </summary>
        private DateTime m_EWSTokenRenewalDateTime = DateTime.MinValue;
        public TokkenHandler(string TenantId, string ClientID, string Secret, LogGenerator logger = null)
        {
            m_StrTenantID = TenantId;
            m_StrClientID = ClientID;
            m_StrClientSecret = Secret;
            m_objLogger = logger;
        }

        /// <summary>
        /// True only when an EWS token is cached and its renewal time has not yet passed.
        /// </summary>
        private bool ValidateEWSToken()
        {
            if (string.IsNullOrEmpty(m_EWSToken))
            {
                m_objLogger.WriteLog("EWS token is empty, needs refresh.", 41, "ValidateEWSToken");
                return false;
            }

            if (m_EWSTokenRenewalDateTime < DateTime.Now)
            {
                m_objLogger.WriteLog("EWS token has expired, needs refresh.", 47, "ValidateEWSToken");
                return false;
            }

            return true;
        }

        private string GetEWSToken(ref string error)
        {
            try
            {
                if (ValidateEWSToken())
                {
                    m_objLogger.WriteLog("EWS token is still valid, reusing cached token.", 60, "GetEWSToken");
                    return m_EWSToken;
                }

                m_objLogger.WriteLog("Fetching new EWS token...", 64, "GetEWSToken");

                string tokenEndpoint = GraphEndpoints.Login + $"/{m_StrTenantID}/oauth2/v2.0/token";
                RestClient client = new RestClient(tokenEndpoint);
                RestRequest request = new RestRequest("", Method.Post);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                request.AddParameter("client_id", m_StrClientID, ParameterType.GetOrPost);
                request.AddParameter("client_secret", m_StrClientSecret, ParameterType.GetOrPost);
                // Use Office 365 scope for EWS (ApplicationImpersonation)
                request.AddParameter("scope", "https://outlook.office365.com/.default", ParameterType.GetOrPost);
                request.AddParameter("grant_type", "client_credentials", ParameterType.GetOrPost);

                // Sets the process-wide ServicePointManager protocol to TLS 1.2, which is not a
                // per-request option.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                RestResponse oResponse = client.Execute(request);
                if (!oResponse.IsSuccessful)
                {
                    // Prefers the response body, which carries the token endpoint's error JSON,
                    // and falls back to the transport error message.
                    error = oResponse.Content ?? oResponse.ErrorMessage;
                    m_objLogger.WriteLog("Failed to fetch EWS token: " + error, 83, "GetEWSToken");
                    return null;
                }

                var jsonResponse = JObject.Parse(oResponse.Content);
                // Assigned before it is checked, so a response lacking access_token empties the
                // cache and the next call fetches again.
                m_EWSToken = jsonResponse["access_token"]?.ToString();

                if (string.IsNullOrEmpty(m_EWSToken))
                {
                    error = "Access token not found in response.";
                    m_objLogger.WriteLog(error, 93, "GetEWSToken");
                    return null;
                }

                // Falls back to 3600 seconds when expires_in is absent. Example: 3599 minus the
                // 1200 buffer gives 2399 s, so renewal comes about 40 minutes after the fetch. An
                // expires_in of 900, not above the buffer, is used whole.
                int expiresInSeconds = jsonResponse["expires_in"]?.ToObject<int>() ?? 3600;
                int safetyBufferInSeconds = 1200; // 20 minutes buffer
                int effectiveExpiresInSeconds = expiresInSeconds > safetyBufferInSeconds ? expiresInSeconds - safetyBufferInSeconds : expiresInSeconds;

                m_EWSTokenRenewalDateTime = DateTime.Now.AddSeconds(effectiveExpiresInSeconds);

                m_objLogger.WriteLog($"EWS token fetched successfully. Valid until: {m_EWSTokenRenewalDateTime}", 105, "GetEWSToken");

                return m_EWSToken;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger.WriteLog("Exception while fetching EWS token: " + ex.Message, 112, "GetEWSToken");
                return null;
            }
        }

        /// <summary>
        /// Returns the cached Graph token while it is valid, else requests a new one. Error is
        /// written only on failure and never cleared. Even then the method returns m_Token, which
        /// can be an older token or empty, so callers clear Error first and test it along with the
        /// result.
        /// </summary>
        public string GetToken(ref string Error)
        {
            try
            {
                if (ValidateToken())
                {
                    return m_Token;
                }

                m_objLogger?.WriteLog("Requesting new token from Azure AD...", 180, "GetToken");

                string WebAPIScope = "https://graph.microsoft.com/.default";

                RestClient oClient = new RestClient(GraphEndpoints.Login + $"/{m_StrTenantID}/oauth2/v2.0/token");
                RestRequest oRequest = new RestRequest("", Method.Post);
                oRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                oRequest.AddParameter("grant_type", "client_credentials", ParameterType.GetOrPost);
                oRequest.AddParameter("client_id", m_StrClientID, ParameterType.GetOrPost);
                oRequest.AddParameter("client_secret", m_StrClientSecret, ParameterType.GetOrPost);
                oRequest.AddParameter("scope", WebAPIScope, ParameterType.GetOrPost);

                RestResponse oResponse = oClient.Execute(oRequest);
                if (oResponse.IsSuccessful)
                {
                    // GetProperty throws when a field is missing, sending control to the catch.
                    // access_token is stored before expires_in is read, so a body lacking
                    // expires_in updates m_Token but keeps the old renewal time.
                    var tokenData = System.Text.Json.JsonDocument.Parse(oResponse.Content);

                    m_Token = tokenData.RootElement.GetProperty("access_token").GetString();
                    var expiresInResponse = tokenData.RootElement.GetProperty("expires_in").GetInt32();

                    // Example: expires_in 3599 gives 2999 s, about 50 minutes, before renewal;
                    // values of 600 or less are used unreduced.
                    int safetyBufferInSeconds = 600; // 10 minutes safety buffer
                    int expiresInTime = (expiresInResponse > safetyBufferInSeconds) ? (expiresInResponse - safetyBufferInSeconds) : expiresInResponse;

                    TokenRenewalDateTime = DateTime.Now.AddSeconds(expiresInTime);
                }
                else
                {
                    // Prefers the transport error and falls back to the response body, the reverse
                    // order of GetEWSToken.
                    Error = oResponse.ErrorMessage ?? oResponse.Content;
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }

            return m_Token;
        }

        /// <summary>
        /// False when no Graph token is cached or its renewal time has passed; otherwise true.
        /// </summary>
        private bool ValidateToken()
        {

            bool bstatus = true;
            try
            {
                if (string.IsNullOrEmpty(m_Token))
                {
                    return false;
                }
                if (TokenRenewalDateTime < DateTime.Now)
                {
                    m_objLogger?.WriteLog($" Token is expire in validation", 232, "ValidateToken");
                    return false;
                }
            }
            catch (Exception)
            {

            }
            return bstatus;
        }
    }
}
