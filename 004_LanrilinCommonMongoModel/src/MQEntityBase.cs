/*
 * Gives a message type MongoDB entity fields, with a fresh ObjectId string and UTC creation time
 * set on construction.
 */
using System;
using Repository.Mongo;
using Lanrilin.Common.Data;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Lanrilin.Common.Mongo.Model
{
    /// <summary>
    /// Inherited = true lets subclasses also load documents with unmapped fields.
    /// </summary>
    [BsonIgnoreExtraElements(Inherited = true)]
    public class MQEntityBase<T> : MQMessage<T>, IEntity
    {
        public MQEntityBase()
        {
            Id = ObjectId.GenerateNewId().ToString();
            CreatedOn = DateTime.UtcNow;
        }

        [BsonRepresentation(BsonType.ObjectId)]
        [BsonElement(Order = 0)]
        public string Id { get; set; }

        [BsonElement("_c", Order = 1)]
        public DateTime CreatedOn { get; set; }

        [BsonRepresentation(BsonType.DateTime)]
        [BsonElement("_m", Order = 2)]
        public DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Parses Id on every read, so an invalid or null Id throws here.
        /// </summary>
        public ObjectId ObjectId { get { return ObjectId.Parse(Id); } }
    }
}
