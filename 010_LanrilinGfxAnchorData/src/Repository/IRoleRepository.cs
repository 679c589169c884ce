using Lanrilin.Gfx.Anchor.Data.Model;

namespace Lanrilin.Gfx.Anchor.Data.Repository
{
    /// <summary>
    /// Store of the roles ("roles").
    /// </summary>
    public interface IRoleRepository : global::Repository.Mongo.IRepository<Role>
    {
    }
}
