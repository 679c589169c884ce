/*
 * Serializable description of one stored resource: its name, creation and last-modified times, and
 * who created and last changed it, under an empty contract namespace.
 */
using System;
using System.Runtime.Serialization;

namespace Lanrilin.Magma.Playout.Core.ContentManagement
{
    [DataContract(Namespace = "")]
    public class ContentMetadata
    {
        [DataMember]
        public string ResourceName { get; set; }

        [DataMember]
        public DateTime LastModifiedTime { get; set; }

        [DataMember]
        public DateTime CreationTime { get; set; }

        [DataMember]
        public string CreationUser { get; set; }

        [DataMember]
        public string LastChangeUser { get; set; }
    }
}
