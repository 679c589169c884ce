namespace Lanrilin.Magma.Common.GraphicMessage
{
    /// <summary>
    /// Named layer of a project; the flags default to false when not set.
    /// </summary>
    public class GraphicsLayer
    {
        // Summary:
        //     Layer name
        public string Name { get; set; }

        // Summary:
        //     Mixed background
        public bool Mixed { get; set; }

        // Summary:
        //     Hide old background elements
        public bool HideBack { get; set; } = false;
    }
}
