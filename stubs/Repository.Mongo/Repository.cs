// Stands in for the Repository.Mongo package (not served by the NuGet registry): the repository of one collection
// of a MongoDB database. No MongoDB server can be had here, so each database's collections are kept in this process,
// as BSON documents in insertion order; repositories built on the same database and collection share them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace Repository.Mongo
{
    public class Repository<T> : IRepository<T> where T : IEntity
    {
        private static readonly ConcurrentDictionary<string, List<BsonDocument>> Collections = new ConcurrentDictionary<string, List<BsonDocument>>();

        private readonly List<BsonDocument> m_Documents;

        /// <summary>The connection string is a MongoDB URL naming the database, e.g. mongodb://127.0.0.1/anchor.</summary>
        public Repository(string connectionString, string collectionName)
        {
            m_Documents = Collections.GetOrAdd(new MongoUrl(connectionString).DatabaseName + "." + collectionName, _ => new List<BsonDocument>());
        }

        public bool DeleteAll()
        {
            lock (m_Documents)
                m_Documents.Clear();
            return true;
        }

        public Task<bool> DeleteAllAsync() => Task.FromResult(DeleteAll());

        public IEnumerable<T> Find(Expression<Func<T, bool>> filter) => FindAll().Where(filter.Compile()).ToList();

        public IEnumerable<T> FindAll()
        {
            lock (m_Documents)
                return m_Documents.Select(d => BsonSerializer.Deserialize<T>(d)).ToList();
        }

        public T Get(string id) => FindAll().FirstOrDefault(e => e.Id == id);

        public T Last(Expression<Func<T, bool>> filter) => FindAll().LastOrDefault(filter.Compile());

        /// <summary>Fails on an Id already stored, as the server's unique _id index does.</summary>
        public void Insert(T entity)
        {
            var document = entity.ToBsonDocument();
            lock (m_Documents)
            {
                if (m_Documents.Any(d => d["_id"] == document["_id"]))
                    throw new InvalidOperationException("E11000 duplicate key error: _id " + entity.Id);
                m_Documents.Add(document);
            }
        }

        public Task InsertAsync(T entity) => Task.Run(() => Insert(entity));

        /// <summary>Replaces the stored document with the entity's Id; false when none is stored.</summary>
        public bool Replace(T entity)
        {
            var document = entity.ToBsonDocument();
            lock (m_Documents)
            {
                int i = m_Documents.FindIndex(d => d["_id"] == document["_id"]);
                if (i < 0)
                    return false;
                m_Documents[i] = document;
                return true;
            }
        }

        /// <summary>Saves the entity as it stands (false when none is stored).</summary>
        public bool Update(T entity)
        {
            return Replace(entity);
        }
    }
}
