/*
 * Stores scripts as JSON files in the project's "scripts" folder, with the base file repository's
 * behavior unchanged.
 */
using Lanrilin.Gfx.Anchor.Data.Model;
using Lanrilin.Gfx.Anchor.Data.Repository;

namespace Lanrilin.Gfx.Anchor.Agent.FileRepository
{
    public class ScriptFileRepository : BaseFileRepository<Script>, IScriptRepository
    {
        public ScriptFileRepository(string projectName) : base(projectName, "scripts")
        {
        }
    }
}
