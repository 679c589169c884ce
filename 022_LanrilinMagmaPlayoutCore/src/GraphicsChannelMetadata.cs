/*
 * Splits channel metadata into a read view with id, name and label, and a write-only view that can
 * change just the name and label.
 */
namespace Lanrilin.Magma.Playout.Core
{
    public interface IGraphicsChannelReader
    {
        GraphicsChannelId Id { get; }
        string Name { get; }
        string Label { get; }
    }

    public interface IGraphicsChannelWriter
    {
        string Name { set; }
        string Label { set; }
    }
}
