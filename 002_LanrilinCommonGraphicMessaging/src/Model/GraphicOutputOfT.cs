/*
 * Result of a graphic command with output of type T, carrying the command name, id, region and
 * engine address.
 */
namespace Lanrilin.Common.Graphic.Messaging.Model
{
    public class GraphicOutput<T>
    {
        public string GraphicCommandName { get; set; }
        public T Output { get; set; }
        public string GraphicId { get; set; }
        public string GraphicTargetRegion { get; set; }
        public string GraphicEngineHost { get; set; }
        public string GraphicEnginePort { get; set; }
    }
}
