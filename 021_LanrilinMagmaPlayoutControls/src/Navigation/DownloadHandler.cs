/*
 * Lets each download that the browser starts go ahead through a save dialog prefilled with the
 * suggested file name, and ignores progress updates.
 */
using CefSharp;

namespace Lanrilin.Magma.Playout.Controls.Navigation
{
    public class DownloadHandler : IDownloadHandler
    {
        public void OnBeforeDownload(IWebBrowser chromiumWebBrowser, CefSharp.IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
            if (!callback.IsDisposed)
            {
                // The using block disposes the callback as soon as Continue has been issued.
                using (callback)
                {
                    callback.Continue(downloadItem.SuggestedFileName, showDialog: true);
                }
            }
        }

        public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, CefSharp.IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {
        }
    }
}
