namespace Lanrilin.Magma.Playout.Core
{
    /// <summary>
    /// A channel seen through both its read and its write side.
    /// </summary>
    public interface IGraphicsChannel : IGraphicsChannelReader, IGraphicsChannelWriter
    {
    }
}
