using Lanrilin.Gfx.Anchor.Data.Model;

namespace Lanrilin.Gfx.Anchor.Data.Repository
{
    /// <summary>
    /// Store of the users ("users").
    /// </summary>
    public interface IUserRepository : global::Repository.Mongo.IRepository<User>
    {
    }
}
