using Lanrilin.Gfx.Anchor.Data.Model;

namespace Lanrilin.Gfx.Anchor.Data.Repository
{
    /// <summary>
    /// Store of the earlier versions of scripts ("history").
    /// </summary>
    public interface IScriptHistoryRepository : global::Repository.Mongo.IRepository<Script>
    {
    }
}
