using Lanrilin.Gfx.Anchor.Data.Model;

namespace Lanrilin.Gfx.Anchor.Data.Repository
{
    /// <summary>
    /// Store of the projects ("projects").
    /// </summary>
    public interface IProjectRepository : global::Repository.Mongo.IRepository<Project>
    {
    }
}
