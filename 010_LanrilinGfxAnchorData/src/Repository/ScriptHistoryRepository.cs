/*
 * Stores Script entities, not ScriptHistory, in the "history" collection, separate from
 * ScriptRepository's "scripts" collection.
 */
using Lanrilin.Gfx.Anchor.Data.Model;

namespace Lanrilin.Gfx.Anchor.Data.Repository
{
    public class ScriptHistoryRepository :
        global::Repository.Mongo.Repository<Script>,
        IScriptHistoryRepository
    {
        public ScriptHistoryRepository(string connectionString) : base(connectionString, "history")
        {
        }
    }
}
