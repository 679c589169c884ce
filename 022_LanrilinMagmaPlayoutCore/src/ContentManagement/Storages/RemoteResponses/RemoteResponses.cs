/*
 * Data contracts for the XML returned by the remote content API. Element names "Resource" and
 * "Folder" with an empty namespace, and the member Order values, set how the serializer maps
 * elements to these types. A folder response carries its base URLs, the supported content type and
 * two lists of resource entries, one for subfolders and one for contents. A resource entry is
 * content metadata plus its URL.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanrilin.Magma.Playout.Core.ContentManagement.Storages.RemoteResponses
{
    [DataContract(Name = "Resource", Namespace = "")]
    public class RemoteContentMetadataResponse : ContentMetadata
    {
        /// <summary>
        /// Copies the creation, change and name fields from an existing metadata object and
        /// attaches the given URL.
        /// </summary>
        public RemoteContentMetadataResponse(ContentMetadata m, string url) : base()
        {
            CreationTime        = m.CreationTime;
            CreationUser        = m.CreationUser;
            LastChangeUser      = m.LastChangeUser;
            LastModifiedTime    = m.LastModifiedTime;

            ResourceName        = m.ResourceName;

            Url                 = url;
        }

        //
        //  Public Properties
        //
        [DataMember]
        public string       Url { get; set; }
    }

    [DataContract(Name = "Folder", Namespace = "")]
    public class RemoteFolderMetadataResponse
    {
        //
        //  Public Properties
        //
        [DataMember(Order = 0)]
        public string BaseContentUrl { get; set; }
        [DataMember(Order = 1)]
        public string BaseFolderUrl { get; set; }
        [DataMember(Order = 2)]
        public string ParentFolderUrl { get; set; }
        [DataMember(Order = 3)]
        public ContentType SupportedContentType { get; set; }
        [DataMember(Order = 4)]
        public string SupportedMediaContentType { get; set; }
        [DataMember(Order = 5)]
        public IEnumerable<RemoteContentMetadataResponse> SubFolders { get; set; }
        [DataMember(Order = 6)]
        public IEnumerable<RemoteContentMetadataResponse> Contents { get; set; }
    }

}
