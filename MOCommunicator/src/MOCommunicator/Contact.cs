using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MOCommunicator
{
    /// <summary>
    /// Root model for Microsoft Graph contacts response.
    /// </summary>
    public class GraphContactsResponse
    {
        [JsonPropertyName("@odata.context")]
        public string? ODataContext { get; set; }

        [JsonPropertyName("value")]
        public List<Contact>? Value { get; set; }

        /// <summary>
        /// Only Newtonsoft.Json reads this name; the other two properties use System.Text.Json
        /// attributes.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("@odata.nextLink")]
        public string? NextLink { get; set; }
    }

    /// <summary>
    /// Root response model for GET /me/contactFolders.
    /// </summary>
    public class GraphContactFolderResponse
    {
        /// <summary>
        /// The lower-case property names match the Graph JSON names without attributes.
        /// </summary>
        public List<GraphContactFolder>? value { get; set; }

        /// <summary>
        /// Graph omits this link on the last page, so it is null there.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("@odata.nextLink")]
        public string? NextLink { get; set; }
    }

    /// <summary>
    /// Represents a single contact folder.
    /// </summary>
    public class GraphContactFolder
    {
        public string? id { get; set; }
        public string? displayName { get; set; }
        public int totalItemCount { get; set; }
        public int childFolderCount { get; set; }
    }
}
