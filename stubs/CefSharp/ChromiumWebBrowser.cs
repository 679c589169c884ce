// Stands in for CefSharp.WinForms' ChromiumWebBrowser (the embedded Chromium browser control; not served, and
// Chromium cannot run here). Plain stand-in: it keeps the address, a back/forward history, the zoom level, the
// HTML given to LoadHtml and the objects registered for scripts; once its window exists it reports each load
// through LoadingStateChanged (loading, then loaded) and FrameLoadEnd. It renders nothing and runs no script:
// EvaluateScriptAsync answers that no script engine is there.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser, IBrowser
    {
        private readonly List<string> _history = new List<string>();
        private int _current = -1;
        private string _html;
        private double _zoomLevel;

        public ChromiumWebBrowser(string address, IRequestContext requestContext = null)
        {
            Address = address;
        }

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler IsBrowserInitializedChanged;

        public string Address { get; private set; }
        public bool IsBrowserInitialized { get; private set; }
        public bool CanGoBack => _current > 0;
        public bool CanGoForward => _current < _history.Count - 1;
        public bool CanExecuteJavascriptInMainFrame => IsBrowserInitialized;
        public IDownloadHandler DownloadHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IJavascriptObjectRepository JavascriptObjectRepository { get; } = new ObjectRepository();

        public IBrowser GetBrowser() => this;

        public void Load(string url)
        {
            _html = null;
            Open(url);
        }

        public void LoadHtml(string html, string url)
        {
            _html = html;
            Open(url);
        }

        public void Reload(bool ignoreCache = false)
        {
            if (_current >= 0)
                Navigate(_history[_current]);
        }

        public Task<string> GetSourceAsync() => Task.FromResult(_html ?? string.Empty);

        public Task<JavascriptResponse> EvaluateScriptAsync(TimeSpan? timeout, string methodName, params object[] args)
        {
            return Task.FromResult(new JavascriptResponse { Success = false, Message = "No script engine runs " + methodName });
        }

        public void ExecuteScriptAsyncWhenPageLoaded(string script)
        {
        }

        public Task<double> GetZoomLevelAsync() => Task.FromResult(_zoomLevel);

        public void SetZoomLevel(double zoomLevel)
        {
            _zoomLevel = zoomLevel;
        }

        void IBrowser.GoBack()
        {
            if (CanGoBack)
                Navigate(_history[--_current]);
        }

        void IBrowser.GoForward()
        {
            if (CanGoForward)
                Navigate(_history[++_current]);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IsBrowserInitialized = true;
            IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Open(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;

            _history.RemoveRange(_current + 1, _history.Count - _current - 1);
            _history.Add(url);
            _current = _history.Count - 1;
            Navigate(url);
        }

        // Like Chromium, a load is reported after the call returns, on the control's thread.
        private void Navigate(string url)
        {
            Address = url;
            if (!IsBrowserInitialized)
                return;

            BeginInvoke(new Action(() =>
            {
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
                FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(url));
            }));
        }

        private class ObjectRepository : IJavascriptObjectRepository
        {
            private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

            public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
            {
                _objects[name] = objectToBind;
            }
        }
    }
}
