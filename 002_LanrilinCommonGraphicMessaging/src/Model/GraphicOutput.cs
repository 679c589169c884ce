/*
 * Graphic output whose payload is an Output holding preview bytes and error text.
 */
namespace Lanrilin.Common.Graphic.Messaging.Model
{
    public class GraphicOutput : GraphicOutput<Output>
    { }
}
