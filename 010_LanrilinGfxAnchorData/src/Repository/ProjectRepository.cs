/*
 * Repository for Project entities, bound to the "projects" collection through the connection
 * string given at construction.
 */
using Lanrilin.Gfx.Anchor.Data.Model;

namespace Lanrilin.Gfx.Anchor.Data.Repository
{
    public class ProjectRepository :
        global::Repository.Mongo.Repository<Project>,
        IProjectRepository
    {
        public ProjectRepository(string connectionString) : base(connectionString, "projects")
        {
        }
    }
}
