/*
 * Graphic command payload with content of type T, a target region and an engine address.
 */
namespace Lanrilin.Common.Graphic.Messaging.Model
{
    public class GraphicMessage<T>
    {
        public string GraphicCommandName { get; set; }
        public T GraphicCommandContent { get; set; }
        public string GraphicId { get; set; }
        public string GraphicPreviewPath { get; set; }
        public string GraphicTargetRegion { get; set; }
        public string GraphicEngineHost { get; set; }
        public string GraphicEnginePort { get; set; }

        /// <summary>
        /// Nullable, so an unset delay can be told apart from zero.
        /// </summary>
        public int? MessageProcessDelayMiliSeconds { get; set; }
    }
}
