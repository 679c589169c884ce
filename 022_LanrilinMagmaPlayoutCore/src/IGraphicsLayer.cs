namespace Lanrilin.Magma.Playout.Core
{
    /// <summary>
    /// A layer seen through both its read and its write side.
    /// </summary>
    public interface IGraphicsLayer : IGraphicsLayerReader, IGraphicsLayerWriter
    {
    }
}
