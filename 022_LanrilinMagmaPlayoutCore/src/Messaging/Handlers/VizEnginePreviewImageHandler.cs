/*
 * Produces Viz Engine previews. It asks the on-air provider for a command that makes the engine
 * render a frame of the graphic into a temporary JPEG, sends that command to the server, then
 * waits for the file and rescales it.
 */
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.ContentManagement;
using Lanrilin.Magma.Playout.Core.GraphicServers;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Lanrilin.Magma.Playout.Core.Messaging.Handlers
{
    [Component]
    public class VizEnginePreviewImageHandler : PreviewImageHandlerBase
    {
        private string m_TempPath;
        private ContentType m_ContentType;

        public VizEnginePreviewImageHandler(string tempPath, ContentType contentType, IOnAirProvider onAirProvider, IContentStorage contentStorage, string basePath = null)
            : base(onAirProvider, contentStorage, basePath)
        {
            m_TempPath = tempPath;
            m_ContentType = contentType;
        }

        protected override GraphicServer.EngineType[] SupportedTypes
        {
            get
            {
                // Only VIZ_ENGINE servers pass CanHandleMessage.
                return new GraphicServer.EngineType[] { GraphicServer.EngineType.VIZ_ENGINE };
            }
        }

        protected override async Task<byte[]> GeneratePreviewImage(string requestId, Graphic gfx, GraphicServer gs)
        {
            // path to temporary jpeg
            var tmpJpegFile = Path.Combine(m_TempPath, requestId + ".jpg");
            // Both entries go to GetOnAir along with the graphic and server, and only the first
            // string it returns is used.
            var dic = new Dictionary<string, object>();
            dic.Add("previewFrame", gfx.PreviewFrame);
            dic.Add("previewFile", tmpJpegFile);
            string s = OnAirProvider.GetOnAir(gfx, gs, dic)[0];
            // An empty command means nothing is sent to the server and the request fails.
            if (string.IsNullOrEmpty(s))
                return null;
            gs.Send(s);
            // Up to ten polls, 500 ms apart.
            var ret = await WaitForFileData(tmpJpegFile, 5000, 10);
            if (ret == null)
                return null;
            // Output is 1024x576, in the image format mapped from the configured content type.
            return ResizeAndConvert(ret, 1024, 576, m_ContentType.ToImageFormat());
        }

    }

}
