/*
 * Stores entities of type T as JSON files, one file per entity named by its Id, in a folder per
 * project and collection under the user's application data, while exposing the MongoDB-shaped
 * IRepository<T> interface. Reads go through FindAll, which loads and deserializes every file;
 * Find and First then filter that list in memory. Writes go through Insert, which creates the
 * folder on first use, and Replace and the bulk async insert reuse it. The async variants that
 * work run the synchronous methods on the thread pool. Most other members, among them every Mongo
 * filter, projection, update, count and paging member, throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using Repository.Mongo;
using System.IO;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Lanrilin.Gfx.Anchor.Data.Model;

namespace Lanrilin.Gfx.Anchor.Agent.FileRepository
{
    public class BaseFileRepository<T> : IRepository<T> where T : IEntity
    {
        /// <summary>
        /// The folder path is only computed here; nothing is created on disk until Insert or
        /// DeleteAll runs, so a fresh repository reads as empty.
        /// </summary>
        public BaseFileRepository(string projectName, string collectionName)
        {
            // Example: project "News", collection "forms" gives
            // ApplicationData\Lanrilin.Anchor\News\forms.
            this.FolderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanrilin.Anchor", projectName, collectionName);
        }

        /// <summary>
        /// There is no Mongo collection behind this repository, so the collection-level properties
        /// throw; callers must stick to the file-backed members.
        /// </summary>
        public IMongoCollection<T> Collection => throw new NotSupportedException();

        public FilterDefinitionBuilder<T> Filter => throw new NotSupportedException();

        public ProjectionDefinitionBuilder<T> Project => throw new NotSupportedException();

        public UpdateDefinitionBuilder<T> Updater => throw new NotSupportedException();

        public string CollectionName => throw new NotSupportedException();

        public bool Any(Expression<Func<T, bool>> filter)
        {
            throw new NotSupportedException();
        }

        public Task<bool> AnyAsync(Expression<Func<T, bool>> filter)
        {
            throw new NotSupportedException();
        }

        public long Count(Expression<Func<T, bool>> filter)
        {
            throw new NotSupportedException();
        }

        public Task<long> CountAsync(Expression<Func<T, bool>> filter)
        {
            throw new NotSupportedException();
        }

        public bool Delete(string id)
        {
            throw new NotSupportedException();
        }

        public bool Delete(T entity)
        {
            throw new NotSupportedException();
        }

        public bool Delete(Expression<Func<T, bool>> filter)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Leaves an empty folder behind even if none existed before, so later reads and writes
        /// find it. It always returns true, and an IO failure propagates as an exception rather
        /// than as false.
        /// </summary>
        public bool DeleteAll()
        {
            // The recursive flag is required because the folder normally holds one file per
            // entity, and a non-recursive delete of a non-empty folder throws.
            if (Directory.Exists(this.FolderPath)) { Directory.Delete(this.FolderPath, true); }
            Directory.CreateDirectory(this.FolderPath);

            return true;
        }

        public Task<bool> DeleteAllAsync()
        {
            // The interface cast dispatches to the public DeleteAll above, run on a thread-pool
            // thread.
            return Task.Run(() => { return ((IRepository<T>)this).DeleteAll(); });
        }

        public Task<bool> DeleteAsync(string id)
        {
            throw new NotSupportedException();
        }

        public Task<bool> DeleteAsync(T entity)
        {
            throw new NotSupportedException();
        }

        public Task<bool> DeleteAsync(Expression<Func<T, bool>> filter)
        {
            throw new NotSupportedException();
        }

        public long EstimatedCount(EstimatedDocumentCountOptions options)
        {
            throw new NotSupportedException();
        }

        public long EstimatedCount()
        {
            throw new NotSupportedException();
        }

        public Task<long> EstimatedCountAsync(EstimatedDocumentCountOptions options)
        {
            throw new NotSupportedException();
        }

        public Task<long> EstimatedCountAsync()
        {
            throw new NotSupportedException();
        }

        public IEnumerable<T> Find(FilterDefinition<T> filter)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// All files are read when this is called, but the compiled predicate runs lazily as the
        /// result is enumerated.
        /// </summary>
        public IEnumerable<T> Find(Expression<Func<T, bool>> filter)
        {
            return ((IRepository<T>)this).FindAll().Where(filter.Compile());
        }

        public IEnumerable<T> Find(Expression<Func<T, bool>> filter, int pageIndex, int size)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<T> Find(Expression<Func<T, bool>> filter, Expression<Func<T, object>> order, int pageIndex, int size)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<T> Find(Expression<Func<T, bool>> filter, Expression<Func<T, object>> order, int pageIndex, int size, bool isDescending)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Every file in the folder is read, whatever its extension, and a missing folder yields an
        /// empty list. The order is whatever the file system enumeration returns, and Find, First
        /// and the form lookups inherit it.
        /// </summary>
        public IEnumerable<T> FindAll()
        {
            var result = new List<T>();

            if (Directory.Exists(this.FolderPath))
            {
                foreach (var item in Directory.EnumerateFiles(this.FolderPath))
                {
                    // A file that is not valid JSON for T makes JsonConvert throw, which aborts
                    // the whole listing.
                    result.Add(JsonConvert.DeserializeObject<T>(File.ReadAllText(item)));
                }
            }

            return result;
        }

        public IEnumerable<T> FindAll(int pageIndex, int size)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<T> FindAll(Expression<Func<T, object>> order, int pageIndex, int size)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<T> FindAll(Expression<Func<T, object>> order, int pageIndex, int size, bool isDescending)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<T>> FindAllAsync()
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<T>> FindAllAsync(int pageIndex, int size)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<T>> FindAllAsync(Expression<Func<T, object>> order, int pageIndex, int size)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<T>> FindAllAsync(Expression<Func<T, object>> order, int pageIndex, int size, bool isDescending)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<T>> FindAsync(FilterDefinition<T> filter)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> filter)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> filter, int pageIndex, int size)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> filter, Expression<Func<T, object>> order, int pageIndex, int size)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> filter, Expression<Func<T, object>> order, int pageIndex, int size, bool isDescending)
        {
            throw new NotSupportedException();
        }

        public T FindOneAndUpdate(FilterDefinition<T> filter, UpdateDefinition<T> update, FindOneAndUpdateOptions<T> options = null)
        {
            throw new NotSupportedException();
        }

        public T FindOneAndUpdate(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, FindOneAndUpdateOptions<T> options = null)
        {
            throw new NotSupportedException();
        }

        public Task<T> FindOneAndUpdateAsync(FilterDefinition<T> filter, UpdateDefinition<T> update, FindOneAndUpdateOptions<T> options = null)
        {
            throw new NotSupportedException();
        }

        public Task<T> FindOneAndUpdateAsync(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, FindOneAndUpdateOptions<T> options = null)
        {
            throw new NotSupportedException();
        }

        public T First()
        {
            throw new NotSupportedException();
        }

        public T First(FilterDefinition<T> filter)
        {
            throw new NotSupportedException();
        }

        public T First(Expression<Func<T, bool>> filter)
        {
            // Enumerable.First throws InvalidOperationException when no stored entity matches,
            // unlike Get, which returns default.
            return ((IRepository<T>)this).FindAll().First(filter.Compile());
        }

        public T First(Expression<Func<T, bool>> filter, Expression<Func<T, object>> order)
        {
            throw new NotSupportedException();
        }

        public T First(Expression<Func<T, bool>> filter, Expression<Func<T, object>> order, bool isDescending)
        {
            throw new NotSupportedException();
        }

        public Task<T> FirstAsync()
        {
            throw new NotSupportedException();
        }

        public Task<T> FirstAsync(FilterDefinition<T> filter)
        {
            throw new NotSupportedException();
        }

        public Task<T> FirstAsync(Expression<Func<T, bool>> filter)
        {
            throw new NotSupportedException();
        }

        public Task<T> FirstAsync(Expression<Func<T, bool>> filter, Expression<Func<T, object>> order)
        {
            throw new NotSupportedException();
        }

        public Task<T> FirstAsync(Expression<Func<T, bool>> filter, Expression<Func<T, object>> order, bool isDescending)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns default(T), which is null for a reference type, when no file exists for the id.
        /// </summary>
        public T Get(string id)
        {
            // Example: id "abc" in project "News", collection "forms" reads
            // ApplicationData\Lanrilin.Anchor\News\forms\abc.
            if (File.Exists(this.EntityPath(id))) { return JsonConvert.DeserializeObject<T>(File.ReadAllText(this.EntityPath(id))); }

            return default(T);
        }

        public Task<T> GetAsync(string id)
        {
            return Task.Run(() => { return ((IRepository<T>)this).Get(id); });
        }

        /// <summary>
        /// File.WriteAllText overwrites any existing file, so inserting an entity whose Id is
        /// already stored replaces it instead of failing. The JSON uses Newtonsoft's default
        /// settings, which FindAll and Get read back.
        /// </summary>
        public void Insert(T entity)
        {
            // The folder is created lazily here, since the constructor does not create it.
            if (!Directory.Exists(this.FolderPath)) { Directory.CreateDirectory(this.FolderPath); }

            File.WriteAllText(this.EntityPath(entity), JsonConvert.SerializeObject(entity));
        }

        public void Insert(IEnumerable<T> entities)
        {
            // The synchronous bulk insert throws, while InsertAsync over a sequence below does
            // work.
            throw new NotSupportedException();
        }

        public Task InsertAsync(T entity)
        {
            return Task.Run(() => { ((IRepository<T>)this).Insert(entity); });
        }

        /// <summary>
        /// Entities are written one after another on a single background task. If one fails, the
        /// task faults and the files already written stay in place.
        /// </summary>
        public Task InsertAsync(IEnumerable<T> entities)
        {
            return Task.Run(() =>
            {
                foreach (var entity in entities)
                {
                    ((IRepository<T>)this).Insert(entity);
                }
            });
        }

        public T Last()
        {
            throw new NotSupportedException();
        }

        public T Last(FilterDefinition<T> filter)
        {
            throw new NotSupportedException();
        }

        public T Last(Expression<Func<T, bool>> filter)
        {
            throw new NotSupportedException();
        }

        public T Last(Expression<Func<T, bool>> filter, Expression<Func<T, object>> order)
        {
            throw new NotSupportedException();
        }

        public T Last(Expression<Func<T, bool>> filter, Expression<Func<T, object>> order, bool isDescending)
        {
            throw new NotSupportedException();
        }

        public Task<T> LastAsync()
        {
            throw new NotSupportedException();
        }

        public Task<T> LastAsync(FilterDefinition<T> filter)
        {
            throw new NotSupportedException();
        }

        public Task<T> LastAsync(Expression<Func<T, bool>> filter)
        {
            throw new NotSupportedException();
        }

        public Task<T> LastAsync(Expression<Func<T, bool>> filter, Expression<Func<T, object>> order)
        {
            throw new NotSupportedException();
        }

        public Task<T> LastAsync(Expression<Func<T, bool>> filter, Expression<Func<T, object>> order, bool isDescending)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deletes the existing file and then writes through Insert. The result is true whether or
        /// not the entity was stored before, so replacing an unknown Id simply creates it.
        /// </summary>
        public bool Replace(T entity)
        {
            if (File.Exists(this.EntityPath(entity))) { File.Delete(this.EntityPath(entity)); }
            ((IRepository<T>)this).Insert(entity);

            return true;
        }

        public void Replace(IEnumerable<T> entities)
        {
            throw new NotSupportedException();
        }

        public Task<bool> ReplaceAsync(T entity)
        {
            throw new NotSupportedException();
        }

        public Task ReplaceAsync(IEnumerable<T> entities)
        {
            throw new NotSupportedException();
        }

        public bool Update(string id, params UpdateDefinition<T>[] updates)
        {
            throw new NotSupportedException();
        }

        public bool Update(T entity, params UpdateDefinition<T>[] updates)
        {
            throw new NotSupportedException();
        }

        public bool Update(FilterDefinition<T> filter, params UpdateDefinition<T>[] updates)
        {
            throw new NotSupportedException();
        }

        public bool Update(Expression<Func<T, bool>> filter, params UpdateDefinition<T>[] updates)
        {
            throw new NotSupportedException();
        }

        public bool Update<TField>(T entity, Expression<Func<T, TField>> field, TField value)
        {
            throw new NotSupportedException();
        }

        public bool Update<TField>(FilterDefinition<T> filter, Expression<Func<T, TField>> field, TField value)
        {
            throw new NotSupportedException();
        }

        public Task<bool> UpdateAsync<TField>(T entity, Expression<Func<T, TField>> field, TField value)
        {
            throw new NotSupportedException();
        }

        public Task<bool> UpdateAsync(string id, params UpdateDefinition<T>[] updates)
        {
            throw new NotSupportedException();
        }

        public Task<bool> UpdateAsync(T entity, params UpdateDefinition<T>[] updates)
        {
            throw new NotSupportedException();
        }

        public Task<bool> UpdateAsync<TField>(FilterDefinition<T> filter, Expression<Func<T, TField>> field, TField value)
        {
            throw new NotSupportedException();
        }

        public Task<bool> UpdateAsync(FilterDefinition<T> filter, params UpdateDefinition<T>[] updates)
        {
            throw new NotSupportedException();
        }

        public Task<bool> UpdateAsync(Expression<Func<T, bool>> filter, params UpdateDefinition<T>[] updates)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Passes entity.Id on unchanged. A null Id makes Path.Combine throw ArgumentNullException.
        /// </summary>
        private string EntityPath(T entity)
        {
            return this.EntityPath(entity.Id);
        }

        /// <summary>
        /// The id is used verbatim as the file name, with no extension.
        /// </summary>
        private string EntityPath(string id)
        {
            return Path.Combine(this.FolderPath, id);
        }

        /// <summary>
        /// Path delle informazioni salvate
        /// </summary>
        public string FolderPath { get; }

        /// <summary>
        /// Dropping is not supported; DeleteAll is the file-based way to empty the collection.
        /// </summary>
        public void DropCollection()
        {
            throw new NotSupportedException();
        }

        public Task DropCollectionAsync()
        {
            throw new NotSupportedException();
        }
    }
}
