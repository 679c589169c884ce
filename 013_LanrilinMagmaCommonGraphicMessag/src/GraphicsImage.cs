namespace Lanrilin.Magma.Common.GraphicMessage
{
    /// <summary>
    /// Image request addressed by project, layer and channel names, with image content carried as a
    /// data URI string.
    /// </summary>
    public class GraphicsImage
    {
        // Summary:
        //     Project name
        public string ProjectName { get; set; }

        // Summary:
        //     Layer name
        public string LayerName { get; set; }

        // Summary:
        //     Channel name
        public string ChannelName { get; set; }

        // Summary:
        //     Data uri
        public string DataUri { get; set; }
    }
}
