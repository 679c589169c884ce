/*
 * Repository for Role entities, bound to the "roles" collection through the given connection
 * string.
 */
using Lanrilin.Gfx.Anchor.Data.Model;

namespace Lanrilin.Gfx.Anchor.Data.Repository
{
    public class RoleRepository :
        global::Repository.Mongo.Repository<Role>,
        IRoleRepository
    {
        public RoleRepository(string connectionString) : base(connectionString, "roles")
        {
        }
    }
}
