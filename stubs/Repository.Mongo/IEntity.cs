// Stands in for the Repository.Mongo package (not served by the NuGet registry): the entity contract its
// repositories store. Only the members the project's code implements or calls.
using System;
using MongoDB.Bson;

namespace Repository.Mongo
{
    public interface IEntity
    {
        string Id { get; set; }

        DateTime CreatedOn { get; }

        DateTime ModifiedOn { get; }

        ObjectId ObjectId { get; }
    }
}
