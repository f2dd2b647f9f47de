using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LocalOprations
{
    /// <summary>
    /// The root of a mapping file: the user mapping, the two selective mappings and the copy of
    /// the user mapping kept per session.
    /// </summary>
    [Serializable]
    [XmlRoot("Mappings")]
    public class MappingCollection
    {
        /// <summary>
        /// Never null, also when a file could not be read.
        /// </summary>
        [XmlElement("Mapping")]
        public List<CommonAPI.Items> Mappings { get; set; } = new List<CommonAPI.Items>();
    }

    /// <summary>
    /// The root of a job's credential file.
    /// </summary>
    [Serializable]
    [XmlRoot("JobCredentials")]
    public class JobCredentialWrapper
    {
        public CommonAPI.Credential Source { get; set; }
        public CommonAPI.Credential Destination { get; set; }
    }

    /// <summary>
    /// Imported by mailPDF.cs with "using static"; it has no members.
    /// </summary>
    public static class EntityRelationHandler
    {
    }
}
