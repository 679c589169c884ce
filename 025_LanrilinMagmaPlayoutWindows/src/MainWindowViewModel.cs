using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Common.Timecode;
using Lanrilin.Magma.Playout.Controls;
using Lanrilin.Magma.Playout.Controls.BucketBox;
using Lanrilin.Magma.Playout.Controls.Navigation;
using Lanrilin.Magma.Playout.Controls.Production;
using Lanrilin.Magma.Playout.Controls.ServerData;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Lanrilin.Magma.Playout.Core.Helpers;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Magma.Playout.Core.Scripting;
using Lanrilin.Magma.Playout.Core.VideoDevices;
using Lanrilin.Magma.Playout.Devices;
using Lanrilin.Magma.Playout.Devices.Entities;
using Lanrilin.Magma.Playout.Devices.Interfaces;
using MvvmFoundation.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using System.Xml.XPath;



namespace Lanrilin.Magma.Playout.Windows
{
    public class MainWindowViewModel : ObservableObject, IDisposable
    {
        private const string LOCAL_STORAGE_KEY_SYNC_OFFSET = "VideoSyncOffset";

        #region Fields
        // ViewModel Properties
        private string m_StatusText;
        private string m_StatusTextPush;
        private string m_StatusTextTimeout;
        private string m_StatusTextJogShuttle;
        private bool m_backgroundLayerEnabled;
        private Graphic m_lastGraphicOnAir;
        // Other stuff
        private IApplicationContext m_appContext;
        private List<GraphicServer.EngineType> m_engines;
        private List<GraphicServer.ServiceType> m_services;
        private List<string> m_languages;
        private List<IVideoDevice> m_videoDevices;
        private IJogShuttle _jogShuttle;
        private Dictionary<JogShuttleButton, JogShuttleCommandMapping> _jogShuttleCommands;
        #endregion

        #region Public Properties

        public string StatusText
        {
            get
            {
                return m_StatusText;
            }


            set
            {
                // The property change is raised only when the text actually differs.
                if (value != m_StatusText)
                {
                    m_StatusText = value;
                    RaisePropertyChanged("StatusText");
                }
            }
        }

        public string StatusTextPush
        {
            get
            {
                return m_StatusTextPush;
            }


            set
            {
                // Logging and change notification happen only on a real change, so repeated
                // identical messages are not logged.
                if (value != m_StatusTextPush)
                {
                    m_StatusTextPush = value;
                    Log.WriteInfo("StatusTextPush = " + value);
                    RaisePropertyChanged("StatusTextPush");
                }
            }
        }

        public string StatusTextTimeout
        {
            get
            {
                return m_StatusTextTimeout;
            }


            set
            {
                if (value != m_StatusTextTimeout)
                {
                    m_StatusTextTimeout = value;
                    Log.WriteInfo("StatusTextTimeout = " + value);
                    RaisePropertyChanged("StatusTextTimeout");
                }
            }
        }

        public string StatusTextJogShuttle
        {
            get
            {
                return m_StatusTextJogShuttle;
            }


            set
            {
                if (value != m_StatusTextJogShuttle)
                {
                    m_StatusTextJogShuttle = value;
                    Log.WriteInfo("StatusTextJogShuttle = " + value);
                    RaisePropertyChanged("StatusTextJogShuttle");
                }
            }
        }

        /// <summary>
        /// Gets or sets a boolean that indicates if the BackgroundLayer is enabled or not.
        /// </summary>
        public bool BackgroundLayerEnabled
        {
            get { return m_backgroundLayerEnabled; }
            set
            {
                if (m_backgroundLayerEnabled == value)
                {
                    return;
                }

                m_backgroundLayerEnabled = value;
                RaisePropertyChanged("BackgroundLayerEnabled");
            }
        }

        /// <summary>
        /// Gets the view model for the <see cref="NavigationView"/>.
        /// </summary>
        public NavigationViewModel NavigationViewModel { get; private set; }

        public ObservableCollection<GraphicServer> GraphicServers { get; private set; }

        /// <summary>
        /// Gets or sets the last <see cref="Graphic"/> on air.
        /// </summary>
        public Graphic LastGraphicOnAir
        {
            get { return m_lastGraphicOnAir; }
            set
            {
                if (value != m_lastGraphicOnAir)
                {
                    m_lastGraphicOnAir = value;

                    // Dispatcher.Invoke lets the setter run from any thread. It blocks the caller
                    // until the navigation panel has been updated on the UI thread.
                    Application.Current.Dispatcher.Invoke(delegate
                    {
                        if (m_lastGraphicOnAir != null)
                        {
                            string s = "";
                            if (!string.IsNullOrWhiteSpace(m_lastGraphicOnAir.Name))
                            {
                                s = m_lastGraphicOnAir.Name + " ";
                            }

                            if (!string.IsNullOrWhiteSpace(m_lastGraphicOnAir.Description))
                            {
                                s = s + "[ " + m_lastGraphicOnAir.Description + " ] ";
                            }

                            // The template ID is left out when it equals the description, so the
                            // same text is not shown twice. Example: Name "Score", Description
                            // "Home", TemplateId "T1" gives "Score [ Home ] [ T: T1 ]".
                            if (!string.IsNullOrWhiteSpace(m_lastGraphicOnAir.TemplateId) && m_lastGraphicOnAir.TemplateId != m_lastGraphicOnAir.Description)
                            {
                                s = s + "[ T: " + m_lastGraphicOnAir.TemplateId + " ]";
                            }

                            NavigationViewModel.LastGraphicTemplateOnAir = s;
                            // The call-up code is copied as is, so null reaches the panel
                            // unchanged.
                            NavigationViewModel.LastGraphicCallUpCodeOnAir = m_lastGraphicOnAir.CallUpCode;
                        }
                        else
                        {
                            NavigationViewModel.LastGraphicTemplateOnAir = "...";
                            NavigationViewModel.LastGraphicCallUpCodeOnAir = "----";
                        }
                    });
                }
            }
        }

        public AppConfiguration AppConfig { get; private set; }

        #endregion

        #region Constructor
        public MainWindowViewModel(IApplicationContext appContext)
        {
            Log.WriteInfo("MainWindowViewModel constructor");

            m_appContext = appContext;
            // The view model is registered before config reading and navigation setup, so code
            // reached from those steps can find it through the application context.
            ApplicationLifecycle.ApplicationContext.MainWindowViewModel = this;

            // Get engine & service types
            m_services = Enum.GetValues(typeof(GraphicServer.ServiceType)).Cast<GraphicServer.ServiceType>().ToList();

            // Read Config
            ReadConfig();

            // ReadConfig has already filled servers, engines, languages, video devices and layer
            // configuration. NavigationViewModel below receives m_videoDevices, and the
            // LayerChannelManager logging reads state loaded by ReadConfig, so this order must
            // hold.
            AppConfig = new AppConfiguration(m_appContext.XmlConfig);

            // Create Navigation View
            NavigationViewModel = new NavigationViewModel(m_appContext, m_videoDevices, ApplicationLifecycle.Factory.DiscoverSingletons<IScriptingExtension>());
            // The comparison ignores case. Any value other than "true", including the default,
            // gives false.
            NavigationViewModel.IsRundownAddMode = string.Compare(m_appContext.Config.Get("isRundownAddMode", "false").Value, "true", true) == 0;

            // The XPath comparison is true only when the attribute exists and equals 'true'. A
            // missing element or attribute leaves the background layer off.
            BackgroundLayerEnabled = (bool)m_appContext.XmlConfig.Root.XPathEvaluate("backgroundlayer/@enabled = 'true'");
            // These three are negated. Each feature stays on unless the attribute equals 'false'
            // exactly, so a missing element means enabled.
            NavigationViewModel.IsCallUpCodeEnabled = !(bool)m_appContext.XmlConfig.Root.XPathEvaluate("callupcode/@enabled = 'false'");
            NavigationViewModel.RundownPlaybackEnabled = !(bool)m_appContext.XmlConfig.Root.XPathEvaluate("rundownplayback/@enabled = 'false'");
            NavigationViewModel.RundownServerListEnabled = !(bool)m_appContext.XmlConfig.Root.XPathEvaluate("serverlist/@enabled = 'false'");


            // Log some infos
            var navigationMode = LayerChannelManager.DiscoveryModeEnabled ? "Discovery" : "Static";
            Log.WriteInfo($"On Air Panel mode: {navigationMode}");
            if (!LayerChannelManager.DiscoveryModeEnabled)
            {
                Log.WriteInfo($"ProductionWorkflow: {LayerChannelManager.ProductionWorkflow}");
            }


            // Start navigation controller
            NavigationViewModel.NavigationController.Start();

            // Start JogShuttle
            StartJogShuttle();

            // Preparo i metodi per eseguire gli override
            foreach (IPlugin aPlugin in ApplicationLifecycle.Factory.DiscoverSingletons<Lanrilin.Magma.Playout.Core.Plugins.IPlugin>())
            {
                // Each plugin is searched by reflection for public methods named
                // SendCommandToAnchor and LoadTransform. A found method must match the delegate
                // signature, otherwise CreateDelegate throws and construction stops.
                var type = (aPlugin?.GetType());
                if (type != null)
                {
                    var _overridableMethodInfo = type.GetMethod("SendCommandToAnchor");
                    if (_overridableMethodInfo != null)
                    {
                        // Delegates are combined, so every plugin exposing the method is called,
                        // in discovery order.
                        _sendCommandToAnchor += (DelegateSendCommandToAnchor)Delegate.CreateDelegate(typeof(DelegateSendCommandToAnchor), aPlugin, _overridableMethodInfo);
                    }

                    _overridableMethodInfo = type.GetMethod("LoadTransform");
                    if (_overridableMethodInfo != null)
                    {
                        _loadTransform += (DelegateLoadTransform)Delegate.CreateDelegate(typeof(DelegateLoadTransform), aPlugin, _overridableMethodInfo);
                    }

                }
            }
        }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            // Each server is disposed before the collection is cleared. The jog shuttle is stopped
            // last.
            foreach (var graphicServer in GraphicServers)
            {
                graphicServer.Dispose();
            }
            GraphicServers.Clear();

            // Stop JogShuttle
            StopJogShuttle();
        }
        #endregion

        #region Manually added RountedCommand
        /// <summary>
        /// Called when the Exit command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void ExitExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The window closes only when CloseExecuted marks the event handled, which happens
            // when RundownClose returns true. Otherwise the exit is cancelled.
            CloseExecuted(sender, e);
            if (e.Handled == true)
            {
                Application.Current.MainWindow.Close();
            }
        }

        /// <summary>
        /// Called when the About command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void AboutExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            new AboutBox().ShowDialog();
        }

        /// <summary>
        /// Called when the TogglePlayerPanel command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void TogglePlayerPanelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindowView).m_navigationView.TogglePlayerPanel();
        }

        /// <summary>
        /// Called when the ToggleProductionPanel command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void ToggleProductionPanelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindowView).m_navigationView.ToggleProductionPanel();
        }

        /// <summary>
        /// Called when the ToggleRundownPanel command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void ToggleRundownPanelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindowView).m_navigationView.ToggleRundownPanel();
        }

        /// <summary>
        /// Called when the ToggleTemplatesPanel command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void ToggleTemplatesPanelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindowView).m_navigationView.ToggleTemplatesPanel();
        }

        /// <summary>
        /// Called when the Reload command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void ForceReloadExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel?.Reload(true);
        }

        /// <summary>
        /// Called when the OnAir command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void OnAirExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // A Graphic passed as parameter wins. Otherwise the first selected item is used, if it
            // is a Graphic. With neither, nothing happens.
            var graphic = e.Parameter as Graphic;
            if (graphic == null)
            {
                if (NavigationViewModel.SelectedItems?.Count > 0)
                {
                    graphic = NavigationViewModel.SelectedItems[0] as Graphic;
                }
            }

            if (graphic != null)
            {
                SendOnAir(graphic);
                // The production panel loads the graphic after the send, even when no server
                // received it.
                NavigationViewModel.ProductionViewModel.Load(graphic);
            }
        }

        /// <summary>
        /// Called when the Clear command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void ClearExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var layerViewModel = e.Parameter as LayerViewModel;
            FrameworkElement originElement = e.OriginalSource as FrameworkElement;
            string channel = null;
            // The channel label comes from the Tag of the element that raised the command. A null
            // Tag means no channel.
            if (originElement.Tag != null)
            {
                channel = originElement.Tag.ToString();
            }

            NavigationViewModel.ProductionViewModel.Clear(layerViewModel, channel);
            // FLEXY clears one layer and channel. FIRM clears the active graphic on
            // all channels and ignores the tag. Any other mode sends nothing, but the local clear
            // and the LastGraphicOnAir reset still happen.
            if(NavigationViewModel.ProductionViewModel.ProductionWorkflow == ProductionWorkflowMode.FLEXY)
            {
                SendGraphicServerCommand(GraphicServerCommand.Clear, sLayerLabel: layerViewModel?.Label, sChannelLabel: channel);
            }
            else if (NavigationViewModel.ProductionViewModel.ProductionWorkflow == ProductionWorkflowMode.FIRM)
            {
                SendGraphicServerCommand(GraphicServerCommand.ClearAll, sLayerLabel: layerViewModel?.Label);
            }
            // Setting null makes the navigation panel show "..." and "----".
            LastGraphicOnAir = null;
        }

        /// <summary>
        /// Called when the Clear Back command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void ClearBackExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            SendGraphicServerCommand(GraphicServerCommand.ClearBack);
            // ClearBack is sent with no layer or channel, and the last on-air graphic is forgotten
            // as well.
            LastGraphicOnAir = null;
        }

        /// <summary>
        /// Called when the Play command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void PlayExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var layerViewModel = e.Parameter as LayerViewModel;
            Graphic graphic = null;
            FrameworkElement originElement = e.OriginalSource as FrameworkElement;
            string channelLabel = null;
            if (originElement.Tag != null)
            {
                channelLabel = originElement.Tag.ToString();
            }

            // A LayerViewModel parameter means the graphic comes from that layer's preview or
            // program channel matching the tag. A placeholder holding only the layer label is used
            // when neither matches.
            if (layerViewModel == null)
            {
                graphic = e.Parameter as Graphic;
            }
            else
            {
                graphic = SelectGraphicByChannelLabel(layerViewModel.Layer, channelLabel);
                if (graphic == null)
                {
                    graphic = new Graphic
                              {
                                  Layer = layerViewModel.Label
                              };
                }
            }

            // The label sent comes from the LayerViewModel that Play returns, not from the
            // parameter. ProductionViewModel.Play also runs again inside SendGraphicServerCommand.
            layerViewModel = NavigationViewModel.ProductionViewModel.Play(graphic);
            SendGraphicServerCommand(GraphicServerCommand.Play, sLayerLabel: layerViewModel.Label, sChannelLabel: channelLabel);
        }

        /// <summary>
        /// Called when the Continue command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void ContinueExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var layerViewModel = e.Parameter as LayerViewModel;
            Graphic graphic = null;
            FrameworkElement originElement = e.OriginalSource as FrameworkElement;
            string channelLabel = null;
            if (originElement.Tag != null)
            {
                channelLabel = originElement.Tag.ToString();
            }

            if (layerViewModel == null)
            {
                graphic = e.Parameter as Graphic;
            }
            else
            {
                graphic = SelectGraphicByChannelLabel(layerViewModel.Layer, channelLabel);
                if (graphic == null)
                {
                    graphic = new Graphic
                              {
                                  Layer = layerViewModel.Label
                              };
                }
            }

            layerViewModel = NavigationViewModel.ProductionViewModel.Continue(graphic);
            // Continue sends the program channel label of the returned layer instead of the tag
            // label. That is null when the layer has no program channel.
            SendGraphicServerCommand(GraphicServerCommand.Continue, sLayerLabel: layerViewModel.Label, sChannelLabel: ReadProgramChannelLabelFrom(layerViewModel));
        }

        /// <summary>
        /// Called when the Stop command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void StopExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var layerViewModel = e.Parameter as LayerViewModel;
            Graphic graphic = null;
            FrameworkElement originElement = e.OriginalSource as FrameworkElement;
            string channelLabel = null;
            if (originElement.Tag != null)
            {
                channelLabel = originElement.Tag.ToString();
            }

            if (layerViewModel == null)
            {
                graphic = e.Parameter as Graphic;
            }
            else
            {
                graphic = SelectGraphicByChannelLabel(layerViewModel.Layer, channelLabel);
                if (graphic == null)
                {
                    graphic = new Graphic
                              {
                                  Layer = layerViewModel.Label
                              };
                }
            }

            layerViewModel = NavigationViewModel.ProductionViewModel.Stop(graphic);
            // As with Play, the production view model's Stop also runs again inside
            // SendGraphicServerCommand.
            SendGraphicServerCommand(GraphicServerCommand.Stop, sLayerLabel: layerViewModel.Label, sChannelLabel: channelLabel);
        }

        /// <summary>
        /// Called when the Background command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void BackgroundExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            SendGraphicServerCommand(GraphicServerCommand.Background);
        }

        /// <summary>
        /// Called when the ClearBackground command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void ClearBackgroundExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            SendGraphicServerCommand(GraphicServerCommand.ClearBackground);
        }

        /// <summary>
        /// Called when the EditorLoad command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void EditorLoadExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var graphic = e.Parameter as Graphic;
            if (graphic == null)
            {
                if (NavigationViewModel.SelectedItems?.Count > 0)
                {
                    graphic = NavigationViewModel.SelectedItems[0] as Graphic;
                }
            }

            if (graphic != null)
            {
                SendToEdit(graphic);
            }
        }

        /// <summary>
        /// Called when the EditorLoad command needs to determine if it can execute.
        /// Call CanExecute("EditorLoad", anObject) to execute manually this verification method
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void EditorLoadCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Editing is available only while the navigation view model reports an edit
            // navigation.
            e.CanExecute = NavigationViewModel.IsEditNavigationAvailable;
        }

        /// <summary>
        /// Called when the EditorClear command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void EditorClearExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            SendGraphicServerCommand(GraphicServerCommand.EditorClear);
        }

        /// <summary>
        /// Called when the EditorPlay command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void EditorPlayExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            SendGraphicServerCommand(GraphicServerCommand.EditorPlay);
        }

        /// <summary>
        /// Called when the EditorContinue command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void EditorContinueExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            SendGraphicServerCommand(GraphicServerCommand.EditorContinue);
        }

        /// <summary>
        /// Called when the EditorStop command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void EditorStopExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            SendGraphicServerCommand(GraphicServerCommand.EditorStop);
        }

        /// <summary>
        /// Called when the AddServer command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void AddServerExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            EditPanelGraphicServer SelectedServer = new EditPanelGraphicServer();

            ServerDialog myDialog = new ServerDialog(m_languages, m_engines, m_services, SelectedServer);

            // Shows message box.
            myDialog.Owner = Application.Current.MainWindow;
            myDialog.Title = "Add new server";
            if (myDialog.ShowDialog() == true)
            {
                // The server is added only when the dialog returns true. Cancel or close leaves
                // the list unchanged.
                GraphicServers.Add(SelectedServer.ToGraphicServer(false));
            }
        }

        /// <summary>
        /// Called when the EnableServer command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void EnableServerExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var graphicServer = e.Parameter as GraphicServer;
            if (graphicServer != null)
            {
                graphicServer.Enabled = true;
            }
        }

        /// <summary>
        /// Called when the EnableServer command needs to determine if it can execute.
        /// Call CanExecute("EnableServer", anObject) to execute manually this verification method
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void EnableServerCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var graphicServer = e.Parameter as GraphicServer;
            // A null parameter keeps the command available, so it can show without a specific
            // server. A server can only be enabled when it is currently disabled.
            e.CanExecute = graphicServer == null || !graphicServer.Enabled ? true : false;
        }

        /// <summary>
        /// Called when the DisableServer command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void DisableServerExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var graphicServer = e.Parameter as GraphicServer;
            if (graphicServer != null)
            {
                graphicServer.Enabled = false;
            }
        }

        /// <summary>
        /// Called when the DisableServer command needs to determine if it can execute.
        /// Call CanExecute("DisableServer", anObject) to execute manually this verification method
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void DisableServerCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var graphicServer = e.Parameter as GraphicServer;
            // A null parameter keeps the command available. A server can only be disabled when it
            // is currently enabled.
            e.CanExecute = graphicServer == null || graphicServer.Enabled ? true : false;
        }

        /// <summary>
        /// Called when the ToggleServer command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void ToggleServerExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var graphicServer = e.Parameter as GraphicServer;
            if (graphicServer != null)
            {
                graphicServer.Enabled = !graphicServer.Enabled;
            }
        }

        /// <summary>
        /// Called when the EditServer command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void EditServerExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            GraphicServer SelectedServerForEditing = e.Parameter as GraphicServer;
            if (SelectedServerForEditing != null)
            {
                // The dialog edits a wrapper of the server. The real server changes only on OK,
                // through UpdateGraphicServer.
                EditPanelGraphicServer EditSelectedServer = new EditPanelGraphicServer(SelectedServerForEditing);

                ServerDialog myDialog = new ServerDialog(m_languages, m_engines, m_services, EditSelectedServer);

                // Shows message box.
                myDialog.Owner = Application.Current.MainWindow;
                myDialog.Title = "Edit server";
                if (myDialog.ShowDialog() == true)
                {
                    EditSelectedServer.UpdateGraphicServer(SelectedServerForEditing);
                }
            }
        }

        /// <summary>
        /// Called when the EditServer command needs to determine if it can execute.
        /// Call CanExecute("EditServer", anObject) to execute manually this verification method
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void EditServerCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var graphicServer = e.Parameter as GraphicServer;
            // Editing is allowed only on a disabled server, or with no parameter.
            e.CanExecute = graphicServer == null || !graphicServer.Enabled ? true : false;
        }

        /// <summary>
        /// Called when the DeleteServer command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void DeleteServerExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var graphicServer = e.Parameter as GraphicServer;
            if (graphicServer != null)
            {
                // The server is disabled before removal, and it is not disposed here.
                graphicServer.Enabled = false;
                GraphicServers.Remove(graphicServer);
            }
        }

        /// <summary>
        /// Called when the CallUpCodeDigit0 command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void CallUpCodeDigit0Executed(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.ProductionViewModel.CallUpCodePanelViewModel.AppendDigit('0');
        }

        /// <summary>
        /// Called when the CallUpCodeDigit1 command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void CallUpCodeDigit1Executed(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.ProductionViewModel.CallUpCodePanelViewModel.AppendDigit('1');
        }

        /// <summary>
        /// Called when the CallUpCodeDigit2 command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void CallUpCodeDigit2Executed(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.ProductionViewModel.CallUpCodePanelViewModel.AppendDigit('2');
        }

        /// <summary>
        /// Called when the CallUpCodeDigit3 command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void CallUpCodeDigit3Executed(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.ProductionViewModel.CallUpCodePanelViewModel.AppendDigit('3');
        }

        /// <summary>
        /// Called when the CallUpCodeDigit4 command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void CallUpCodeDigit4Executed(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.ProductionViewModel.CallUpCodePanelViewModel.AppendDigit('4');
        }

        /// <summary>
        /// Called when the CallUpCodeDigit5 command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void CallUpCodeDigit5Executed(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.ProductionViewModel.CallUpCodePanelViewModel.AppendDigit('5');
        }

        /// <summary>
        /// Called when the CallUpCodeDigit6 command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void CallUpCodeDigit6Executed(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.ProductionViewModel.CallUpCodePanelViewModel.AppendDigit('6');
        }

        /// <summary>
        /// Called when the CallUpCodeDigit7 command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void CallUpCodeDigit7Executed(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.ProductionViewModel.CallUpCodePanelViewModel.AppendDigit('7');
        }

        /// <summary>
        /// Called when the CallUpCodeDigit8 command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void CallUpCodeDigit8Executed(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.ProductionViewModel.CallUpCodePanelViewModel.AppendDigit('8');
        }

        /// <summary>
        /// Called when the CallUpCodeDigit9 command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void CallUpCodeDigit9Executed(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.ProductionViewModel.CallUpCodePanelViewModel.AppendDigit('9');
        }

        /// <summary>
        /// Called when the CallUpCodeEditInNavigation command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void CallUpCodeEditInNavigationExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The first rundown item with the typed call-up code wins. With duplicates, later
            // items are never reached. With no match, nothing happens.
            var graphic = NavigationViewModel.Rundown.Bucket.FirstOrDefault(g => g.CallUpCode ==
                NavigationViewModel.ProductionViewModel.CallUpCodePanelViewModel.CallUpCode);
            if (graphic != null)
            {
                NavigationViewModel.SelectSingleRundownItem(graphic);
                // The routed command is used instead of calling SendToEdit directly, so its
                // CanExecute and handlers run as for a menu action.
                Lanrilin.Magma.Playout.Controls.Commands.EditorLoad.Execute(graphic, Application.Current.MainWindow);
            }
        }

        /// <summary>
        /// Called when the CallUpCodeOnAir command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void CallUpCodeOnAirExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var graphic = NavigationViewModel.Rundown.Bucket.FirstOrDefault(g => g.CallUpCode ==
                NavigationViewModel.ProductionViewModel.CallUpCodePanelViewModel.CallUpCode);
            if (graphic != null)
            {
                NavigationViewModel.SelectSingleRundownItem(graphic);
                // Going through the OnAir routed command lets OnAirExecuted send the graphic and
                // load it into production.
                Lanrilin.Magma.Playout.Controls.Commands.OnAir.Execute(graphic, Application.Current.MainWindow);
            }
        }



        /// <summary>
        /// Called when the RundownPlay command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void RundownPlayExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Add mode is switched off before play mode starts, so the two are never both set from
            // here.
            NavigationViewModel.IsRundownAddMode = false;
            NavigationViewModel.IsRundownPlayMode = true;
        }

        /// <summary>
        /// Called when the RundownPlay command needs to determine if it can execute.
        /// Call CanExecute("RundownPlay", anObject) to execute manually this verification method
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void RundownPlayCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Play needs a rundown duration of at least 0.039. A zero or shorter duration disables
            // it.
            e.CanExecute = NavigationViewModel.RundownDuration >= 0.039;
        }

        /// <summary>
        /// Called when the RundownStop command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void RundownStopExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.IsRundownPlayMode = false;
        }

        /// <summary>
        /// Called when the RundownStop command needs to determine if it can execute.
        /// Call CanExecute("RundownStop", anObject) to execute manually this verification method
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void RundownStopCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Called when the RundownJump command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void RundownJumpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.RundownJump();
        }

        /// <summary>
        /// Called when the RundownJump command needs to determine if it can execute.
        /// Call CanExecute("RundownJump", anObject) to execute manually this verification method
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void RundownJumpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Jumping is allowed only while the rundown is not playing.
            e.CanExecute = NavigationViewModel.IsRundownPlayMode == false ? true : false;
        }

        /// <summary>
        /// Called when the RundownLoop command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void RundownLoopExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.IsRundownLoopPlayMode = !NavigationViewModel.IsRundownLoopPlayMode;
        }

        /// <summary>
        /// Called when the RundownRec command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void RundownRecExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.IsRundownAddMode = !NavigationViewModel.IsRundownAddMode;
        }

        /// <summary>
        /// Called when the New command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void NewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.RundownNew();
        }

        /// <summary>
        /// Called when the Open command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void OpenExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.RundownOpen();
        }

        /// <summary>
        /// Called when the Close command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void CloseExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = NavigationViewModel.RundownClose();
        }

        /// <summary>
        /// Called when the Close command needs to determine if it can execute.
        /// Call CanExecute("Close", anObject) to execute manually this verification method
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void CloseCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = NavigationViewModel.CanSaveOrCloseRundown;
        }

        /// <summary>
        /// Called when the Save command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void SaveExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.RundownSave();
        }

        /// <summary>
        /// Called when the Save command needs to determine if it can execute.
        /// Call CanExecute("Save", anObject) to execute manually this verification method
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void SaveCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = NavigationViewModel.CanSaveOrCloseRundown;
        }

        /// <summary>
        /// Called when the SaveAs command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void SaveAsExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.RundownSaveAs();
        }

        /// <summary>
        /// Called when the ShowDataNavigation command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void ShowDataNavigationExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Graphic graphic = e.Parameter as Graphic;
            if (graphic == null)
            {
                // The first selected item is used only when no Graphic was passed.
                if (NavigationViewModel?.SelectedItems.Count > 0)
                {
                    graphic = (NavigationViewModel.SelectedItems[0] as Graphic);
                }
            }

            if (graphic != null)
            {
                var navigationController = NavigationViewModel.NavigationController;

                // Try to retrieve the navigation containing the selected graphic
                var navigation = navigationController.FindNavigationForGraphic(graphic, logOnNotFound: true);
                if (navigation != null)
                {
                    // The edit navigation is not followed.
                    if (navigation is IEditPlugin)
                    {
                        // When the graphic belongs to the edit navigation, neither the active tab
                        // nor the position changes.
                        return;
                    }
                    else
                    {
                        NavigationViewModel.ActiveNavigation = navigation;
                    }
                }

                // Navigate to the graphic inside navigations
                navigationController.NavigationGoto(graphic);
            }
        }

        /// <summary>
        /// Called when the RefreshGraphic command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void RefreshGraphicExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var graphic = e.Parameter as Graphic;
            if (graphic != null)
            {
                RefreshGraphicData(graphic);
            }
        }

        /// <summary>
        /// Called when the RefreshAllGraphics command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void RefreshAllGraphicsExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            foreach (var graphic in NavigationViewModel.Rundown.Bucket)
            {
                // Each rundown graphic is refreshed in turn. A graphic whose navigation gives no
                // feed keeps its old data.
                RefreshGraphicData(graphic);
            }
        }

        /// <summary>
        /// Called when the MoveToNewGroup command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void MoveToNewGroupExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var graphic = e.Parameter as Graphic;
            if (graphic != null)
            {
                // Existing groups are offered in the dialog. A null group appears once, like any
                // other value.
                var currentGroups = NavigationViewModel.Rundown.Bucket.Select(x => x.Group).Distinct();

                var theGraphics = new[] { graphic };
                // A non-empty selection replaces the clicked graphic as the set to move.
                if(NavigationViewModel.SelectedItems.Count>0)
                {
                    theGraphics = NavigationViewModel.SelectedItems.Cast<Graphic>().ToArray();
                }
                var d = new GroupDialog("Move to new/other group", currentGroups, theGraphics);
                d.ShowDialog();

                // The rundown is marked updated whatever the dialog result was.
                NavigationViewModel.RundownUpdated();
            }
        }

        /// <summary>
        /// Called when the RenameGroup command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void RenameGroupExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Only a GraphicGroup parameter is accepted. Anything else returns silently.
            if (e.Parameter == null || e.Parameter is GraphicGroup == false)
            {
                return;
            }

            string groupName = (e.Parameter as GraphicGroup).Name.ToString();

            var theGraphics = NavigationViewModel.Rundown.Bucket
                .Where(x => x.Group == groupName).ToArray();
            // A group with no graphics in the rundown opens no dialog.
            if (theGraphics.Count() == 0)
            {
                return;
            }

            var d = new GroupDialog("Rename group", new[] { groupName }, theGraphics);
            d.ShowDialog();

            NavigationViewModel.RundownUpdated();
        }

        /// <summary>
        /// Called when the BrowseBack command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void BrowseBackExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.BrowseBack();
        }

        /// <summary>
        /// Called when the BrowseBack command needs to determine if it can execute.
        /// Call CanExecute("BrowseBack", anObject) to execute manually this verification method
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void BrowseBackCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = NavigationViewModel.CanBrowseBack();
        }

        /// <summary>
        /// Called when the BrowseForward command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void BrowseForwardExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.BrowseForward();
        }

        /// <summary>
        /// Called when the BrowseForward command needs to determine if it can execute.
        /// Call CanExecute("BrowseForward", anObject) to execute manually this verification method
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void BrowseForwardCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = NavigationViewModel.CanBrowseForward();
        }

        /// <summary>
        /// Called when the BrowseHome command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void BrowseHomeExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.NavigationController.NavigationGoto(NavigationViewModel.ActiveNavigation.GetHome());
        }

        /// <summary>
        /// Called when the BrowseHome command needs to determine if it can execute.
        /// Call CanExecute("BrowseHome", anObject) to execute manually this verification method
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void BrowseHomeCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Home is unavailable when the current graphic already is the home graphic of the
            // active navigation.
            e.CanExecute = NavigationViewModel.NavigationController.GetCurrentGraphic() == NavigationViewModel.ActiveNavigation.GetHome() ? false : true;
        }

        /// <summary>
        /// Called when the Refresh command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void RefreshExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.NavigationController.NavigationRefresh(null);
        }

        /// <summary>
        /// Called when the Refresh command needs to determine if it can execute.
        /// Call CanExecute("Refresh", anObject) to execute manually this verification method
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void RefreshCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Refresh needs a current graphic.
            e.CanExecute = NavigationViewModel.NavigationController.GetCurrentGraphic() == null ? false : true;
        }

        /// <summary>
        /// Called when the IncreaseZoom command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void IncreaseZoomExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.ZoomIncrease();
        }

        /// <summary>
        /// Called when the DecreaseZoom command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void DecreaseZoomExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.ZoomDecrease();
        }

        /// <summary>
        /// Called when the Zoom command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void ZoomExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationViewModel.ZoomDefault();
        }


        /// <summary>
        /// Called when the VideoPlay command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoPlayExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            StatusText = "Playing...";
        }

        /// <summary>
        /// Called when the VideoStop command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoStopExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            StatusText = "Stopped";
        }

        /// <summary>
        /// Called when the VideoPause command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoPauseExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            StatusText = "Paused";
        }

        /// <summary>
        /// Called when the VideoFastForward command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoFastForwardExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            StatusText = "F.FWDing...";
        }

        /// <summary>
        /// Called when the VideoRewind command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoRewindExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            StatusText = "Rewinding...";
        }

        /// <summary>
        /// This counter is static, so all instances share it, and it persists until the process
        /// ends.
        /// </summary>
        private static int _jogFrameCount = 0;

        /// <summary>
        /// Called when the VideoJog command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoJogExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Only an int parameter moves the counter. Any other parameter leaves it as is but
            // still refreshes the text.
            if (e.Parameter is int nrFrames)
            {
                _jogFrameCount += nrFrames;
            }
            StatusText = $"Frame: {_jogFrameCount}";
        }

        /// <summary>
        /// Called when the VideoShuttle command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoShuttleExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is int speed)
            {
                // The sign picks the direction: positive is forward, negative is back, zero is
                // normal speed.
                if (speed > 0)
                {
                    StatusText = $"Forward at speed {speed}";
                }
                else if (speed < 0)
                {
                    StatusText = $"Back at speed {speed}";
                }
                else
                {
                    StatusText = "Normal speed";
                }
            }
        }

        /// <summary>
        /// Called when the VideoGoLive command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoGoLiveExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            StatusText = "LIVE";
        }

        /// <summary>
        /// Called when the VideoRecord command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoRecordExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            StatusText = "Recording...";
        }



        /// <summary>
        /// Called when the VideoSetCueIn command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoSetCueInExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            StatusText = "Mark IN";
        }

        /// <summary>
        /// Called when the VideoSetCueOut command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoSetCueOutExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            StatusText = "Mark OUT";
        }

        /// <summary>
        /// Called when the VideoLoad command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoLoadExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            StatusText = "Loading clip...";
        }

        /// <summary>
        /// Called when the VideoSave command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoSaveExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            StatusText = "Clip saved!";
        }

        /// <summary>
        /// Called when the VideoSync command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoSyncExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                var currentNavigation = m_appContext.GetCurrentNavigation() as IWpfNavigation;
                if (currentNavigation != null)
                {
                    if (NavigationViewModel != null)
                    {
                        if (NavigationViewModel.PlayerViewModel != null)
                        {
                            // Syncing needs the current tab to be a navigation that provides match
                            // data with a current match ID. Otherwise the user gets an error and
                            // nothing changes.
                            int? matchID = null;
                            IMatchDataProvider matchDataProvider = currentNavigation as IMatchDataProvider;
                            if (matchDataProvider != null)
                            {
                                matchID = matchDataProvider.GetCurrentMatchID();
                            }
                            if (!matchID.HasValue)
                            {
                                DisplayError("Please select a tab containing the match of the video you want to synchronize.");
                                return;
                            }

                            // Get match kickoff time
                            var oldCursor = Mouse.OverrideCursor;
                            try
                            {
                                Mouse.OverrideCursor = Cursors.Wait;
                                DateTime? matchKickoffTimeUTC = null;
                                if (matchDataProvider != null)
                                {
                                    matchKickoffTimeUTC = matchDataProvider.GetMatchKickoffTimeUTC(matchID.Value);
                                }
                                Mouse.OverrideCursor = oldCursor;

                                // Without a kickoff time the player is left untouched.
                                if (!matchKickoffTimeUTC.HasValue)
                                {
                                    DisplayError($"Cannot retrieve kick-off time for the match. MatchID: {matchID}.");
                                    return;
                                }

                                // Set kickoff time in player.
                                var syncOffset = NavigationViewModel.PlayerViewModel.SetSyncTime(matchKickoffTimeUTC);

                                // Save offset to local storage
                                if (matchDataProvider != null)
                                {
                                    matchDataProvider.SaveDataToLocalStorage(LOCAL_STORAGE_KEY_SYNC_OFFSET, syncOffset.ToString());
                                }
                            }
                            catch (Exception ex)
                            {
                                Mouse.OverrideCursor = oldCursor;
                                // Errors from the lookup, SetSyncTime or storage are shown to the
                                // user and not rethrown.
                                DisplayError($"Error retrieving kick-off time. MatchID: {matchID}.\n\n{ex.Message}");
                            }
                            finally
                            {
                                Mouse.OverrideCursor = oldCursor;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayError("Error during video sync procedure.\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Called when the VideoSyncRestore command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoSyncRestoreExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            IMatchDataProvider matchDataProvider = m_appContext.GetCurrentNavigation() as IMatchDataProvider;
            if (matchDataProvider != null)
            {
                var offset = matchDataProvider.LoadDataFromLocalStorage(LOCAL_STORAGE_KEY_SYNC_OFFSET);
                long syncOffset;
                // A missing, empty or non-numeric stored value leaves the player offset as it was.
                if (!string.IsNullOrEmpty(offset))
                {
                    if (long.TryParse(offset, out syncOffset))
                    {
                        // A stored offset that parses as a long is applied directly, without
                        // recomputing from kickoff time.
                        NavigationViewModel.PlayerViewModel.SetSyncOffset(syncOffset);
                    }
                }
            }
        }

        /// <summary>
        /// Called when the VideoSyncReset command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void VideoSyncResetExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The reset also writes "0" to storage, so a later restore gives zero rather than the
            // old offset.
            long syncOffset = 0;
            NavigationViewModel.PlayerViewModel.SetSyncOffset(syncOffset);

            IMatchDataProvider matchDataProvider = m_appContext.GetCurrentNavigation() as IMatchDataProvider;
            if (matchDataProvider != null)
            {
                matchDataProvider.SaveDataToLocalStorage(LOCAL_STORAGE_KEY_SYNC_OFFSET, syncOffset.ToString());
            }
        }
        #endregion

        #region Command Helpers

        private LayerViewModel GetLayerViewModelByLabel(string label)
        {
            if (NavigationViewModel == null)
                return null;
            if (NavigationViewModel.ProductionViewModel == null)
                return null;
            if (NavigationViewModel.ProductionViewModel.Layers == null)
                return null;

            return NavigationViewModel.ProductionViewModel.Layers.Find(vm =>
            {
                if (vm == null)
                    return false;

                // The comparison is case-sensitive. A null label matches a layer whose label is
                // null.
                return String.Equals(vm.Label, label, StringComparison.InvariantCulture);
            });
        }

        private readonly static Action EmptyDelegate = delegate () { };

        /// <summary>
        /// Returns the graphic object for the given channel label on the given graphics layer.
        /// Can return null if label is not maptching any known graphic.
        /// </summary>
        static Graphic SelectGraphicByChannelLabel(GraphicsLayer layer, string channelLabel)
        {
            bool IsChannel(GraphicsChannel channel)
            {
                if (channel == null)
                    return false;

                return string.Equals(channel.Label, channelLabel, StringComparison.InvariantCulture);
            }

            if (layer == null)
                return null;
            // Preview is checked before program. When both channels carry the same label, the
            // preview graphic is returned.
            if (IsChannel(layer.Preview))
                return layer.Preview.Graphic;
            if (IsChannel(layer.Program))
                return layer.Program.Graphic;

            return null;
        }

        [Obsolete("Use SelectGraphicByChannelLabel instead")]
        private Graphic GetGraphic(string layerLabel, string channelName)
        {
            LayerViewModel layerVM = GetLayerViewModelByLabel(layerLabel);
            if (layerVM == null || layerVM.Layer == null)
                return null;

            GraphicsLayer layer = layerVM.Layer;
            // This overload compares labels ordinally and case-sensitively, through the layer view
            // model found by label.
            if (layer.Preview != null && String.Equals(layer.Preview.Label, channelName))
            {
                return layer.Preview.Graphic;
            }
            else if (layer.Program != null && String.Equals(layer.Program.Label, channelName))
            {
                return layer.Program.Graphic;
            }

            return null;
        }

        /// <summary>
        /// Offers the command to the given overriders; the first one that handles it provides the command string.
        /// </summary>
        private bool TryDispatchCommandToOverriders(GraphicServer server, ref GraphicCommandDesc cmdDesc, IEnumerable<IGraphicServerOverride> overriders, out string command)
        {
            command = null;
            bool res = false;

            if (overriders != null)
            {
                foreach (IGraphicServerOverride graphicOverrider in overriders)
                {
                    if (graphicOverrider != null)
                    {
                        try
                        {
                            // An overrider may write to command even when it returns false. Only a
                            // true result keeps that value. An exception resets both outputs to
                            // "not overridden", so the next overrider is still tried.
                            res = graphicOverrider.OverrideGraphicCommand(server, ref cmdDesc, out command);
                        }
                        catch (Exception e)
                        {
                            command = null;
                            res = false;
                            Log.WriteWarning("Overrider [{0}] Could not override command [{1}], exception [{2}]", graphicOverrider.GetType().ToString(), cmdDesc.Command, e);
                        }

                        // The order of the sequence decides which overrider wins when several
                        // handle the same command.
                        if (res)
                        {
                            // The very first overrider of the list that handles this type of command wins: just break here.
                            break;
                        }
                    }
                }
            }

            return res;
        }

        private void ProcessCommand(GraphicServer server, ref GraphicCommandDesc cmdDesc, IEnumerable<IGraphicServerOverride> commandOverriders)
        {
            if (server == null)
                return;

            string command;
            // When no overrider handles the command, the server builds the text itself from
            // command, layer and channel.
            if (!TryDispatchCommandToOverriders(server, ref cmdDesc, commandOverriders, out command))
            {
                command = server.GetCommandString(cmdDesc.Command, cmdDesc.Layer, cmdDesc.Channel);
            }

            // A null or empty command string means nothing goes to this server and no debug line
            // is written.
            if (String.IsNullOrEmpty(command))
                return;

            Log.WriteDebug("Sending gfx command [{0}]", command);
            server.Send(command);
        }

        /// <summary>
        /// Sends the given command to every enabled and connected graphic server.
        /// </summary>
        /// <param name="sLayerLabel">The layer label as used when talking to the underlying graphic engine. Can be null.</param>
        /// <param name="sChannelLabel">The channel label as used when talking to the underlying graphic engine. Can be null.</param>
        public void SendGraphicServerCommand(GraphicServerCommand cmdToSend, string sLayerLabel = null, string sChannelLabel = null, params object[] parameters)
        {
			// The Prepare event fires once per call, ahead of any server. The Done event below
			// fires once per enabled and connected server, so a listener can see zero, one or
			// several Done events for one Prepare.
			m_appContext.RaiseApplicationEvent(this, ApplicationEventArgs.FromGraphicServerCommand(cmdToSend, ApplicationEventStep.Prepare));

            // Overriders are discovered again on every call, so a singleton registered after
            // startup takes part in the next command.
            var overriders = ApplicationLifecycle.Factory.DiscoverSingletons<IGraphicServerOverride>();

            // One descriptor is built for the whole loop and passed by ref. If an overrider
            // changes it for one server, later servers get the changed descriptor.
            var cmdDesc = new GraphicCommandDesc(cmdToSend, sLayerLabel, sChannelLabel, parameters);
            
            // Disabled or disconnected servers are passed over silently. With no eligible server
            // nothing is sent, yet the Play/Stop bookkeeping below still runs.
            foreach (GraphicServer aServer in GraphicServers)
            {
                if (aServer != null && aServer.Enabled && aServer.Connected)
                {
                    ProcessCommand(aServer, ref cmdDesc, overriders);
					m_appContext.RaiseApplicationEvent(this, ApplicationEventArgs.FromGraphicServerCommand(cmdToSend, ApplicationEventStep.Done, aServer));
                }
            }


			// After sending, Play and Stop also update the production view model. The graphic is
			// looked up by layer and channel label. If none is found, a placeholder Graphic
			// carrying only the layer label is used.
			if (cmdToSend == GraphicServerCommand.Play)
			{
				var eventualGraphic = GetGraphic(sLayerLabel, sChannelLabel);
				NavigationViewModel.ProductionViewModel.Play(eventualGraphic ?? new Graphic { Layer = sLayerLabel });
			}
			else if (cmdToSend == GraphicServerCommand.Stop)
			{
				var eventualGraphic = GetGraphic(sLayerLabel, sChannelLabel);
				NavigationViewModel.ProductionViewModel.Stop(eventualGraphic ?? new Graphic { Layer = sLayerLabel });
			}
            return;
        }

        internal IVideoPlayer GetVideoPlayer()
        {
            IVideoPlayer videoPlayer = null;
            if (m_videoDevices != null)
            {
                // The first device that reports itself as a player is used. Other players are
                // ignored.
                var vd = m_videoDevices.Where(x => x.IsVideoPlayer()).FirstOrDefault();
                if (vd != null)
                {
                    videoPlayer = vd.GetVideoPlayer();
                }
            }
            return videoPlayer;
        }

        internal IVideoRecorder GetVideoRecorder()
        {
            IVideoRecorder videoRecorder = null;
            if (m_videoDevices != null)
            {
                var vd = m_videoDevices.Where(x => x.IsVideoRecorder()).FirstOrDefault();
                if (vd != null)
                {
                    videoRecorder = vd.GetVideoRecorder();
                }
            }
            return videoRecorder;
        }

        internal void SeekVideo(System.DateTime dateTime)
        {
            if (NavigationViewModel != null)
            {
                if (NavigationViewModel.PlayerViewModel != null)
                {
                    IVideoPlayer videoPlayer = GetVideoPlayer();

                    if (videoPlayer != null)
                    {
                        var tcGenerator = videoPlayer.GetTimecodeGenerator();
                        if(tcGenerator != null)
                        {
                            // Only the time of day is used, so the date part of dateTime is
                            // dropped before generating the timecode.
                            Timecode tc = tcGenerator.Generate(dateTime.TimeOfDay);
                            videoPlayer.Jump(tc.Frame);
                        }
                    }
                }
            }
        }
        #endregion

        #region Private Methods

        private Logger Log
        {
            get { return Logger.Get("Windows"); }
        }

        /// <summary>
        /// Each &lt;parameters&gt; element becomes one dictionary. A video device with two
        /// parameter sets therefore creates two devices.
        /// </summary>
        private static List<Dictionary<string, object>> ReadParameters(XElement cfgNode)
        {
            var lstPars = new List<Dictionary<string, object>>();

            var pars = cfgNode.XPathSelectElements("parameters");
            foreach (var anyPar in pars)
            {
                Dictionary<string, object> par = new Dictionary<string, object>();
                var sp = anyPar.XPathSelectElements("parameter");
                foreach (var parElement in sp)
                {
                    // A missing name, type or value attribute throws. The caller catches it, and
                    // the whole device element is skipped.
                    string name = parElement.Attribute("name").Value;
                    string typeName = parElement.Attribute("type").Value;
                    string valueStr = parElement.Attribute("value").Value;

                    object value = null;
                    // An empty type attribute leaves the value null instead of converting the
                    // string.
                    if (!string.IsNullOrEmpty(typeName))
                    {
                        // Attempt to retrieve the specified type.
                        var type = Type.GetType(typeName);
                        if (type == null)
                        {
                            throw new Exception("Invalid type '" + typeName + "' for parameter '" + name + "'.");
                        }
                        else
                        {
                            // Convert the raw string value into an instance of the specified type.
                            // This allows to use simple constructors on configuration elements.
                            // Only a converter accepting conversions from string is used.
                            value = TypeDescriptor.GetConverter(type).ConvertFromString(valueStr);
                        }
                    }

                    // Add parsed value into the dictionary
                    par.Add(name, value);
                }
                lstPars.Add(par);
            }

            return lstPars;
        }

        /// <summary>
        /// The message box runs on the calling thread and blocks until dismissed.
        /// </summary>
        private void DisplayError(string message)
        {
            MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void ReadConfig()
        {

            string GetElementName(System.Xml.Linq.XElement element)
            {
                if (element == null)
                    return null;

                return element.Name?.LocalName;
            }

            // Returns null, not an empty dictionary, when no child element has a non-empty value.
            // For duplicate child names the first one is kept.
            Dictionary<string, string> GetAttachments(XElement node)
            {
                Dictionary<string, string> res = null;

                if (node == null)
                    return res;

                foreach (var child in node.Elements())
                {
                    string value = child.Value;
                    if (!string.IsNullOrEmpty(value))
                    {
                        string nodeName = GetElementName(child);
                        if (!string.IsNullOrEmpty(nodeName))
                        {
                            if (res == null)
                                res = new Dictionary<string, string>();

                            if (!res.ContainsKey(nodeName))
                                res.Add(nodeName, value);
                        }
                    }
                }

                return res;
            }

            // Create collections
            GraphicServers = new ObservableCollection<GraphicServer>();
            m_engines = new List<GraphicServer.EngineType>();
            m_languages = new List<string>();
            m_videoDevices = new List<IVideoDevice>();
            _jogShuttleCommands = new Dictionary<JogShuttleButton, JogShuttleCommandMapping>();

            // Set document
            XDocument cfg = m_appContext.XmlConfig;

            // Reading Engines
            var sCfgNodesEngine = cfg.Root.XPathSelectElements("engines/engine");
            foreach (var anyCfgEngine in sCfgNodesEngine)
            {
                try
                {
                    // A missing or non-boolean enabled attribute, or an unknown type, logs an
                    // error and skips only that engine.
                    var enabled = bool.Parse(anyCfgEngine.Attribute("enabled").Value);
                    if (enabled)
                    {
                        var type = anyCfgEngine.Attribute("type").Value;
                        var engineType = (GraphicServer.EngineType)Enum.Parse(typeof(GraphicServer.EngineType), type);
                        m_engines.Add(engineType);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteError("ReadConfig reading engine {0}, exception '{1}'", anyCfgEngine.ToString(), e);
                }
            }

            // Reading Languages
            var sCfgNodesLanguage = cfg.Root.XPathSelectElements("languages/language");
            foreach (var anyCfgLanguage in sCfgNodesLanguage)
            {
                try
                {
                    var tag = anyCfgLanguage.Attribute("tag").Value;
                    // A language is kept only when enabled parses to true. Bad entries are logged
                    // and skipped.
                    var enabled = bool.Parse(anyCfgLanguage.Attribute("enabled").Value);
                    if (enabled)
                    {
                        m_languages.Add(tag);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteError("ReadConfig reading language {0}, exception '{1}'", anyCfgLanguage.ToString(), e);
                }
            }

            // Reading the servers.
            var sCfgNodes = cfg.Root.XPathSelectElements("servers/server");
            foreach (var anyCfg in sCfgNodes)
            {
                try
                {
                    var description = anyCfg.Attribute("description").Value;
                    var language = anyCfg.Attribute("language").Value;
                    var type = anyCfg.Attribute("engine").Value;
                    var engineType = (GraphicServer.EngineType)Enum.Parse(typeof(GraphicServer.EngineType), type);
                    var connection = anyCfg.Attribute("connection").Value;
                    var enabled = bool.Parse(anyCfg.Attribute("enabled").Value);
                    var serviceType = GraphicServer.ServiceType.PROD;
                    if (anyCfg.Attribute("service") != null)
                    {
                        // A failed parse sets serviceType to the enum's default value, PROD, which
                        // is also what a missing attribute keeps.
                        Enum.TryParse(anyCfg.Attribute("service").Value, out serviceType);
                    }


                    // Servers whose language or engine is not enabled are skipped silently.
                    // Engines and languages must therefore be read before servers.
                    if (!m_languages.Contains(language))
                        continue;
                    if (!m_engines.Contains(engineType))
                        continue;

                    var pNodes = GetAttachments(anyCfg);


                    // The enabled flag from config is passed on. A disabled server is still listed
                    // and can be enabled later.
                    GraphicServers.Add(GraphicServer.CreateNew(description, language, engineType, connection, enabled, serviceType, pNodes));
                }
                catch (Exception e)
                {
                    Log.WriteError("ReadConfig reading server {0}, exception '{1}'", anyCfg.ToString(), e);
                }
            }

            // Video devices come before the jog shuttle mapping and the layer/channel settings.
            // The constructor relies on all three being loaded before the navigation view model
            // exists.
            ReadConfigVideoDevices(cfg);
            ReadConfigJogShuttleCommandMapping(cfg);
            LayerChannelManager.ReadFromConfig(cfg);
        }

        private void ReadConfigJogShuttleCommandMapping(XDocument appCfg)
        {
            var cmdNodes = appCfg.Root.XPathSelectElements("jogshuttlecommands/command");
            foreach (var anyCfg in cmdNodes)
            {
                JogShuttleCommandMapping cmd = new JogShuttleCommandMapping();
                JogShuttleButton jsButton;

                // If the input name does not parse, the mapping keeps the enum's default input and
                // a null action. A null action is never executed, because of the non-blank filter
                // later.
                if (Enum.TryParse(anyCfg.Attribute("input").Value, out jsButton))
                {
                    cmd.Input = jsButton;
                    cmd.Action = anyCfg.Attribute("action").Value;
                }

                // Each input may be mapped only once. A repeated key throws here, outside any try,
                // and construction stops.
                _jogShuttleCommands.Add(cmd.Input, cmd);
            }
        }

        private void ReadConfigVideoDevices(XDocument appCfg)
        {
            var cmdNodes = appCfg.Root.XPathSelectElements("videodevices/videodevice");
            foreach (var anyCfg in cmdNodes)
            {
                try
                {
                    var componentConfig = anyCfg.Attribute("component").Value;
                    var pNodes = ReadParameters(anyCfg);
                    foreach (var pNode in pNodes)
                    {
                        IVideoDevice device = m_appContext.Factory.CreateComponent<IVideoDevice>(componentConfig, pNode, null);

                        if (device != null)
                        {
                            // The device is registered as a singleton so other components can
                            // discover it. It is also kept locally for GetVideoPlayer and
                            // GetVideoRecorder.
                            m_appContext.Factory.RegisterSingleton<IVideoDevice>(device);
                            m_videoDevices.Add(device);
                        }
                        else
                        {
                            Log.WriteWarning("ReadConfigVideoDevices: component {0} not found", componentConfig);
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception skips the remaining parameter sets of this element. Devices
                    // already created from it stay registered.
                    Log.WriteError("ReadConfigVideoDevices: component {0}, exception '{1}'", anyCfg.ToString(), e);
                }
            }
        }

        /// <summary>
        /// Refresh data for the given graphic, obtaining a new value from the corresponding navigation plugin.
        /// </summary>
        private void RefreshGraphicData(Graphic graphic, Dictionary<string, object> additionalParameters = null)
        {
            var nav = NavigationViewModel.NavigationController.FindNavigationForGraphic(graphic, true);
            if(nav!=null)
            {
                IFeedProvider feedProvider = nav as IFeedProvider;
                if (feedProvider != null)
                {
                    string output = feedProvider.GetFeed(graphic);
                    // A null feed leaves FrozenData and LastModifiedTime unchanged. A non-null
                    // feed stamps local time.
                    if(output != null)
                    {
                        graphic.FrozenData = output;
                        graphic.LastModifiedTime = DateTime.Now;
                    }
                }
            }
        }

        private void StartJogShuttle()
        {
            if (_jogShuttle == null)
            {
                var jsMng = DevicesHelper.GetJogShuttleManager();
                var jsDevices = jsMng.GetAvailableDevices();
                if (jsDevices.Count > 0)
                {
                    // Only the first available device is used, even when several are connected.
                    _jogShuttle = jsDevices[0];
                    _jogShuttle.JogShuttleEvent += new JogShuttleEventHandler(DeviceJogShuttleEvent);
                    _jogShuttle.StartAcquisition();
                    StatusTextJogShuttle = "JogShuttle OK";
                }
                else
                {
                    StatusTextJogShuttle = "JogShuttle NOT conncted";
                }
            }
        }

        private void StopJogShuttle()
        {
            if (_jogShuttle != null)
            {
                // The handler is detached before acquisition stops, so no event reaches this
                // object during teardown.
                _jogShuttle.JogShuttleEvent -= DeviceJogShuttleEvent;
                _jogShuttle.StopAcquisition();
                _jogShuttle.Dispose();
                _jogShuttle = null;
            }
        }

        private void DeviceJogShuttleEvent(object source, JogShuttleEventArgs e)
        {
            string message = "None";

            if (e.Button == JogShuttleButton.ButtonJog)
            {
                message = $"Jog {e.JogValue}";
            }
            else if (e.Button == JogShuttleButton.ButtonShuttle)
            {
                message = $"Shuttle {e.ShuttleValue}";
            }
            else
            {
                message = $"{e.Button} {(e.IsButtonDown ? "DOWN" : "UP")}";
            }

            // The status shows local time with milliseconds. For example, a jog event at
            // 14:03:07.250 reads "14:03:07.250 -- Jog 3".
            StatusTextJogShuttle = $"{DateTime.Now.ToString("HH:mm:ss.fff")} -- {message}";


            ExecuteJogShuttleCommand(e);
        }

        private void ExecuteJogShuttleCommand(JogShuttleEventArgs e)
        {
            // Filter commands with the specified input
            var inputCommand = this._jogShuttleCommands.Values.FirstOrDefault(x => (
                                        x.Input == e.Button) && 
                                        (!string.IsNullOrWhiteSpace(x.Action)));
            if (inputCommand != null)
            {
                // Concat list of available commands from Core and Controls assemblies.
                var commands = Commands.List.Concat(Lanrilin.Magma.Playout.Controls.Commands.List).Concat(Lanrilin.Magma.Playout.Controls.CommandsVideo.List);

                if (commands != null)
                {
                    // Find the command instance
                    var command = commands.FirstOrDefault(x => x != null && x.Name == inputCommand.Action);
                    if (command != null)
                    {
                        Window mainWindow = Application.Current.MainWindow;

                        // Execute the command with the jogshuttle value             
                        if (e.Button == JogShuttleButton.ButtonJog)
                        {
                            // The jog and shuttle values are passed as command parameters.
                            // VideoJogExecuted and VideoShuttleExecuted read them as int.
                            command.Execute(e.JogValue, mainWindow);
                        }
                        else if (e.Button == JogShuttleButton.ButtonShuttle)
                        {
                            command.Execute(e.ShuttleValue, mainWindow);
                        }
                        else
                        {
                            // Plain buttons fire only on press. Release events update the status
                            // but run no command.
                            if (e.IsButtonDown)
                            {
                                command.Execute(null, mainWindow);
                            }
                        }
                    }
                }
            }
        }

        private static string ReadPreviewChannelLabelFrom(LayerViewModel layerVM)
        {
            if (layerVM == null)
                return null;
            if (layerVM.Layer == null)
                return null;
            if (layerVM.Layer.Preview == null)
                return null;

            return layerVM.Layer.Preview.Label;
        }

        private static string ReadProgramChannelLabelFrom(LayerViewModel layerVM)
        {
            if (layerVM == null)
                return null;
            if (layerVM.Layer == null)
                return null;
            if (layerVM.Layer.Program == null)
                return null;

            return layerVM.Layer.Program.Label;
        }


        /// <summary>
        /// Shortcut to the call to the FindNavigationForGraphic method of the NavigationController.
        /// </summary>
        public IWpfNavigation FindNavigation(Graphic graphic)
        {
            return NavigationViewModel.NavigationController.FindNavigationForGraphic(graphic, true);
        }

        /// <summary>
        /// Builds a command and sends it the the specified graphic server.
        /// </summary>
        public void UpdateCommandForEditServer(Graphic graphic)
        {
            if (graphic == null)
                return;

            // Get graphic server of type EDIT.
            GraphicServer graphicServer = 
                GraphicServers.FirstOrDefault(server => server.Service == GraphicServer.ServiceType.EDIT);
            if (graphicServer == null)
                return;

            // NOTE: reasons behind this choice:
            // If we're dispatching the command to a D3 server with service then we should NOT 'repeat'
            // this and send it as well to any D3 output server already connected (would be pointless).
            // This command HAS TO BE dispatched only to the above mentioned D3 service.
            // The only ways to that we can send it to service server only is to call its SendCommand
            // method by ourselves, which makes no sense as doing this would mean 'out of control'
            // sending of commands (which could plausibly result in conflicts) and would break the
            // allowed abstraction as it would require us to know the type of Graphic Server and then
            // send the command via whatever details about how to manage this kind of command must
            // be hard coded in a place which is not suited to deal with this.

            // NOTE: the two functions are dealing with D3µ edit server...

            if (graphicServer.Engine == GraphicServer.EngineType.D3U)
                UpdateCommandForD3uEditServer(graphic, graphicServer);
        }

        /// <summary>
        /// Sends the specified graphic on air by gathering the required data from the related navigation plugin and
        /// then formatting and routing all to the configured graphics servers.
        /// </summary>
        public void SendOnAir(Graphic graphic, Dictionary<string, object> additionalParameters = null)
        {
            var aWpfNavigationPlugin = FindNavigation(graphic);

            ApplicationLifecycle.ApplicationContext.RaiseApplicationEvent(this, ApplicationEventArgs.FromGraphicServerOnAir(graphic, ApplicationEventStep.Prepare));
            foreach (GraphicServer aServer in GraphicServers)
            {
                // Only PROD servers take on-air data. A graphic with a Destination list goes
                // only to servers named in it, unless the list contains "All". A null Destination
                // sends to every PROD server.
                if (ShouldSkipSendOnAir(graphic, aServer))
                    continue;

                // The navigation is found once per graphic. The on-air text is still built per
                // server, because the provider receives the server and can vary it by language and
                // engine.
                var aResultData = ProcessOnAirProvider(graphic, additionalParameters, aServer, aWpfNavigationPlugin as IOnAirProvider);
                // A failure for one server is logged and the loop moves on. The After event, the
                // layer/channel defaults and LastGraphicOnAir are only touched for servers that
                // actually got data.
                if (string.IsNullOrEmpty(aResultData))
                {
                    ApplicationLifecycle.Log.WriteError($"Error generating on air command for graphic {graphic.Name} for language {aServer.Language} and server type {aServer.Engine}");
                    continue;
                }

                // Send data to physical graphics server
                SendOnAir(graphic, aServer, aResultData);

                // Update 'last' graphics channel and layer values
                UpdateGraphicsLayerAndChannelIfNeeded(graphic);

                // Save last graphic on air
                this.LastGraphicOnAir = graphic;

                ApplicationLifecycle.ApplicationContext.RaiseApplicationEvent(this, ApplicationEventArgs.FromGraphicServerOnAir(graphic, ApplicationEventStep.Done, aServer));
            }
        }

        /// <summary>
        /// Sends the specified graphic to the edit navigation, ready for proper editing.
        /// </summary>
        public void SendToEdit(Graphic graphic)
        {
            // Editing needs an enabled EDIT server. Without one the call returns before the tab
            // changes.
            var aServer = GraphicServers.FirstOrDefault(s => (s.Service == GraphicServer.ServiceType.EDIT) && s.Enabled);
            if (aServer == null)
                return;

            // Find edit navigation first
            IEditPlugin editNavigation = null;
            foreach (var kvp in NavigationViewModel.Navigations)
            {
                if (kvp.Key is IEditPlugin)
                {
                    editNavigation = kvp.Key as IEditPlugin;
                    break;
                }
            }
            if (editNavigation == null)
            {
                return;
            }

            // Show edit tab containing the edit plugin.
            NavigationViewModel.ActiveNavigation = editNavigation as IWpfNavigation;

            // Sometimes when switching tabs, a glitch appears and the webview in which we want to display the graphic is not active yet.
            // For this reason, here we put a little interval. The rest runs back on the calling
            // (UI) thread, since it works on the navigations.
            Task.Delay(100).ContinueWith(t =>
            {
                // Try to retrieve the navigation containing the selected graphic
                var graphicNavigation = NavigationViewModel.NavigationController.FindNavigationForGraphic(graphic, true);
                // A graphic already held by the edit navigation is shown by navigating to it.
                // Otherwise its on-air data is built and loaded into the editor.
                if (graphicNavigation == editNavigation)
                {
                    NavigationViewModel.NavigationController.NavigationGoto(graphic);
                }
                else
                {
                    // need to find data! 
                    string strData = null;
                    if (graphicNavigation is IOnAirProvider onAirProvider)
                    {
                        DateTime start = DateTime.Now;
                        // Only the first string of the provider result is loaded into the editor.
                        strData = onAirProvider.GetOnAir(graphic, aServer)?.ElementAt(0);
                        Log.WriteInfo($"MainWindowViewModel.SendToEdit: onAirProvider.GetOnAir() took {(int)(DateTime.Now - start).TotalMilliseconds} ms");
                    }
                    // Blank data aborts the edit with a warning, and the edit tab stays active.
                    if (string.IsNullOrWhiteSpace(strData))
                    {
                        Log.WriteWarning($"MainWindowViewModel.SendToEdit: Error generating edit command for graphic {graphic.Name} from navigation {graphicNavigation.ToString()} and server type {aServer.Engine}");
                        return;
                    }

                    // Load data inside edit navigation.
                    editNavigation.Edit(strData);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private string ProcessOnAirProvider(Graphic graphic, Dictionary<string, object> additionalParameters, GraphicServer aServer, IOnAirProvider anOnAirProvider)
        {
            if (graphic == null || anOnAirProvider == null || aServer == null)
                return null;

            string result;
            try
            {
                // The provider gets a copy. Entries it adds do not reach the caller's dictionary,
                // and a null argument becomes an empty dictionary.
                var parameters = additionalParameters == null ? new Dictionary<string, object>() : new Dictionary<string, object>(additionalParameters);

                var queryResult = anOnAirProvider.GetOnAir(graphic, aServer, parameters);

                // Soon to be migrated to SendOnAir event model
                PushToLegacyAnchorPluginIfEnabled(graphic, parameters, queryResult, aServer);

                // Only the first string of the provider result is used. A null or empty array
                // gives null, which the caller reports as a generation error.
                result = queryResult != null && queryResult.Length >= 1 ? queryResult[0] : null;
            }
            catch (Exception)
            {
                // Any exception from the provider or the anchor push turns into a null result
                // here. The caller then logs it as a failed on-air command for that server.
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Builds a command and updates relevant graphic parameters for a command from/to the d3µ edit server.
        /// </summary>
        private void UpdateCommandForD3uEditServer(Graphic graphic, GraphicServer server)
        {
            var aWpfNavigationPlugin = FindNavigation(graphic);

            IOnAirProvider onAirProvider = aWpfNavigationPlugin as IOnAirProvider;
            if (onAirProvider == null)
                return;

            var results = onAirProvider.GetOnAir(graphic, server);
            // No result or an empty array leaves the graphic untouched.
            if (results == null || results.Length == 0)
                return;

            // Only the first command string is used to update the graphic's layer/channel data.
            LayerChannelManager.UpdateGraphicDataFromCommand(graphic, results[0]);
        }


        // Now some delegates for the Sport Extensions

        private DelegateSendCommandToAnchor _sendCommandToAnchor;

        private DelegateLoadTransform _loadTransform;

        private void PushToLegacyAnchorPluginIfEnabled(Graphic graphic, Dictionary<string, object> additionalParameters, string[] someOnAirData, GraphicServer aServer)
        {
            // Graphic form data goes in first. Additional parameters only fill keys the graphic
            // does not hold, so form data always wins. Example: form data {a=1} plus additional
            // {a=9, b=2} gives {a=1, b=2}.
            Dictionary<string, object> GetMergedParameters()
            {
                var mergedParameters = new Dictionary<string, object>();

                foreach (string key in graphic.FormDataKeys)
                {
                    mergedParameters.Add(key, graphic.GetFormData(key));
                }
                // NOTE: generic additional parameters should not override any data already specified in graphic instance form data.
                if (additionalParameters != null)
                {
                    // Caller can specify additional parameters that will also be added to the missing ones (if any)
                    foreach (var kvp in additionalParameters)
                    {
                        if(!graphic.HasFormData(kvp.Key))
                        {
                            mergedParameters.Add(kvp.Key, kvp.Value);
                        }
                    }
                }

                return mergedParameters;
            }


            if (graphic == null)
                return;

            // Exceptions here are swallowed, so the anchor push never stops the on-air command
            // from being built.
            try
            {
                // If anchor is not enabled, we don't have to do anything.
                var anchor = ApplicationLifecycle.ApplicationContext.Config.Get("AnchorLib/Enabled").Value;
                if (anchor != "true")
                    return;

                var mergedParameters = GetMergedParameters();
                // The delegate may hold methods from several plugins, and all of them run. It is
                // null when no plugin exposes SendCommandToAnchor, and then nothing happens.
                _sendCommandToAnchor?.Invoke(someOnAirData, graphic, aServer.Language, aServer.Engine, mergedParameters, TransformTypes.Normal);
            }
            catch (Exception)
            {
                // Ignore any exception!
                return;
            }
        }

        private void SendOnAir(Graphic graphic, GraphicServer server, string someData)
        {
            if (graphic == null || server == null)
                return;

            ApplicationLifecycle.Log.WriteDebug("Sending gfx on air data for graphic template ID [{0}].", graphic.TemplateId ?? "");

            // For D3u servers the command text is first rewritten from the graphic's layer/channel
            // data. After sending, the graphic data is read back from the final text, so both stay
            // aligned.
            if (server.Engine == GraphicServer.EngineType.D3U)
                someData = LayerChannelManager.UpdateCommandFromGraphicData(graphic, someData);

            server.Send(someData);

            if (server.Engine == GraphicServer.EngineType.D3U)
                LayerChannelManager.UpdateGraphicDataFromCommand(graphic, someData);
        }

        private static bool ShouldSkipSendOnAir(Graphic graphic, GraphicServer aServer)
        {
            if (graphic == null || aServer == null || aServer.Service != GraphicServer.ServiceType.PROD)
                return true;

            return graphic.Destination != null && !graphic.Destination.Contains("All") &&
                       !graphic.Destination.Contains(aServer.Name);
        }

        private static void UpdateGraphicsLayerAndChannelIfNeeded(Graphic graphic)
        {
            if (graphic == null)
                return;

            // Only a null layer takes the configured default. An empty string is kept as is.
            if (graphic.Layer == null)
            {
                var layersNode = ApplicationLifecycle.ApplicationContext.XmlConfig.Root.XPathSelectElement("layers");
                if (layersNode != null && layersNode.Attribute("default") != null)
                {
                    graphic.Layer = layersNode.Attribute("default").Value;
                }
            }

            // Only a null channel takes the configured default. A missing channels node or default
            // attribute leaves it null.
            if (graphic.Channel == null)
            {
                var channelsNode = ApplicationLifecycle.ApplicationContext.XmlConfig.Root.XPathSelectElement("channels");
                if (channelsNode != null && channelsNode.Attribute("default") != null)
                {
                    graphic.Channel = channelsNode.Attribute("default").Value;
                }
            }
        }

        #region Commands via video button

        /// <summary>
        /// Called when the LoadTransform command has executed.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        public void LoadTransformExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Handed to every plugin exposing LoadTransform; without one, nothing is done.
            _loadTransform?.Invoke(m_engines);
        }

        /// <summary>
        /// Called when the OpenAnchor command has executed: handed on by name, as the window hands
        /// commands to this view model, to every plugin with a public OpenAnchorExecuted.
        /// </summary>
        public void OpenAnchorExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            foreach (IPlugin aPlugin in ApplicationLifecycle.Factory.DiscoverSingletons<IPlugin>())
                aPlugin.GetType().GetMethod("OpenAnchorExecuted")?.Invoke(aPlugin, new object[] { sender, e });
        }


        #endregion
        #endregion

        #region Private Class

        private class JogShuttleCommandMapping
        {
            public JogShuttleButton Input { get; set; }
            public string Action { get; set; }
        }

        #endregion
    }
}
