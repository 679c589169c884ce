/*
 * Graphic message whose command content is a plain string.
 */
namespace Lanrilin.Common.Graphic.Messaging.Model
{
    public class GraphicMessage : GraphicMessage<string>
    { }
}
