// Stands in for the Repository.Mongo package (not served by the NuGet registry): the base of the stored entities,
// a string Id held as a BSON ObjectId. Only the members the project's code implements or calls.
using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Repository.Mongo
{
    public class Entity : IEntity
    {
        public Entity()
        {
            Id = ObjectId.GenerateNewId().ToString();
        }

        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        public DateTime CreatedOn => ObjectId.CreationTime;

        public DateTime ModifiedOn { get; set; }

        public ObjectId ObjectId => ObjectId.Parse(Id);
    }
}
