/*
 * Output payload holding a preview as raw bytes and an error string.
 */
namespace Lanrilin.Common.Graphic.Messaging.Model
{
    public class Output
    {
        public byte[] Preview { get; set; }
        public string Error { get; set; }
    }
}
