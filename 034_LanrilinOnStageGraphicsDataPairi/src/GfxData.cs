/*
 * Holds one named piece of data as name and text content.
 */
namespace Lanrilin.OnStage.Graphics.DataPairing.Common
{
    public class GfxData
    {
        public string Name { get; set; }
        public string Content { get; set; }
    }
}
