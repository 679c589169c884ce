using Lanrilin.Gfx.Anchor.Data.Model;

namespace Lanrilin.Gfx.Anchor.Data.Repository
{
    /// <summary>
    /// Store of the data samples ("samples").
    /// </summary>
    public interface ISampleRepository : global::Repository.Mongo.IRepository<Sample>
    {
    }
}
