/*
 * Extension methods mapping a ContentType value to its MIME type string and to the System.Drawing
 * image format used to encode it.
 */
using System.Drawing.Imaging;

namespace Lanrilin.Magma.Playout.Core.ContentManagement
{
    public static class ContentTypeHelper
    {
        public static string ToMimeType(this ContentType type)
        {
            switch (type)
            {
                case ContentType.Bucket:
                    return "application/vnd.magma-bucket";
                case ContentType.UntypedXml:
                    return "application/xml";
                case ContentType.ImageJpeg:
                    return "image/jpeg";
                case ContentType.ImagePng:
                    return "image/png";
                // Blob and any value without its own case share the generic binary MIME type.
                case ContentType.Blob:
                default:
                    return "application/octet-stream";
            }
        }

        public static ImageFormat ToImageFormat(this ContentType type)
        {
            switch (type)
            {
                case ContentType.ImageJpeg:
                    return ImageFormat.Jpeg;
                case ContentType.ImagePng:
                    return ImageFormat.Png;
                // Every type other than JPEG and PNG gives null, so callers get no format to
                // encode with.
                default:
                    return null;
            }
        }
    }
}
