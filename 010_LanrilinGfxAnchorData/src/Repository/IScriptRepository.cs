using Lanrilin.Gfx.Anchor.Data.Model;

namespace Lanrilin.Gfx.Anchor.Data.Repository
{
    /// <summary>
    /// Store of the live scripts ("scripts").
    /// </summary>
    public interface IScriptRepository : global::Repository.Mongo.IRepository<Script>
    {
    }
}
