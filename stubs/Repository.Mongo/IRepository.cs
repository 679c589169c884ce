// Stands in for the Repository.Mongo package (not served by the NuGet registry): the repository contract of one
// collection. Only the members the project's code calls.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Repository.Mongo
{
    public interface IRepository<T> where T : IEntity
    {
        bool DeleteAll();

        Task<bool> DeleteAllAsync();

        IEnumerable<T> Find(Expression<Func<T, bool>> filter);

        IEnumerable<T> FindAll();

        T Get(string id);

        void Insert(T entity);

        Task InsertAsync(T entity);

        bool Replace(T entity);
    }
}
