/*
 * Repository for Script entities, bound to the "scripts" collection through the connection string
 * given at construction.
 */
using Lanrilin.Gfx.Anchor.Data.Model;

namespace Lanrilin.Gfx.Anchor.Data.Repository
{
    public class ScriptRepository :
         global::Repository.Mongo.Repository<Script>,
         IScriptRepository
    {
        public ScriptRepository(string connectionString) : base(connectionString, "scripts")
        {
        }
    }
}
