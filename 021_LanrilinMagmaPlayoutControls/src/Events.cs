/*
 * Defines the argument types for web browser events: a navigation request carrying an operation
 * and a URL, and a zoom change carrying a level. It also wraps a CefSharp JavascriptResponse, so
 * callers read script results through plain bool, object and string properties.
 */
using CefSharp;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using System;

namespace Lanrilin.Magma.Playout.Controls {
    internal class WebBrowserNavigationRequestedArgs : EventArgs {
        public readonly BrowserNavigationOperation operation;
        public readonly string url;
        public WebBrowserNavigationRequestedArgs(BrowserNavigationOperation anOperation, string anUrl) {
            operation = anOperation;
            url = anUrl;
        }
    }

    public class WebBrowserScriptEvaluationResults {
        private readonly JavascriptResponse response;

        private WebBrowserScriptEvaluationResults(JavascriptResponse aResponse) {
            response = aResponse;
        }

        internal static WebBrowserScriptEvaluationResults From(JavascriptResponse response) {
            return new WebBrowserScriptEvaluationResults(response);
        }

        /// <summary>
        /// Stands for an evaluation that produced no response: IsSuccess is false and both Result
        /// and Error return null.
        /// </summary>
        internal static WebBrowserScriptEvaluationResults Null() {
            return new WebBrowserScriptEvaluationResults(null);
        }

        public bool IsSuccess {
            get { return response != null && response.Success; }
        }

        /// <summary>
        /// Null both on failure and when a successful script itself returns null, so callers check
        /// IsSuccess to tell these apart.
        /// </summary>
        public object Result {
            get {
                if (!IsSuccess)
                    return null;

                return response.Result;
            }
        }

        /// <summary>
        /// Returns the response message whether or not the call succeeded, and null only when there
        /// is no response at all.
        /// </summary>
        public string Error {
            get {
                if (response == null)
                    return null;

                return response.Message;
            }
        }
    }

    public class WebBrowserZoomChangedArgs : EventArgs {
        public int ZoomLevel { get; set; }
    }
}
