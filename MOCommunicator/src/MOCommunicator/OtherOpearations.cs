/*
 * Looks up the tenant's default domain by sending a GET to the /v1.0/domains path of the
 * GraphEndpoints.Graph base URL with a caller-supplied bearer token. It also defines the two
 * classes that the JSON domain list deserializes into.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using Newtonsoft.Json;
using RestSharp;
using MOCommunicator;

namespace MOCommunicator
{
    public class OtherOpearations
    {
       /// <summary>
       /// Blocks on the async request through .Result. Returns the id of the first domain flagged
       /// isDefault, null when no domain is, and an empty string if any step throws, because the
       /// catch discards the exception.
       /// </summary>
       public string GetDomainName(string Token, ref string Error)
        {
            string strDomainName = "";

            try
            {
                var client = new RestClient(GraphEndpoints.Graph);

                var request = new RestRequest("/v1.0/domains");
                request.AddHeader("Authorization", "Bearer " + Token);

                var response = client.ExecuteAsync(request).Result;

                // On a failed call, the response body is copied into Error for the caller to
                // inspect.
                if (!response.IsSuccessful)
                    Error = response.Content;


                var domains = JsonConvert.DeserializeObject<DomainResponse>(response.Content);

                var defaultDomain = domains.value
                    .FirstOrDefault(d => d.isDefault);

                strDomainName = defaultDomain?.id;
            }
            catch (Exception ex)
            {

            }

            return strDomainName;
        }

    }







    public class Domain
    {
        public string id { get; set; }
        public bool isDefault { get; set; }
        public bool isVerified { get; set; }
    }

    public class DomainResponse
    {
        /// <summary>
        /// Named value so it binds to the JSON property that holds the array of domains.
        /// </summary>
        public List<Domain> value { get; set; }
    }
}
