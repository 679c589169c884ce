/*
 * Holds one settable channel name, which stays null until assigned.
 */
namespace Lanrilin.Magma.Common.GraphicMessage
{
    public class GraphicsChannel
    {
        // Summary:
        //     Channel name
        public string Name { get; set; }
    }
}
