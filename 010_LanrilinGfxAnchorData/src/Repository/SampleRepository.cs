/*
 * Repository for Sample entities, bound to the "samples" collection through the connection string
 * given at construction.
 */
using Lanrilin.Gfx.Anchor.Data.Model;

namespace Lanrilin.Gfx.Anchor.Data.Repository
{
    public class SampleRepository :
        global::Repository.Mongo.Repository<Sample>,
        ISampleRepository
    {
        public SampleRepository(string connectionString) : base(connectionString, "samples")
        {
        }
    }
}
