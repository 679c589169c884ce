/*
 * Defines a message envelope that carries typed content together with routing, source and header
 * metadata, with BSON attributes for the MongoDB serializer; the non-generic subclass fixes the
 * content type to string.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.Options;

namespace Lanrilin.Common.Data
{
    public class MQMessage : MQMessage<string>
    {
        public MQMessage()
        {
        }
    }

    public class MQMessage<T>
    {
        public Guid UUID { get; set; }            

		public DateTimeOffset TimeStamp { get; set; }

        public Uri RabbitMQHostUri { get; set; }


        public string MessagingContractVersion { get; set; }

        public string RoutingKey { get; set; }

        public T Content { get; set; }

        public string ContentType { get; set; }

        public string ContentTag { get; set; }

		/// <summary>
		/// ArrayOfArrays stores each entry as a two-element [key, value] array rather than a
		/// document field, so keys containing dots or starting with $ still serialize.
		/// </summary>
		[ BsonDictionaryOptions( DictionaryRepresentation.ArrayOfArrays ) ]
		public Dictionary<string, object> MessageHeader { get; set; }

        public string SourceAppKey { get; set; }
        
        [ BsonDictionaryOptions( DictionaryRepresentation.ArrayOfArrays ) ]
        public Dictionary<string, string> SourceHostInformations { get; set; }
        
 
        [ BsonDictionaryOptions( DictionaryRepresentation.ArrayOfArrays ) ]
        public Dictionary< string, string > SourcePackageVersions { get; set; }

        
        public bool IsSimulationMessage { get; set; }
    }
}
