using System;

namespace MOCommunicator
{
    /// <summary>
    /// The addresses of Microsoft Graph, the sign-in service and the connectivity probe. The
    /// environment variable M365_ENDPOINT (e.g. http://127.0.0.1:5080) sends all of them to one
    /// other server, keeping the paths; unset, the real addresses stand.
    /// </summary>
    public static class GraphEndpoints
    {
        private static readonly string Endpoint = Environment.GetEnvironmentVariable("M365_ENDPOINT")?.TrimEnd('/');

        public static readonly string Graph = string.IsNullOrEmpty(Endpoint) ? "https://graph.microsoft.com" : Endpoint;

        public static readonly string Login = string.IsNullOrEmpty(Endpoint) ? "https://login.microsoftonline.com" : Endpoint;

        public static readonly string Probe = string.IsNullOrEmpty(Endpoint) ? "https://clients3.google.com/generate_204" : Endpoint + "/generate_204";
    }
}
