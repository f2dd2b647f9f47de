/*
 * Plain data shapes for Graph users, a user's initial password settings and groups, plus an enum
 * of permission change kinds.
 */
using Aspose.Email.Clients.Imap;
using CommonAPI;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Net;
using System.Net.Http;
using static System.Net.WebRequestMethods;

namespace MOCommunicator
{
    public class GraphUserModel
    {
        public string Id { get; set; } // Object ID
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string MailNickname { get; set; }
        public string UserPrincipalName { get; set; }
        public string Mail { get; set; }
        public string MobilePhone { get; set; }
        public string JobTitle { get; set; }
        public string Department { get; set; }
        public string OfficeLocation { get; set; }
        /// <summary>
        /// Nullable so that CreateUser, which omits null values, leaves the field out of the body
        /// when it is unset.
        /// </summary>
        public bool? AccountEnabled { get; set; }
        public PasswordProfileModel PasswordProfile { get; set; }
    }
    public class PasswordProfileModel
    {
        /// <summary>
        /// A bool is never null, so whenever a profile is present this is sent as true or false.
        /// </summary>
        public bool ForceChangePasswordNextSignIn { get; set; } 
        public string Password { get; set; } 
    }

    public class GroupDetail
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }

    public enum PermissionAction { Add, Remove, Update, NoChange }

}
