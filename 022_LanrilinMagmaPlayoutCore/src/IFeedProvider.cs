/*
 * Returns feed text for either a URL or a given graphic.
 */
namespace Lanrilin.Magma.Playout.Core
{
    public interface IFeedProvider
    {
        string GetFeed(string url);

        string GetFeed(Graphic graphic);
    }
}
