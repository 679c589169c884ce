/*
 * Navigation state attached to a graphic and persisted through DataContract serialization.
 * GfxRequest fills it from the UI request, and RundownUpdate and the forms lookup read it back.
 */
using System;
using System.Runtime.Serialization;

namespace Lanrilin.Magma.Football.Navigation
{
    [DataContract]
    class FootballNavigationData : ICloneable, IExtensibleDataObject
    {
        public object Clone()
        {
            // This is a shallow copy, so the clone and the original share the same DataParameters
            // array.
            return this.MemberwiseClone();
        }

        [DataMember]
        public string PathHtml { get; set; }
        [DataMember]
        public string DataPath { get; set; }
        [DataMember]
        public object[] DataParameters { get; set; }
        [DataMember]
        public string DataPosition { get; set; }
        [DataMember]
        public int ControlId { get; set; }
        [DataMember]
        public string SceneName { get; set; }
        
        /// <summary>
        /// Holds members the serializer does not recognise, so they survive a read and write round
        /// trip.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
        
    }
}
