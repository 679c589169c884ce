/*
 * Handles preview requests for graphics. A request message carries the graphic and an id string; a
 * derived class renders the image for one of its engine types, and the bytes are written to
 * content storage under the base path plus that id. CanHandleMessage checks the message type, the
 * GraphicServer argument and the graphic, and ParseMessage then runs the async pipeline and blocks
 * until it finishes. Derived classes share two helpers: one polls for a file the engine writes,
 * the other rescales and re-encodes an image.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Lanrilin.Magma.Playout.Core.ContentManagement;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Lanrilin.Magma.Playout.Core.Helpers;
using Lanrilin.Magma.Playout.Core.Messaging.Listener;

namespace Lanrilin.Magma.Playout.Core.Messaging.Handlers
{
    public abstract class PreviewImageHandlerBase : MessageHandlerBase
    {
        /// <summary>
        /// CanHandleMessage compares this with MessageItem.MessageType, and CreatePreviewRequest
        /// stamps it on new requests.
        /// </summary>
        public const string MESSAGE_TYPE = "Preview";

        private IContentStorage m_ContentStorage;
        private IOnAirProvider m_OnAirProvider;
        private string m_BasePath;

        public PreviewImageHandlerBase(IOnAirProvider onAirProvider, IContentStorage contentStorage, string basePath = null)
        {
            m_OnAirProvider = onAirProvider;
            m_ContentStorage = contentStorage;
            m_BasePath = basePath;
        }

        protected abstract GraphicServer.EngineType[] SupportedTypes { get; }
        protected abstract Task<byte[]> GeneratePreviewImage(string requestId, Graphic gfx, GraphicServer gs);

        /// <summary>
        /// When refguid is null, a new Guid formatted with "N" (32 hex digits, no dashes) becomes
        /// the id, which is later used as the stored file name.
        /// </summary>
        public static MessageItem CreatePreviewRequest(Graphic gfx, string refguid = null)
        {
            return new MessageItem()
            {
                Graphic = gfx,
                Data = refguid ?? Guid.NewGuid().ToString("N"),
                MessageType = MESSAGE_TYPE
            };
        }

        public override bool CanHandleMessage(MessageItem mi, MessageListener ml, object argument)
        {
            var gs = argument as GraphicServer;
            // The argument must be a GraphicServer, so messages routed through
            // MessageDispatcher.ListenerCallback, which passes null, never reach this handler.
            return gs != null && mi.MessageType == MESSAGE_TYPE && SupportedTypes.Contains(gs.Engine) && mi.Graphic != null;
        }

        public override bool ParseMessage(MessageItem mi, MessageListener ml, object argument)
        {
            GraphicServer gs = argument as GraphicServer;
            Logger.Write(System.Diagnostics.TraceEventType.Information, 0, "PreviewImageHandler: Handling graphic {0} on server {1}", mi.Graphic.Id, gs.ServerComm.Connection);
            // Blocks the listener thread on Result until the preview is generated and stored; an
            // exception inside the task surfaces here wrapped in an AggregateException.
            var t = ExecPreviewMessage(mi, ml, gs);
            t.ConfigureAwait(false);
            return t.Result;
        }

        private async Task<bool> ExecPreviewMessage(MessageItem mi, MessageListener ml, GraphicServer gs)
        {
            // Data is typed ICloneable, so a non-string value gives a null id here and also in the
            // storage path built below.
            string requestId = mi.Data as string;
            // [SECURIY] -- id is used to build a full path later
            SecurityHelper.AssertPathNameFullySafe(requestId);
            // A null image, for example when there is no command to send or the file never
            // appeared, counts as failure and nothing is written to storage.
            var ret = await GeneratePreviewImage(requestId, mi.Graphic, gs);
            if (ret == null)
                return false;
            var path = ContentStorageRoot.CombinePath(m_BasePath, mi.Data as string);
            // Success requires WriteContent to return a non-null value.
            return await m_ContentStorage.WriteContent(path, ret) != null;
        }

        protected IOnAirProvider OnAirProvider
        {
            get
            {
                return m_OnAirProvider;
            }
        }

        /// <summary>
        /// Makes interval attempts, each after waiting maxdelay / interval milliseconds, and
        /// returns the first read that succeeds; with 5000 and 10 that is up to ten reads 500 ms
        /// apart. Any read exception, such as the file not existing yet or still being written,
        /// just moves on to the next attempt.
        /// </summary>
        protected async Task<byte[]> WaitForFileData(string pathname, int maxdelay = 5000, int interval = 10)
        {
            for (int i = 0; i < interval; i++)
            {
                await Task.Delay(maxdelay / interval);
                try
                {
                    return File.ReadAllBytes(pathname);
                }
                catch
                {
                    continue;
                }
            }
            Logger.Write(System.Diagnostics.TraceEventType.Warning, 0, "PreviewImageHandler: WaitForFileData failed waiting for file {0}", pathname);
            return null;
        }

        /// <summary>
        /// Bitmap(img, width, height) scales to exactly that size, so the source aspect ratio is
        /// not kept; the output is JPEG when no format is given.
        /// </summary>
        protected byte[] ResizeAndConvert(byte[] image, int width, int height, ImageFormat targetFormat = null)
        {
            using (var ms1 = new MemoryStream(image))
            using (var img = Image.FromStream(ms1))
            using (var thumb = new Bitmap(img, width, height))
            using (var ms2 = new MemoryStream())
            {
                thumb.Save(ms2, targetFormat ?? ImageFormat.Jpeg);
                return ms2.ToArray();
            }
        }

    }
}
