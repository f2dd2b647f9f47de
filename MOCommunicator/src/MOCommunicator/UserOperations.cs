/*
 * Creates and lists directory users through Graph v1.0 with RestSharp, using an access token the
 * caller passes in. Each request goes through RetryHelper.ExecuteWithRetry, which receives the
 * logger and execution handler fields; the constructor leaves both null. CreateUser reports
 * failure by throwing. GetUsers instead returns whatever users it has gathered and sets error.
 */
using CommonAPI;
using LocalOprations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace MOCommunicator
{
    public class UserOperations
    {
        LogGenerator m_objLogger = null;
        /// <summary>
        /// Base address for every request; paths such as /users are relative to it, which is why
        /// GetUsers strips this prefix from next links.
        /// </summary>
        private readonly string _baseUrl = GraphEndpoints.Graph + "/v1.0";
        private CExecutionHandlerForBackend m_CExeHandler = null;
        public UserOperations()
        {

        }
        /// <summary>
        /// Posts model to /users and returns the new user's id, or null if the response lacks one.
        /// Any failure, including a non-success response whose body becomes the message, is
        /// rethrown as a plain Exception with User creation failed prefixed. The original exception
        /// is not kept as the inner exception.
        /// </summary>
        public string CreateUser(GraphUserModel model, string accessToken, ref string error)
        {
            try
            {
                var client = new RestClient(_baseUrl);
                var request = new RestRequest("/users", Method.Post);
                request.AddHeader("Authorization", $"Bearer {accessToken}");
                request.AddHeader("Content-Type", "application/json");

                // Camel-case naming turns DisplayName into displayName, and ignoring nulls keeps
                // unset fields out of the body.
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                };
                string json = JsonConvert.SerializeObject(model, settings);
                request.AddStringBody(json, DataFormat.Json);

                RestResponse response = RetryHelper.ExecuteWithRetry(
                    () => client.Execute(request),
                    ref error, m_objLogger, m_CExeHandler, 3, 10000
                );

                if (!response.IsSuccessful)
                {
                    throw new Exception(response.Content);
                }

                var responseJson = JObject.Parse(response.Content);
                return responseJson["id"]?.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("User creation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads every user page by page. Only the listed properties are selected, so MailNickname
        /// and PasswordProfile stay null.
        /// </summary>
        public List<GraphUserModel> GetUsers(string accessToken, ref string error)
        {
            List<GraphUserModel> users = new List<GraphUserModel>();
            try
            {
                var client = new RestClient(_baseUrl);
                string url = "/users?$select=id,displayName,givenName,surname,userPrincipalName,mail,mobilePhone,jobTitle,department,officeLocation,accountEnabled";
                while (!string.IsNullOrEmpty(url))
                {
                    var request = new RestRequest(url, Method.Get);
                    request.AddHeader("Authorization", $"Bearer {accessToken}");

                    var response = RetryHelper.ExecuteWithRetry(
                     () => client.Execute(request),
                     ref error, m_objLogger, m_CExeHandler, 3, 10000
                     );

                    // On a failed page, the users read so far are returned with the response body
                    // as error.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        return users;
                    }

                    var json = JObject.Parse(response.Content);

                    if (json["value"] is JArray usersArray)
                    {
                        foreach (var item in usersArray)
                        {
                            // A user that fails to convert, for example one whose accountEnabled
                            // is not a boolean, is skipped on its own rather than ending the read.
                            try
                            {
                                GraphUserModel user = new GraphUserModel
                                {
                                    Id = item["id"]?.ToString(),
                                    DisplayName = item["displayName"]?.ToString(),
                                    GivenName = item["givenName"]?.ToString(),
                                    Surname = item["surname"]?.ToString(),
                                    UserPrincipalName = item["userPrincipalName"]?.ToString(),
                                    Mail = item["mail"]?.ToString(),
                                    MobilePhone = item["mobilePhone"]?.ToString(),
                                    JobTitle = item["jobTitle"]?.ToString(),
                                    Department = item["department"]?.ToString(),
                                    OfficeLocation = item["officeLocation"]?.ToString(),
                                    AccountEnabled = item["accountEnabled"]?.ToObject<bool?>(),
                                };
                                users.Add(user);
                            }
                            catch (Exception ex)
                            {
                                m_objLogger.WriteLog("Error parsing user data: " + ex.Message, 157, "GetUsers");
                            }
                        }
                    }

                    string nextLink = json["@odata.nextLink"]?.ToString();
                    if (!string.IsNullOrEmpty(nextLink))
                    {
                        // Next links are absolute; removing the base turns Graph +
                        // /v1.0/users?$skiptoken=abc into /users?$skiptoken=abc, relative to the
                        // client's base.
                        url = nextLink.Replace(GraphEndpoints.Graph + "/v1.0", "");
                    }
                    else
                    {
                        url = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception keeps the users gathered so far and reports only its message.
                error = ex.Message;
            }

            return users;
        }
    }
}
