/*
 * Repository for User entities, bound to the "users" collection through the given connection
 * string.
 */
using Lanrilin.Gfx.Anchor.Data.Model;

namespace Lanrilin.Gfx.Anchor.Data.Repository
{
    public class UserRepository :
        global::Repository.Mongo.Repository<User>,
        IUserRepository
    {
        public UserRepository(string connectionString) : base(connectionString, "users")
        {
        }
    }
}
