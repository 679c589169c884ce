/*
 * Backs a WPF playout window: it builds the production, player, rundown and template view models,
 * loads navigation plugins from the XML configuration's navigations/navigation elements, and
 * passes the navigation controller's HTML and scripting events on through this object's own
 * internal events. The rundown is a Bucket of Graphic items. Edits to it mark it modified,
 * recompute the total duration and assign destination servers, and it can be created, opened,
 * saved and closed through file dialogs that prompt before unsaved changes are lost. Setting
 * IsRundownPlayMode starts a background loop that steps through the rundown, marking each graphic
 * in and waiting its Duration, while a dispatcher timer publishes elapsed times. Browser
 * navigation and zoom requests are raised as events for the hosting view to carry out.
 */
using System.Linq;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.ComponentModel.Factory;
using Lanrilin.Magma.Playout.Core.Helpers;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Magma.Playout.Core.Scripting;
using Lanrilin.Magma.Playout.Controls.BucketBox;
using Lanrilin.Magma.Playout.Controls.Player;
using Lanrilin.Magma.Playout.Controls.Production;
using Lanrilin.Magma.Playout.Controls.Templates;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Lanrilin.Magma.Playout.Core.VideoDevices;
using MvvmFoundation.Wpf;
using Application = System.Windows.Application;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace Lanrilin.Magma.Playout.Controls.Navigation
{
    public class NavigationViewModel : ObservableObject 
    {
        /// <summary>
        /// Stays null unless the constructor received scripting extensions.
        /// </summary>
        ScriptingExtensionDispatcher m_ObjectForScripting;
        string m_htmlNavigation;

        /// <summary>
        /// Filled by the view's selection binding; SelectSingleRundownItem reuses this list or
        /// creates an ArrayList when it is still null.
        /// </summary>
        System.Collections.IList m_selecteItems;
        bool m_isRundownAddMode = false;
        float m_rundownDuration = 0;
        bool m_isRundownPlayMode;
        bool m_isRundownLoopPlayMode;
        double m_rundownPlayElapsed = 0;
        Graphic m_rundownCurrentItem = null;
        double m_rundownCurrentItemPlayElapsed = 0;
        int m_rundownNumberOfPlay = 0;
        bool m_isCallUpCodeEnabled;
        bool m_rundownPlaybackEnabled;
        bool m_rundownServerListEnabled;
        /// <summary>
        /// Display name of the rundown without its extension; New and Close reset it to "Rundown".
        /// </summary>
        string m_sRundownFileName = "Rundown";
        /// <summary>
        /// Null means the rundown has not been opened from or saved to a file yet. RundownSave
        /// falls back to Save As on null, and New, Open and Close check it after a save to detect
        /// that the Save As dialog was cancelled.
        /// </summary>
        string m_filePath = null;
        /// <summary>
        /// Set by rundown collection and form-data changes, and cleared after a successful open or
        /// save and after the rundown is cleared.
        /// </summary>
        bool m_rundownIsModified = false;
        private string m_sLastGraphicTemplateOnAir = "...";
        private string m_sLastGraphicCallUpCodeOnAir = "----";
        /// <summary>
        /// RundownOpen replaces this instance with a deserialized bucket and moves the
        /// CollectionChanged and FormDataChanged handlers onto the new one.
        /// </summary>
        private Bucket m_rundown = new Bucket();
        private Bucket m_templates = new Bucket();
        private PlayerView m_playerVideo = new PlayerView();

        public ObservableCollection<CustomButton> CustomButtoms { get; } = new ObservableCollection<CustomButton>();

        /// <summary>
        /// Created by StartRundownDaemon, cancelled when play mode is switched off, and set back to
        /// null once the playback task has finished.
        /// </summary>
        CancellationTokenSource m_tokenSource;
        /// <summary>
        /// Requests 1 ms ticks so the elapsed-time bindings refresh as fast as the dispatcher
        /// allows; it runs only while the playback loop is active.
        /// </summary>
        System.Windows.Threading.DispatcherTimer m_rundownTimer;
        /// <summary>
        /// Measures time since rundown playback started, across loops; TimerTick folds it back into
        /// a single pass.
        /// </summary>
        Stopwatch m_rundownStopwatch;
        /// <summary>
        /// Restarted for each graphic the playback loop takes in, and stopped after that graphic's
        /// wait ends.
        /// </summary>
        Stopwatch m_rundownCurrentStopwatch;

        /// <summary>
        /// Label shown before any zoom event has reported a level.
        /// </summary>
        string m_WebBrowserZoom = "100%";

        /// <summary>
        /// Looks up the "Controls" logger on every access instead of caching it.
        /// </summary>
        private static Logger Log
        {
            get { return Logger.Get("Controls"); }
        }

        /// <summary>
        /// The setter raises a change notification only when an existing navigation is replaced by
        /// a different one. The constructor's first assignment, made while the controller has none,
        /// therefore notifies nothing.
        /// </summary>
        public IWpfNavigation ActiveNavigation
        {
            get { return NavigationController.CurrentNavigation; }
            set
            {
                var isNavigationChanging = NavigationController.CurrentNavigation != null && NavigationController.CurrentNavigation != value;
                    
                NavigationController.CurrentNavigation = value; 
                     
                if (isNavigationChanging)
                    RaisePropertyChanged("ActiveNavigation");
            }
        }

        public ScriptingExtensionDispatcher ObjectForScripting
        {
            get { return m_ObjectForScripting; }
            set { m_ObjectForScripting = value; RaisePropertyChanged("ObjectForScripting"); }
        }

        public string HtmlNavigation
        {
            get { return m_htmlNavigation; }
        }

        /// <summary>
        /// An identical URL (invariant-culture comparison) is ignored. Otherwise the Load request
        /// is raised before HtmlNavigation reports its change, so handlers of the request already
        /// see the new URL through the event arguments.
        /// </summary>
        public void NavigateTo(string url)
        {
            if (String.Equals(url, m_htmlNavigation, StringComparison.InvariantCulture))
                return;

            m_htmlNavigation = url;
            OnWebBrowserNavigationRequested(BrowserNavigationOperation.Load);

            RaisePropertyChanged("HtmlNavigation");
        }

        /// <summary>
        /// clearCache selects Reload; the default selects Refresh.
        /// </summary>
        public void Reload(bool clearCache = false)
        {
            var operation = 
                clearCache ? 
                        BrowserNavigationOperation.Reload : 
                        BrowserNavigationOperation.Refresh;

            OnWebBrowserNavigationRequested(operation);
        }

        /// <summary>
        /// Raised with a null sender; the arguments carry the operation and the current
        /// HtmlNavigation URL.
        /// </summary>
        void OnWebBrowserNavigationRequested(BrowserNavigationOperation operation)
        {
            if (NavigationRequestEvent != null)
                NavigationRequestEvent(null, new WebBrowserNavigationRequestedArgs(operation, HtmlNavigation));
        }

        /// <summary>
        /// Raised again here from the NavigationController's events so the view can subscribe to
        /// this view model instead of the controller.
        /// </summary>
        internal event EventHandler<WpfHtmlNavigationHtmlDocumentRequestedEventArgs> HtmlDocumentRequested;
        internal event EventHandler<WpfHtmlNavigationScriptInvokedEventArgs> ScriptInvoked;
        internal event EventHandler<WpfHtmlNavigationCanInvokeScriptEventArgs> CanInvokeScript;
        /// <summary>
        /// The three zoom events expect a handler to fill ZoomLevel on the arguments, which the
        /// Zoom methods then read back.
        /// </summary>
        internal event EventHandler<WebBrowserZoomChangedArgs> IncreaseZoomEvent;
        internal event EventHandler<WebBrowserZoomChangedArgs> DecreaseZoomEvent;
        internal event EventHandler<WebBrowserZoomChangedArgs> DefaultZoomEvent;
        internal event EventHandler<WebBrowserNavigationRequestedArgs> NavigationRequestEvent;

        #region Exposed Properties

        /// <summary>
        /// Assigning here raises no change notification; only SelectSingleRundownItem notifies.
        /// </summary>
        public System.Collections.IList SelectedItems
        {
            get { return m_selecteItems; }
            set { m_selecteItems = value; }
        }

        public ProductionWorkflowMode ProductionWorkflow
        {
            // Read on each access from LayerChannelManager; no change notification is raised for
            // it.
            get { return LayerChannelManager.ProductionWorkflow;  }
        }

        public ProductionViewModel ProductionViewModel
        {
            get; private set;
        }

        public PlayerViewModel PlayerViewModel
        {
            get; private set;
        }

        public BucketBoxViewModel Rundown
        {
            get; private set;
        }
        
        public TemplatesViewModel Templates
        {
            get; private set;
        }

        public WpfNavigationController NavigationController
        {
            get; private set;
        }

        /// <summary>
        /// Maps each loaded navigation plugin to its label from configuration. The constructor
        /// makes the first enumerated entry active.
        /// </summary>
        public Dictionary<IWpfNavigation, string> Navigations
        {
            get; private set;
        }

        #endregion Exposed Properties

        #region Rundown properties
        /// <summary>
        /// True once the rundown has a file or unsaved changes. Nothing raises a notification for
        /// it, so it has to be re-read on demand, as command CanExecute checks do.
        /// </summary>
        public bool CanSaveOrCloseRundown
        {
            get { return (m_filePath != null || m_rundownIsModified); }

        }

        public bool IsRundownAddMode
        {
            get { return m_isRundownAddMode; }
            set
            {
                if (m_isRundownAddMode != value)
                {
                    m_isRundownAddMode = value;
                    RaisePropertyChanged("IsRundownAddMode");
                }
            }
        }

        public float RundownDuration
        {
            get { return m_rundownDuration; }
            private set
            {
                if (m_rundownDuration != value)
                {
                    m_rundownDuration = value;
                    RaisePropertyChanged("RundownDuration");
                }
            }
        }

        /// <summary>
        /// Turning it on starts the playback loop without waiting for it, and turning it off
        /// cancels the loop's token. The loop itself sets this back to false when it ends, and the
        /// equality check keeps that from re-entering the cancel path.
        /// </summary>
        public bool IsRundownPlayMode
        {
            get { return m_isRundownPlayMode; }
            set
            {
                if (m_isRundownPlayMode != value)
                {
                    m_isRundownPlayMode = value;
                    RaisePropertyChanged("IsRundownPlayMode");
                    RaisePropertyChanged("IsNotRundownPlayMode");
                    if (m_isRundownPlayMode)
                        StartRundownDaemon();
                    else
                        m_tokenSource?.Cancel();
                }
            }
        }

        /// <summary>
        /// Notified from the IsRundownPlayMode setter, since it has no field of its own.
        /// </summary>
        public bool IsNotRundownPlayMode => !m_isRundownPlayMode;

        public bool IsRundownLoopPlayMode
        {
            get { return m_isRundownLoopPlayMode; }
            set
            {
                if (m_isRundownLoopPlayMode != value)
                {
                    m_isRundownLoopPlayMode = value;
                    RaisePropertyChanged("IsRundownLoopPlayMode");
                }
            }
        }

        public double RundownPlayElapsed
        {
            get { return m_rundownPlayElapsed; }
            private set
            {
                if (m_rundownPlayElapsed != value)
                {
                    m_rundownPlayElapsed = value;
                    RaisePropertyChanged("RundownPlayElapsed");
                }
            }
        }

        /// <summary>
        /// Replacing the item first clears IsIn on the previous one, so at most one rundown item
        /// stays marked in through this path. It also notifies RundownCurrentItemDuration, which is
        /// derived from it.
        /// </summary>
        public Graphic RundownCurrentItem
        {
            get { return m_rundownCurrentItem; }
            private set
            {
                if (m_rundownCurrentItem != value)
                {
                    if (m_rundownCurrentItem != null)
                       m_rundownCurrentItem.IsIn = false;

                    m_rundownCurrentItem = value;
                    RaisePropertyChanged("RundownCurrentItem");
                    RaisePropertyChanged("RundownCurrentItemDuration");
                }
            }
        }

        /// <summary>
        /// Converts the item's millisecond Duration to seconds, e.g. 5000 becomes 5.0; with no
        /// current item it is 0.
        /// </summary>
        public float RundownCurrentItemDuration
        {
            get { return m_rundownCurrentItem?.Duration / 1000f ?? 0f; }
        }

        public double RundownCurrentItemPlayElapsed
        {
            get { return m_rundownCurrentItemPlayElapsed; }
            private set
            {
                if (m_rundownCurrentItemPlayElapsed != value)
                {
                    m_rundownCurrentItemPlayElapsed = value;
                    RaisePropertyChanged("RundownCurrentItemPlayElapsed");
                }
            }
        }

        public int RundownNumberOfPlay
        {
            get { return m_rundownNumberOfPlay; }
            private set
            {
                if (m_rundownNumberOfPlay != value)
                {
                    m_rundownNumberOfPlay = value;
                    RaisePropertyChanged("RundownNumberOfPlay");
                }
            }
        }

        #endregion Rundown properties

        /// <summary>
        /// Mirrors the value into the call-up code panel so the panel and this flag stay in step.
        /// </summary>
        public bool IsCallUpCodeEnabled
        {
            get
            {
                return m_isCallUpCodeEnabled;
            }
            set
            {
                if (m_isCallUpCodeEnabled == value)
                    return;
                m_isCallUpCodeEnabled = value;
                ProductionViewModel.CallUpCodePanelViewModel.Enabled = m_isCallUpCodeEnabled;
                RaisePropertyChanged("IsCallUpCodeEnabled");
            }
        }

        public bool RundownPlaybackEnabled
        {
            get
            {
                return m_rundownPlaybackEnabled;
            }
            set
            {
                if (m_rundownPlaybackEnabled == value)
                    return;
                m_rundownPlaybackEnabled = value;
                RaisePropertyChanged("RundownPlaybackEnabled");
            }
        }

        public bool RundownServerListEnabled
        {
            get
            {
                return m_rundownServerListEnabled;
            }
            set
            {
                if (m_rundownServerListEnabled == value)
                    return;
                m_rundownServerListEnabled = value;
                RaisePropertyChanged("RundownServerListEnabled");
            }
        }

        /// <summary>
        /// Evaluated on each read: true when any loaded navigation plugin implements IEditPlugin.
        /// </summary>
        public bool IsEditNavigationAvailable
        {
            get
            {
                foreach (var navigation in Navigations)
                {
                    if (navigation.Key is IEditPlugin)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True only when an application context exists and it reports a video player.
        /// </summary>
        public bool IsVideoPlayerEnabled
        {
            get
            {
                bool videoPlayerEnabled = false;
                if (ApplicationContext != null 
                && ApplicationContext.GetVideoPlayer() != null)
                {
                    videoPlayerEnabled = true;
                }

                return videoPlayerEnabled;
            }
        }

        #region Defualt Constructor
        public AppConfiguration AppConfig
        {
            get; private set;
        }

        public IApplicationContext ApplicationContext
        {
            get; private set;
        }

        /// <summary>
        /// Shown unless the configuration value differs from the exact string "true"; the default
        /// is "true", and a value such as "True" collapses the button.
        /// </summary>
        public Visibility RundownRecButtonVisibility
        {
            get
            {
                if (ApplicationContext.Config.Get("showRundownRecButton", "true").Value == "true")
                { return Visibility.Visible; }
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Hidden by default; only an exact configured "true" shows it.
        /// </summary>
        public Visibility RundownRefreshAllButtonVisibility
        {
            get
            {
                if (ApplicationContext.Config.Get("showRundownRefreshAllButton", "false").Value == "true")
                { return Visibility.Visible; }
                return Visibility.Collapsed;
            }
        }

        public string RundownFileName
        {
            get { return m_sRundownFileName; }
            private set { m_sRundownFileName = value; RaisePropertyChanged("RundownFileName"); }
        }

        public string LastGraphicTemplateOnAir
        {
            get { return m_sLastGraphicTemplateOnAir; }
            set { m_sLastGraphicTemplateOnAir = value; RaisePropertyChanged("LastGraphicTemplateOnAir"); }
        }

        public string LastGraphicCallUpCodeOnAir
        {
            get { return m_sLastGraphicCallUpCodeOnAir; }
            set { m_sLastGraphicCallUpCodeOnAir = value; RaisePropertyChanged("LastGraphicCallUpCodeOnAir"); }
        }

        /// <summary>
        /// Changing the level also notifies WebBrowserZoomLabel, which is built from it, e.g.
        /// "125%" gives "Zoom (125%)".
        /// </summary>
        public string WebBrowserZoom
        {
            get { return m_WebBrowserZoom; }
            internal set
            {
                if (value != m_WebBrowserZoom)
                {
                    m_WebBrowserZoom = value;
                    RaisePropertyChanged("WebBrowserZoom");
                    RaisePropertyChanged("WebBrowserZoomLabel");
                }
            }
        }

        public string WebBrowserZoomLabel
        {
            get { return "Zoom (" + WebBrowserZoom + ")"; }
        }

        /// <summary>
        /// Set by the hosting view. BrowseBack and BrowseForward use it without a null check, so
        /// callers gate them with CanBrowseBack and CanBrowseForward.
        /// </summary>
        internal CefSharp.WinForms.ChromiumWebBrowser ActiveBrowser { get; set; }

        /// <summary>
        /// The context must be non-null, since its XmlConfig, graphic servers and factory are used
        /// throughout construction. scriptingExtensions is optional.
        /// </summary>
        public NavigationViewModel(IApplicationContext context, List<IVideoDevice> videoDevice, System.Collections.Generic.IEnumerable<IScriptingExtension> scriptingExtensions = null)
        {
            Log.WriteInfo("MainWindowViewModel constructor");

            ApplicationContext = context;

            AppConfig = new AppConfiguration(ApplicationContext.XmlConfig);

            ProductionViewModel = new ProductionViewModel(ApplicationContext);
            // Keeps the call-up panel's display name in sync with the rundown item whose code is
            // entered.
            ProductionViewModel.CallUpCodePanelViewModel.PropertyChanged += CallUpCodePanelViewModelPropertyChanged;

            // The rundown view model wraps m_rundown and receives the button visibility map read
            // from configuration.
            Rundown = new BucketBoxViewModel("Rundown", m_rundown)
            {
                RundownButtonState = GetButtonsConfiguration()
            };

            Templates = new TemplatesViewModel(m_templates);

            // Instantiate PlayerViewModel
            PlayerViewModel = new PlayerViewModel(videoDevice);

            // Instantiate NavigationController
            NavigationController = new WpfNavigationController();
            NavigationController.NavigationCompleted += NavigationControllerNavigationCompleted;
            NavigationController.HtmlDocumentRequested += NavigationControllerHtmlDocumentRequested;
            NavigationController.ScriptInvoked += NavigationControllerScriptInvoked;
            NavigationController.CanInvokeScriptEvent += NavigationControllerCanInvokeScript;

            // Lets handle events controller, for UI updates.
            m_rundown.CollectionChanged += RundownCollectionChanged;
            m_rundown.FormDataChanged += RundownFormDataChanged;

            // Any change to the server list re-runs destination assignment over the whole rundown.
            ApplicationContext.GetGraphicServers().CollectionChanged += GraphicServersCollectionChanged;

            if (scriptingExtensions != null)
                ObjectForScripting = new ScriptingExtensionDispatcher(scriptingExtensions);

            // Created here but only started and stopped by the playback loop.
            m_rundownTimer = new System.Windows.Threading.DispatcherTimer();
            m_rundownTimer.Tick += TimerTick;
            m_rundownTimer.Interval = TimeSpan.FromMilliseconds(1);
            m_rundownStopwatch = new Stopwatch();
            m_rundownCurrentStopwatch = new Stopwatch();
            m_isRundownLoopPlayMode = false;

            // Create navigations
            Navigations = new Dictionary<IWpfNavigation, string>();

            // Each navigation element must have a component attribute. If it is missing, the
            // dereference throws, and the outer catch logs the element and moves on to the next
            // one.
            foreach (var xNavigation in ApplicationContext.XmlConfig.Root.XPathSelectElements("navigations/navigation"))
            {
                try
                {
                    var comp = xNavigation.Attribute("component").Value;
                    var label = comp;
                    // The label attribute is optional; when it is missing, the component name is
                    // used as the label.
                    try
                    {
                        label = xNavigation.Attribute("label").Value;
                    }
                    catch (Exception)
                    {
                    }

                    // Instantiate navigation plugin.
                    var navigation = ApplicationContext.Factory.CreateComponent<IWpfNavigation>(comp);
                    
                    ApplicationContext.Factory.RegisterSingleton<IWpfNavigation>(navigation);
                    if (navigation != null)
                    {
                        // Using the indexer means a plugin instance returned twice keeps only its
                        // last label instead of throwing.
                        Navigations[navigation] = label;
                    }
                    else
                        Log.WriteWarning("ReadConfig: component {0} not found", comp);
                }
                catch (Exception ex)
                {
                    Log.WriteError("ReadConfig reading navigation {0}, exception '{1}'", xNavigation.ToString(), ex);
                }
            }

            // With no configured navigations, no active navigation is set and nothing is attached.
            if (Navigations.Count > 0)
            {
                ActiveNavigation = Navigations.First().Key;

                foreach (var pair in Navigations)
                {
                    try
                    {
                        // Failures are logged for each plugin, so one plugin that fails to attach
                        // does not stop the others.
                        NavigationController.AttachNavigation(pair.Key);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteError("NavigationViewModel error with navigation {0}, exception {1}", pair.ToString(), ex);
                    }
                }
            }
        }
        #endregion Defualt Constructor

        #region HTML Navigation and Scripting event mangamente

        private void NavigationControllerHtmlDocumentRequested(object sender, WpfHtmlNavigationHtmlDocumentRequestedEventArgs e)
        {
            HtmlDocumentRequested?.Invoke(sender, e);
        }

        /// <summary>
        /// The work is marshalled onto the UI thread because it touches bound collections and
        /// properties. CommandManager is asked to requery command states first.
        /// </summary>
        private void NavigationControllerNavigationCompleted(object sender, WpfHtmlNavigationCompletedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                CommandManager.InvalidateRequerySuggested();

                var currentNavigation = HtmlNavigation?.Trim();
                var newNavigation = e.HtmlNavigation.Trim();

                if (e.Templates != null)
                {
                    // Templates are rebuilt when the trimmed URL changes, or when the template
                    // bucket is empty but the event brings templates. For example, reaching the
                    // same URL with three templates already listed keeps them as they are.
                    if (currentNavigation != newNavigation || (Templates.Bucket.Count == 0 && e.Templates.Count > 0))
                    {
                        Templates.Bucket.Clear();
                        foreach (var template in e.Templates)
                        {
                            try
                            {
                                // Clones are added rather than the event's own objects. A template
                                // that fails to clone or add is skipped silently, so the others
                                // still load.
                                var t = (Graphic) template.Clone();
                                ApplicationContext.AddToBucket(t, "Templates");
                            }
                            catch (Exception)
                            {
                            }
                        }

                        UpdateAvailableServers(m_templates);
                    }
                }

                // A new URL triggers a load and skips the reload. The same URL is reloaded, with
                // ForceRefresh choosing the cache-clearing variant.
                if (!String.Equals(currentNavigation, newNavigation, StringComparison.InvariantCulture))
                {
                    NavigateTo(newNavigation);
                    return;
                }

                if (e.ForceRefresh)
                    Reload(true);
                else
                    Reload();
            });
        }

        private void NavigationControllerCanInvokeScript(object sender, WpfHtmlNavigationCanInvokeScriptEventArgs e)
        {
            CanInvokeScript?.Invoke(sender, e);
        }

        private void NavigationControllerScriptInvoked(object sender, WpfHtmlNavigationScriptInvokedEventArgs e)
        {
            ScriptInvoked?.Invoke(sender, e);
        }

        #endregion HTML Navigation and Scripting event mangamente

        #region Rundown event related method
        /// <summary>
        /// Every add, remove, move or reset counts as an edit and recomputes the total duration;
        /// only added items get destinations assigned.
        /// </summary>
        private void RundownCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            m_rundownIsModified = true;
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                UpdateAvailableServers(e.NewItems.Cast<Graphic>());
            }

            UpdateRundownDuration();
        }

        private void RundownFormDataChanged(object sender, PropertyChangedEventArgs e)
        {
            // IsIn, RundownJump and AvailableDestination are set by playback and server
            // assignment, so changes to them do not count as user edits.
            if (e.PropertyName != "IsIn" && e.PropertyName != "RundownJump" && e.PropertyName != "AvailableDestination")
                m_rundownIsModified = true;

            if (e.PropertyName == "Duration")
                UpdateRundownDuration();
        }

        private void GraphicServersCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateAvailableServers();
        }

        /// <summary>
        /// When the entered call-up code matches a rundown item, the panel shows a name built from
        /// that item; otherwise it shows "...".
        /// </summary>
        private void CallUpCodePanelViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CallUpCode")
            {
                var targetGraphic = Rundown.Bucket.FirstOrDefault(g => g.CallUpCode == ProductionViewModel.CallUpCodePanelViewModel.CallUpCode);

                if (targetGraphic != null)
                {
                    var graphicName = "";
                    // For Name "Score", Description "Home" and TemplateId "T1", the result is
                    // "Score [ Home ] [ T: T1 ]". The template part is left out when it equals the
                    // description.
                    if (!String.IsNullOrWhiteSpace(targetGraphic.Name))
                        graphicName = targetGraphic.Name + " ";
                    if (!String.IsNullOrWhiteSpace(targetGraphic.Description))
                        graphicName = graphicName + "[ " + targetGraphic.Description + " ] ";
                    if (!String.IsNullOrWhiteSpace(targetGraphic.TemplateId) && targetGraphic.TemplateId != targetGraphic.Description)
                        graphicName = graphicName + "[ T: " + targetGraphic.TemplateId + " ]";

                    ProductionViewModel.CallUpCodePanelViewModel.Name = graphicName;
                }
                else
                {
                    ProductionViewModel.CallUpCodePanelViewModel.Name = "...";
                }
            }
        }

        #endregion Rundown event related method
        #region Private mehtod declaration

        /// <summary>
        /// Sums the integer millisecond durations and converts them to seconds, e.g. 2500 + 1500
        /// gives 4.0.
        /// </summary>
        private void UpdateRundownDuration()
        {
            int duration_ms = 0;
            foreach (var graphic in m_rundown)
                duration_ms += graphic.Duration;
            RundownDuration = duration_ms / 1000.0f;
        }

        /// <summary>
        /// Only items without a call-up code receive a generated one, so existing codes from a
        /// loaded file are kept.
        /// </summary>
        private void UpdateRundownCallupCode()
        {
            foreach(var g in Rundown.Bucket)
            {
                g.CallUpCode = g.CallUpCode ?? Rundown.CheckAndGenerateCallUpCode(g, 1000);
            }
        }

        /// <summary>
        /// With no argument, it processes the whole rundown; otherwise only the given graphics.
        /// Only servers of service type PROD are offered as destinations.
        /// </summary>
        private void UpdateAvailableServers(IEnumerable<Graphic> addedGraphics = null)
        {
            // Only servers with the PROD service type count as destinations.
            var servers = ApplicationContext.GetGraphicServers()
                .Where(server => server.Service == GraphicServer.ServiceType.PROD)
                .Select(server => server.Name)
                .ToList();

            foreach (Graphic g in addedGraphics ?? m_rundown)
            {
                g.AvailableDestination = servers;
                // A graphic with no destination list defaults to "All".
                if (g.Destination == null)
                {
                    g.Destination = new List<string>();
                    g.Destination.Add("All");
                }

                // "All" is expanded by adding every available server not already listed, while
                // "All" itself stays. For example, with servers A and B, ["All", "A"] becomes
                // ["All", "A", "B"]. Entries are only added here, never removed.
                if (g.Destination.Contains("All"))
                {
                    foreach (string server in g.AvailableDestination)
                    if (!g.Destination.Contains(server))
                            g.Destination.Add(server);
                }
            }
        }

        /// <summary>
        /// Starts with gfx_Preview and gfx_Name visible, then applies the first rundownButtons
        /// element found anywhere in the configuration.
        /// </summary>
        private DrWPF.Windows.Data.ObservableDictionary<string, bool> GetButtonsConfiguration()
        {
            var buttonsConfiguration = new DrWPF.Windows.Data.ObservableDictionary<string, bool>()
            {
                ["gfx_Preview"]       = true,
                ["gfx_Name"]          = true
            };
            var xRundownButtons = ApplicationContext.XmlConfig.Descendants("rundownButtons").FirstOrDefault();
            if (xRundownButtons != null)
            {
                foreach (var button in xRundownButtons.Elements())
                {
                    // Each child needs key and visible attributes. A missing attribute throws and
                    // that child is skipped, and a visible value that does not parse as a boolean
                    // is ignored, so the default or an earlier entry stands. For example,
                    // key="gfx_Name" visible="false" hides the name button.
                    try
                    {
                        var key = button.Attribute("key").Value;
                        bool visible;
                        if (bool.TryParse(button.Attribute("visible").Value, out visible))
                            buttonsConfiguration[key] = visible;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return buttonsConfiguration;
        }

        #endregion Private mehtod declaration

        #region WebBrowser
        /// <summary>
        /// Converts the whole-run stopwatch into a pass count and a position within the current
        /// pass. For example, with a 10 s rundown and 25 s elapsed, the play number is ceil(2.5) =
        /// 3 and the position is 25 - 10 * 2 = 5 s. The final clamp keeps the position from going
        /// negative.
        /// </summary>
        void TimerTick(object sender, EventArgs e)
        {
            RundownPlayElapsed = m_rundownStopwatch.Elapsed.TotalSeconds;
            RundownCurrentItemPlayElapsed = m_rundownCurrentStopwatch.Elapsed.TotalSeconds;

            RundownNumberOfPlay = (int)Math.Ceiling(RundownPlayElapsed / RundownDuration);
            RundownPlayElapsed -= RundownDuration * (RundownNumberOfPlay - 1);

            if (RundownPlayElapsed < 0)
                RundownPlayElapsed = 0;
        }
        
        /// <summary>
        /// Requires ActiveBrowser to be set; see CanBrowseBack.
        /// </summary>
        public void BrowseBack()
        {
            ActiveBrowser.GetBrowser().GoBack();
        }

        public void BrowseForward()
        {
            ActiveBrowser.GetBrowser().GoForward();
        }

        public bool CanBrowseBack()
        {
            return ActiveBrowser != null && ActiveBrowser.CanGoBack;
        }

        public bool CanBrowseForward()
        {
            return ActiveBrowser != null && ActiveBrowser.CanGoForward;
        }

        #endregion WebBrowser

        #region Bucket change methods

        /// <summary>
        /// A null name maps to the rundown; any name other than "Rundown" or "Templates" returns
        /// null.
        /// </summary>
        public Bucket GetBucket(string name)
        {
            if(name == "Rundown" || name == null)
                return Rundown.Bucket;
            if(name == "Templates")
                return Templates.Bucket;
            return null;
        }
        #endregion

        #region Rundown Bucket buttons method implementation
        /// <summary>
        /// Acts only when exactly one item is selected. The jump flag moves from the previous item
        /// to the selected one, and because the playback loop seeks RundownCurrentItem when it
        /// starts, play then begins from this item.
        /// </summary>
        public void RundownJump()
        {
            if (SelectedItems.Count == 1)
            {
                if (RundownCurrentItem != null)
                    RundownCurrentItem.RundownJump = false;
                RundownCurrentItem = SelectedItems[0] as Graphic;
                RundownCurrentItem.RundownJump = true;
            }
        }
        #endregion

        #region Rundown Methods implementation
        /// <summary>
        /// Initialize rundown and save it in memory
        /// </summary>
        public void RundownNew()
        {
            // Yes saves first; if m_filePath is still null afterwards, Save As was cancelled and
            // nothing is cleared.
            if (m_rundownIsModified)
            {
                MessageBoxResult result = MessageBox.Show("Save current rundown before starting a new one?", "Confirm", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                if (result == MessageBoxResult.Cancel)
                    return;
                if (result == MessageBoxResult.Yes)
                {
                    RundownSave();
                    if (m_filePath == null) /* save operation aborted */
                        return;
                }
            }

            m_filePath = null;
            // Clear raises CollectionChanged, which sets the modified flag, so the flag has to be
            // reset after the clear and not before it.
            m_rundown.Clear();
            m_rundownIsModified = false;
            RundownFileName = "Rundown";
        }

        /// <summary>
        /// Open from file a rundown
        /// </summary>
        public void RundownOpen()
        {
            if (m_rundownIsModified)
            {
                MessageBoxResult result = MessageBox.Show("Save current rundown before opening?", "Confirm", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                if (result == MessageBoxResult.Cancel)
                    return;
                if (result == MessageBoxResult.Yes)
                {
                    RundownSave();
                    if (m_filePath == null) /* save operation aborted */
                        return;
                }
            }

            var openFileDialog = new OpenFileDialog
            {
                Title = "Select a rundown to open",
                DefaultExt = "xml",
                Filter = "Magma Rundown|*.xml|All Files|*.*"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                  
                FileStream stream = null;
                try
                {
                    // The file is deserialized before anything is swapped, so a read or parse
                    // failure is only logged and the current rundown stays in place.
                    stream = new FileInfo(openFileDialog.FileName).OpenRead();


                    var newRundown = Serialization.Create<Bucket>(stream);
                    // The handlers move to the new bucket so edits keep marking it modified and
                    // updating its duration.
                    m_rundown.CollectionChanged -= RundownCollectionChanged;
                    m_rundown.FormDataChanged -= RundownFormDataChanged;
                    m_rundown = newRundown;
                    m_rundown.CollectionChanged += RundownCollectionChanged;
                    m_rundown.FormDataChanged += RundownFormDataChanged;
                    // Points the rundown view model at the new bucket so the view shows it.
                    Rundown.Bucket = m_rundown;
                 
                    m_filePath = openFileDialog.FileName;

                    m_rundownIsModified = false;

                    var fInfo = new FileInfo(m_filePath);
                    // Strips the extension for display, e.g. "show.xml" becomes "show".
                    RundownFileName = fInfo.Name.Substring(0, fInfo.Name.Length - fInfo.Extension.Length);

                    // Destinations, total duration and missing call-up codes are refreshed for the
                    // loaded items, since none of the handlers ran while it was being
                    // deserialized.
                    UpdateAvailableServers();
                    UpdateRundownDuration();
                    UpdateRundownCallupCode();
                }
                catch (Exception e)
                {
                    Log.WriteError("OpenExecuted exception:\n{0}", e);
                }
                // The stream is closed whether or not deserialization succeeded.
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// Save rundown on file.
        /// </summary>
        public void RundownSave()
        {
            // With no file yet, it goes through Save As, which sets the path and calls back into
            // this method.
            if (m_filePath == null)
            {
                RundownSaveAs();
                return;
            }

            try
            {
              
                // Serializing into memory first means the target file is created only after
                // serialization has succeeded, so a serialization error leaves an existing file
                // untouched.
                using (var st = new MemoryStream())
                {
                    Serialization.Serialize<Bucket>(m_rundown, st);
                    FileInfo fInfo = new FileInfo(m_filePath);

                    // FileInfo.Create overwrites any existing file at the path.
                    using (var wfile = fInfo.Create())
                    {
                        st.WriteTo(wfile);
                    }

                    m_rundownIsModified = false;
                    RundownFileName = fInfo.Name.Substring(0, fInfo.Name.Length - fInfo.Extension.Length);
                }
            }
            catch (Exception e)
            {
                // On failure the error is logged and shown, and the modified flag is left set.
                string text = String.Format("SaveExecuted exception:\n{0}", e);
                Log.WriteError(text);
                MessageBox.Show(text, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Save rundown to file.
        /// </summary>
        public void RundownSaveAs()
        {
            var saveFileDialog = new SaveFileDialog
            {
                Title = "Save rundown",
                DefaultExt = "xml",
                Filter = "Magma Rundown|*.xml|All Files|*.*"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                // The path is assigned before saving, so later plain saves go to this file.
                m_filePath = saveFileDialog.FileName;
                RundownSave();
            }
        }

        /// <summary>
        /// Tell to view the rundown was updated.
        /// </summary>
        public void RundownUpdated()
        {
            // Notifies bindings under the name RundownRefresh, which has no backing property here.
            RaisePropertyChanged("RundownRefresh");
        }

        /// <summary>
        /// Returns false when the user cancels or cancels the Save As dialog, and true after the
        /// rundown has been cleared.
        /// </summary>
        public bool RundownClose()
        {
            if (m_rundownIsModified)
            {
                MessageBoxResult result = MessageBox.Show("Save current rundown before closing?", "Confirm", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                if (result == MessageBoxResult.Cancel)
                    return false;
                if (result == MessageBoxResult.Yes)
                {
                    RundownSave();
                    if (m_filePath == null) /* save operation aborted */
                        return false;
                }
            }

            m_filePath = null;
            m_rundown.Clear();
            m_rundownIsModified = false;
            RundownFileName = "Rundown";
            return true;
        }

        /// <summary>
        /// The loop runs on a thread-pool thread, and every change to graphic flags and bound state
        /// is pushed through the UI dispatcher. Stopping works through the token: cancellation cuts
        /// the current item's wait short, and the loop exits before its next item.
        /// </summary>
        async Task StartRundownDaemon()
        {
            m_tokenSource = new CancellationTokenSource();
            var token = m_tokenSource.Token;

            await Task.Run(() =>
            {
                var dispatcher = Application.Current.Dispatcher;

                m_rundownStopwatch.Restart();
                m_rundownTimer.Start();

                // Positions the enumerator on the first item, then advances it to
                // RundownCurrentItem when one is set, for example after RundownJump. If that item
                // is no longer in the rundown, it starts again from the first item.
                var enumerator = m_rundown.GetEnumerator();

                enumerator.MoveNext();
                if (RundownCurrentItem != null)
                    while (enumerator.Current != RundownCurrentItem)
                        if (!enumerator.MoveNext())
                        {
                            enumerator = m_rundown.GetEnumerator();
                            enumerator.MoveNext();
                            break;
                        }

                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        // in case RundownCurrentItem is removed from rundown before stop (while is playing)
                        if (RundownCurrentItem != null && RundownCurrentItem.IsIn)
                        {
                            dispatcher.Invoke(() => RundownCurrentItem.IsIn = false);
                            //continue playback with next graphic or close it if it was the last one
                            if (!enumerator.MoveNext())
                            {
                                // At the end of the list playback stops, unless loop mode is on,
                                // in which case it restarts from the first item.
                                if (!IsRundownLoopPlayMode)
                                    break;
                                enumerator = m_rundown.GetEnumerator();
                                enumerator.MoveNext();
                            }
                        }

                        // The jump marker moves to the item about to play, and the
                        // RundownCurrentItem setter clears IsIn on the previous item.
                        dispatcher.Invoke(() =>
                        {
                            if (RundownCurrentItem != null && RundownCurrentItem.RundownJump)
                                RundownCurrentItem.RundownJump = false;
                            RundownCurrentItem = enumerator.Current;
                            RundownCurrentItem.RundownJump = true;
                        });
                        m_rundownCurrentStopwatch.Restart();
                        dispatcher.Invoke(() => RundownCurrentItem.IsIn = true);
                        
                        // Items shorter than 40 ms are still marked in and waited on, but are not
                        // sent on air.
                        if (RundownCurrentItem.Duration >= 40)
                        {
                            ApplicationContext.SendOnAir(RundownCurrentItem);
                        }
                        
                        try
                        {
                            // Waits for the item's Duration in milliseconds. Cancellation surfaces
                            // as an exception from Wait and is swallowed, so a stop takes effect
                            // at once instead of after the item's full duration.
                            Task.Delay(RundownCurrentItem.Duration, token).Wait();
                        }
                        catch(Exception){}

                        // Switching play mode off while an item is waiting also ends the loop
                        // through the same token.
                        if (!IsRundownPlayMode)
                            m_tokenSource.Cancel();
                        m_rundownCurrentStopwatch.Stop();
                    }
                }
                catch (Exception){}

                // reset even when rundown play is aborted
                if (RundownCurrentItem != null)
                {
                    dispatcher.Invoke(() =>
                    {
                        RundownCurrentItem.IsIn = false;
                        RundownCurrentItem.RundownJump = false;
                    });
                    RundownCurrentItem = null;
                }

                m_rundownCurrentStopwatch.Stop();

                m_rundownStopwatch.Stop();
                m_rundownTimer.Stop();
                
                // When playback ended on its own, play mode is still true, so this assignment runs
                // the setter's cancel branch; after a user stop it is already false and nothing is
                // raised.
                dispatcher.Invoke(() => IsRundownPlayMode = false);
                RundownPlayElapsed = 0;
                RundownCurrentItemPlayElapsed = 0;
                RundownNumberOfPlay = 0;
            }, token);
            // Cleared only after the task finishes, so IsRundownPlayMode can still cancel the
            // running loop until then.
            m_tokenSource = null;
        }
        #endregion Rundown Method implementation

        /// <summary>
        /// With no subscriber nothing changes. Otherwise the handler's reported level becomes the
        /// label, e.g. 125 gives "125%". ZoomDecrease and ZoomDefault follow the same pattern.
        /// </summary>
        public void ZoomIncrease()
        {
            if (IncreaseZoomEvent != null)
            {
                WebBrowserZoomChangedArgs args = new WebBrowserZoomChangedArgs();
                IncreaseZoomEvent(null, args);

                this.WebBrowserZoom = args.ZoomLevel.ToString() + "%";
            }
        }

        public void ZoomDecrease()
        {
            if (DecreaseZoomEvent != null)
            {
                WebBrowserZoomChangedArgs args = new WebBrowserZoomChangedArgs();
                DecreaseZoomEvent(null, args);

                this.WebBrowserZoom = args.ZoomLevel.ToString() + "%";
            }
        }

        public void ZoomDefault()
        {
            if (DefaultZoomEvent != null)
            {
                WebBrowserZoomChangedArgs args = new WebBrowserZoomChangedArgs();
                DefaultZoomEvent(null, args);

                this.WebBrowserZoom = args.ZoomLevel.ToString() + "%";
            }
        }

        /// <summary>
        /// Replaces the selection with just this graphic, reusing the existing list when there is
        /// one, and notifies so the view updates its selection.
        /// </summary>
        public void SelectSingleRundownItem(Graphic graphic)
        {
            if (m_selecteItems == null)
                m_selecteItems = new ArrayList();
            else 
                m_selecteItems.Clear();

            m_selecteItems.Add(graphic);
            RaisePropertyChanged("SelectedItems");
        }
    }
}
