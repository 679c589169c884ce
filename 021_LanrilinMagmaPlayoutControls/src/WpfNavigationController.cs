/*
 * Routes graphics to attached IWpfNavigation handlers and passes script, HTML document and
 * completion requests on to whoever subscribes to its internal events. Handlers are attached
 * first. Start then initializes each one, takes the home graphic from the first attached handler
 * and navigates to it. Every lookup picks the first attached handler whose CanHandle accepts the
 * graphic or path, so attach order sets priority. NavigationGoto records the chosen handler as
 * CurrentNavigation and remembers the graphic for that handler, and NavigationRefresh reads it
 * back when called without a graphic.
 */
using CefSharp;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using MvvmFoundation.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lanrilin.Magma.Playout.Controls {
    /// <summary>
    /// Filled by CanInvokeScript. A subscriber reads Navigation, which may be null, and writes its
    /// answer into Result.
    /// </summary>
    internal class WpfHtmlNavigationCanInvokeScriptEventArgs : EventArgs {
        public IWpfNavigation Navigation;
        public bool Result;
    }

    /// <summary>
    /// A ScriptInvoked subscriber stores the pending evaluation in Task, which InvokeScript returns
    /// as is; if Task is left unset, the caller receives null.
    /// </summary>
    internal class WpfHtmlNavigationScriptInvokedEventArgs : EventArgs {
        public IWpfNavigation Navigation;
        public string ScriptName;
        public object[] Args;
        public Task<WebBrowserScriptEvaluationResults> Task;
    }

    /// <summary>
    /// The subscriber fills Url and Html; both stay null if it does not.
    /// </summary>
    internal class WpfHtmlNavigationHtmlDocumentRequestedEventArgs : EventArgs {
        public IWpfNavigation Navigation { get; set; }
        public String Url { get; set; }
        public String Html { get; set; }
    }

    internal class WpfHtmlNavigationCompletedEventArgs : EventArgs {
        public WpfHtmlNavigationCompletedEventArgs(
          string htmlNavigation,
          Graphic graphic,
          Bucket templates,
          bool forceRefresh,
          bool forceRefreshTemplates) {
            this.HtmlNavigation = htmlNavigation;
            this.Graphic = graphic;
            this.Templates = templates;
            this.ForceRefresh = forceRefresh;
            this.ForceRefreshTemplates = forceRefreshTemplates;
        }

        public string HtmlNavigation { get; set; }

        public Graphic Graphic { get; set; }

        public Bucket Templates { get; set; }

        public bool ForceRefresh { get; set; }

        public bool ForceRefreshTemplates { get; set; }
    }

    public class WpfNavigationController : ObservableObject, IOnAirProvider {
        /// <summary>
        /// Attach order is lookup priority, because the FindNavigation methods return the first
        /// match.
        /// </summary>
        private List<IWpfNavigation> m_navigations = new List<IWpfNavigation>();
        /// <summary>
        /// The last graphic sent through NavigationGoto, keyed by handler; NavigationRefresh uses
        /// the entry for CurrentNavigation.
        /// </summary>
        private Dictionary<IWpfNavigation, Graphic> m_currentGraphics = new Dictionary<IWpfNavigation, Graphic>();

        public Graphic Home {
            get; private set;
        }

        internal event EventHandler<WpfHtmlNavigationCompletedEventArgs> NavigationCompleted;
        internal event EventHandler<WpfHtmlNavigationHtmlDocumentRequestedEventArgs> HtmlDocumentRequested;
        internal event EventHandler<WpfHtmlNavigationScriptInvokedEventArgs> ScriptInvoked;
        internal event EventHandler<WpfHtmlNavigationCanInvokeScriptEventArgs> CanInvokeScriptEvent;

        public WpfNavigationController() { }

        /// <summary>
        /// Throws if CurrentNavigation is null or has no entry yet, because the dictionary indexer
        /// does not fall back to a default. Call it only after a NavigationGoto that found a
        /// handler.
        /// </summary>
        public Graphic GetCurrentGraphic() {
            return m_currentGraphics[this.CurrentNavigation];
        }

        public void AttachNavigation(IWpfNavigation navigation) {
            m_navigations.Add(navigation);
        }

        /// <summary>
        /// Call this after all AttachNavigation calls, because Home is taken from the first
        /// attached handler here. A handler whose Init throws is logged and passed over, but it
        /// stays attached and can still be chosen by later lookups.
        /// </summary>
        public void Start() {
            foreach (var n in m_navigations) {
                try {
                    n.Init(this);
                } catch (Exception e) {
                    Log.WriteError("Navigation Init Error: {0}, {1}", n.GetType().ToString(), e.Message);
                }
            }

            // With no handlers attached, Home is null; NavigationHome then logs a not-found
            // warning and does nothing else.
            Home = m_navigations.FirstOrDefault()?.GetHome();
            NavigationHome();
        }

        /// <summary>
        /// Returns the first handler whose CanHandle accepts the graphic, or null after an optional
        /// warning. A null graphic is passed to each CanHandle as it is.
        /// </summary>
        public IWpfNavigation FindNavigationForGraphic(Graphic graphic, bool logOnNotFound = true) {
            foreach (var n in m_navigations) {
                if (n.CanHandle(graphic))
                    return n;
            }
            if (logOnNotFound) {
                Log.WriteWarning("WpfNavigationController: cannot find a handler for graphic {0}", graphic?.Name);
            }
            return null;
        }

        public IWpfNavigation FindNavigationForPath(Uri path, bool logOnNotFound = true) {
            foreach (var n in m_navigations) {
                if (n.CanHandle(path))
                    return n;
            }
            if (logOnNotFound) {
                Log.WriteWarning("WpfNavigationController: cannot find a handler for path {0}", path);
            }
            return null;
        }

        /// <summary>
        /// Without an argument it re-renders the graphic recorded for CurrentNavigation, so it has
        /// the same precondition as GetCurrentGraphic. It never changes CurrentNavigation or the
        /// recorded graphic, and it always passes forceRefresh as false.
        /// </summary>
        public void NavigationRefresh(Graphic graphic = null) {
            if (graphic == null) {
                graphic = this.GetCurrentGraphic();
            }
            if (graphic != null) {
                NavigateTo(graphic, false);
            }
        }

        public void NavigationHome() {
            NavigationGoto(this.Home);
        }

        /// <summary>
        /// When no handler matches, nothing changes: CurrentNavigation and the recorded graphics
        /// keep their earlier values.
        /// </summary>
        public void NavigationGoto(Graphic graphic) {
            var navigation = FindNavigationForGraphic(graphic, true);
            if (navigation == null) return;
            this.CurrentNavigation = navigation;
            m_currentGraphics[this.CurrentNavigation] = graphic;

            // NavigateTo looks the handler up again instead of reusing navigation. It finds the
            // same one as long as CanHandle answers the same way.
            NavigateTo(graphic, false);
        }

        public void CompleteHtmlNavigation(string sHtmlNavigation, Lanrilin.Magma.Playout.Core.Graphic graphic, Lanrilin.Magma.Playout.Core.Bucket templates, bool bForceRefresh) {
            // Raised with ForceRefreshTemplates always false; the HTML, graphic, templates and
            // force flag are passed to subscribers unchanged.
            NavigationCompleted?.Invoke(this, new WpfHtmlNavigationCompletedEventArgs(sHtmlNavigation, graphic, templates, bForceRefresh, false));
        }

        /// <summary>
        /// Returns false when CanInvokeScriptEvent has no subscriber; otherwise returns whatever
        /// the handler put in e.Result.
        /// </summary>
        public bool CanInvokeScript(Type type) {
            if (this.CanInvokeScriptEvent != null) {
                // Picks the first attached handler whose class is defined in the same assembly as
                // type, or null if there is none. With several subscribers, each runs in turn on
                // the same arguments, and the last one to write Result decides the answer.
                var navigations = m_navigations.Where(n => n.GetType().Assembly.DefinedTypes.Contains(type)).ToList();
                IWpfNavigation navigation = null;
                if (navigations != null && navigations.Count > 0) {
                    navigation = navigations[0];
                }
                var e = new WpfHtmlNavigationCanInvokeScriptEventArgs();
                e.Navigation = navigation;

                CanInvokeScriptEvent(this, e);
                return e.Result;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Returns null when nothing subscribes to ScriptInvoked. Otherwise the subscriber runs
        /// synchronously, and the returned task is whatever it stored in e.Task. The handler is
        /// chosen by the same assembly match as in CanInvokeScript.
        /// </summary>
        public Task<WebBrowserScriptEvaluationResults> InvokeScript(Type type, string scriptName, params object[] args) {
            if (this.ScriptInvoked != null) {
                var navigations = m_navigations.Where(n => n.GetType().Assembly.DefinedTypes.Contains(type)).ToList();
                IWpfNavigation navigation = null;
                if (navigations != null && navigations.Count > 0) {
                    navigation = navigations[0];
                }
                var e = new WpfHtmlNavigationScriptInvokedEventArgs();
                e.Navigation = navigation;
                e.ScriptName = scriptName;
                e.Args = args;

                ScriptInvoked(this, e);
                return e.Task;
            } else {
                return null;
            }
        }

        /// <summary>
        /// Both outputs are null when there is no subscriber or the subscriber leaves them unset.
        /// </summary>
        private void TryGetCurrentHtmlDocument(IWpfNavigation navigation, out String sUrl, out String sHtml) {
            sUrl = null;
            sHtml = null;

            if (HtmlDocumentRequested != null) {
                var e = new WpfHtmlNavigationHtmlDocumentRequestedEventArgs();
                e.Navigation = navigation;

                HtmlDocumentRequested(this, e);

                sUrl = e.Url;
                sHtml = e.Html;
            }
        }

        internal List<IWpfNavigation> Navigations {
            get { return m_navigations; }
        }

        /// <summary>
        /// Assigned in this class only by NavigationGoto. The setter is internal, so other code in
        /// the assembly can also change it, and that changes what GetCurrentGraphic and
        /// NavigationRefresh read.
        /// </summary>
        internal IWpfNavigation CurrentNavigation {
            get; set;
        }

        /// <summary>
        /// Resolves the "Controls" logger on every access instead of keeping it in a field.
        /// </summary>
        private static Framework.Logging.Logger Log {
            get {
                return Framework.Logging.Logger.Get("Controls");
            }
        }

        /// <summary>
        /// Does nothing beyond the lookup warning when no handler accepts the graphic.
        /// </summary>
        private void NavigateTo(Graphic graphic, bool forceRefresh) {
            FindNavigationForGraphic(graphic, true)?.NavigateTo(graphic, forceRefresh);
        }

        /// <summary>
        /// Returns the handler's on-air result only when the matching handler also implements
        /// IOnAirProvider. Otherwise it returns null, including when no handler matches.
        /// </summary>
        public string[] GetOnAir(Graphic graphic, GraphicServer server, Dictionary<string, object> additionalParameters = null) {
            var navigation = FindNavigationForGraphic(graphic, true);
            if (navigation != null) {
                var oap = navigation as IOnAirProvider;
                if (oap != null) {
                    return oap.GetOnAir(graphic, server, additionalParameters);
                }
            }
            return null;
        }
    }
}
