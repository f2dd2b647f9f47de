using System;
using System.Collections.Generic;

namespace MOCommunicator
{
    /// <summary>
    /// A mail folder as Graph returns it.
    /// </summary>
    public class GraphMailFolder
    {
        public string id { get; set; }
        public string displayName { get; set; }
        public int totalItemCount { get; set; }
    }

    /// <summary>
    /// One page of mail folders.
    /// </summary>
    public class GraphMailFolderResponse
    {
        public List<GraphMailFolder> value { get; set; }

        [Newtonsoft.Json.JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }
    }

    /// <summary>
    /// The id and creation time of one message of a folder.
    /// </summary>
    public class MailMessageInfo
    {
        public string MessageId { get; set; }
        public DateTime CreatedDateTime { get; set; }
    }

    public class MessageOperationResult
    {
        public bool IsSuccess { get; set; }
        public List<MailMessageInfo> Data { get; set; }
        public string ErrorMessage { get; set; }
        public Exception Exception { get; set; }
    }

    /// <summary>
    /// The MIME bytes of one message.
    /// </summary>
    public class MimeOperationResult
    {
        public bool IsSuccess { get; set; }
        public byte[] MimeBytes { get; set; }
        public string ErrorMessage { get; set; }
        public Exception Exception { get; set; }
    }

    /// <summary>
    /// The answer to one range of an upload session; FileId comes with the last range.
    /// </summary>
    public class UploadResult
    {
        public bool IsUploaded { get; set; }
        public string FileId { get; set; }
    }

    /// <summary>
    /// A contact of the Graph beta endpoint. It is read with Newtonsoft and written with
    /// System.Text.Json, so a renamed member carries the attributes of both.
    /// </summary>
    public class Contact
    {
        [System.Text.Json.Serialization.JsonPropertyName("@odata.etag")]
        [Newtonsoft.Json.JsonProperty("@odata.etag")]
        public string ODataEtag { get; set; }
        public string Id { get; set; }
        public DateTime? createdDateTime { get; set; }
        public DateTime? lastModifiedDateTime { get; set; }
        public string changeKey { get; set; }
        public string parentFolderId { get; set; }
        public List<string> categories { get; set; }
        public DateTime? birthday { get; set; }
        public string displayName { get; set; }
        public string givenName { get; set; }
        public string surname { get; set; }
        public string initials { get; set; }
        public string mobilePhone { get; set; }
        public string personalNotes { get; set; }
        public List<string> businessPhones { get; set; }
        public List<string> imAddresses { get; set; }
        public List<string> children { get; set; }
        public List<ContactPhone> phones { get; set; }
        public List<ContactWebsite> websites { get; set; }
        public List<ContactPhysicalAddress> postalAddresses { get; set; }
        public ContactEmailAddress primaryEmailAddress { get; set; }
        public ContactEmailAddress secondaryEmailAddress { get; set; }
        public ContactEmailAddress tertiaryEmailAddress { get; set; }
    }

    public class ContactEmailAddress
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }

    public class ContactPhone
    {
        public string Type { get; set; }
        public string Number { get; set; }
    }

    public class ContactWebsite
    {
        public string Type { get; set; }
        public string Address { get; set; }
        public string DisplayName { get; set; }
    }

    public class ContactPhysicalAddress
    {
        public string street { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string postalCode { get; set; }
        public string countryOrRegion { get; set; }
    }
}
