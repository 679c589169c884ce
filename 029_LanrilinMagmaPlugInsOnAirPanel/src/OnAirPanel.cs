/*
 * Embeds a web page in a WPF tab through a Chromium browser and connects it to the studio graphic
 * servers in both directions. OnStartup reads the page URL and tab name from config.
 * GetWPFComponent then builds the host grid, and the browser is created on the host's first Loaded
 * event. From then on, packets and connection changes from D3U non-preview servers are pushed into
 * page JavaScript. The page calls back through ExtensionsForWeb to send commands, drive the main
 * window and rebuild the layer and channel structure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Playout.Controls.Production;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.Helpers;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Magma.Playout.Core.Scripting;
using Lanrilin.Magma.Playout.Core.ServerComm;
using Lanrilin.Magma.Playout.Windows;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using System.Windows.Forms;
using Lanrilin.Magma.Playout.Core.GraphicServers;

namespace Lanrilin.Magma.PlugIns.OnAirPanel
{
	[Lanrilin.Magma.Playout.Core.ComponentModel.Component]
	public class OnAirPanel : IPlugin, IWpfPreview
	{
		private IApplicationContext m_AppContext;
		/// <summary>
		/// Default label, replaced in OnStartup when the config supplies a tab name.
		/// </summary>
		private string _tabName = "ON AIR";
		/// <summary>
		/// Set in OnStartup and used when the browser is created, so startup has to run before the
		/// host loads.
		/// </summary>
		private string _url;

		System.Windows.Forms.Integration.WindowsFormsHost _wfhPreviewViewer;
		/// <summary>
		/// Placeholder child of the host until OnLoad swaps in the browser.
		/// </summary>
		System.Windows.Forms.Panel _processPanel;
		Grid _grid;
		/// <summary>
		/// WPF can raise Loaded again when the host re-enters the visual tree; this flag keeps a
		/// second browser and duplicate event subscriptions from being created.
		/// </summary>
		private bool _isInitialized = false;
		/// <summary>
		/// Deferred LINQ query, so each enumeration re-runs the filter over the collection returned
		/// by GetGraphicServers.
		/// </summary>
		private IEnumerable<GraphicServer> _studioServers;
		private ChromiumWebBrowser _browser;
		private List<GraphicServer> _d3u = new List<GraphicServer>();

		internal static string Folder
		{
			get { return "OnAirPanel"; }
		}

		internal static Logger Log
		{
			get { return Logger.Get(OnAirPanel.Folder); }
		}

		[ComponentConstructor]
		public OnAirPanel(IApplicationContext appContext)
		{
			m_AppContext = appContext;
		}

		public string ServiceName()
		{
			return _tabName;
		}

		/// <summary>
		/// Builds a one-column star-sized grid around a WindowsFormsHost, then waits for Loaded
		/// before creating the browser.
		/// </summary>
		public Grid GetWPFComponent()
		{
			_processPanel = new System.Windows.Forms.Panel();
			_grid = new Grid();
			_wfhPreviewViewer = new WindowsFormsHost();
			_wfhPreviewViewer.Child = _processPanel;

			ColumnDefinition colDef = new ColumnDefinition();
			colDef.Width = new System.Windows.GridLength(1, GridUnitType.Star);
			_grid.ColumnDefinitions.Add(colDef);

			_grid.Children.Add(_wfhPreviewViewer);
			_wfhPreviewViewer.Loaded += OnLoad;
			return _grid;
		}

		public void ToggleOptions()
		{
		}

		public void OnStartup()
		{
			// Keys are prefixed with the folder name, e.g. "OnAirPanel/url"; if Config is null,
			// the null-conditional leaves both values null.
			_url = m_AppContext.Config?.Get(OnAirPanel.Folder + "/url").Value;
			var tabName = m_AppContext.Config?.Get(OnAirPanel.Folder + "/tabName").Value;
			if (tabName != null)
				_tabName = tabName;
		}

		private void OnLoad(object sender, RoutedEventArgs e)
		{
			if (_isInitialized) return;
			_browser = new ChromiumWebBrowser(_url);
			var options = new BindingOptions();
			options.CamelCaseJavascriptNames = false;
			// Turning off camel-casing keeps member names exactly as declared when the page reads
			// them.
			_browser.JavascriptObjectRepository.Register("__CONFIG", new { }, false, options);
			_wfhPreviewViewer.Child = _browser;
			_isInitialized = true;
			// Keeps only servers with the D3U engine whose service is not Preview.
			_studioServers = m_AppContext.GetGraphicServers().Where(x => x.Engine == GraphicServer.EngineType.D3U && x.Service != GraphicServer.ServiceType.Preview);
			foreach (var s in _studioServers)
			{
				_d3u.Add(s);
				s.ServerComm.PacketReceived += D3uPacketReceived;
				s.ServerComm.PropertyChanged += D3uPropertyChanged;
			}
			// A single dispatcher is bound twice: "magma" for synchronous calls and "magmaAsync"
			// (isAsync true) for promise-based calls.
			var sed = new ScriptingExtensionDispatcher(new List<IScriptingExtension> { new ExtensionsForWeb(m_AppContext, Log, _studioServers) });
			_browser.JavascriptObjectRepository.Register("magma", sed, false);
			_browser.JavascriptObjectRepository.Register("magmaAsync", sed, true);
		}

		private void D3uPacketReceived(IServerComm sender, string sPacket)
		{
			try
			{
				var serverName = GetServerNameByConnectionString(sender.Connection);
				// JSON-serializing the packet turns it into a valid JS string literal, e.g. a"b
				// becomes "a\"b". The call waits until the page has loaded, and failures are
				// logged rather than rethrown.
				_browser.ExecuteScriptAsyncWhenPageLoaded($"D3uPacketReceived({JsonConvert.SerializeObject(sPacket)}, `{serverName}`)");
			}
			catch (Exception ex)
			{
				Log.WriteError("D3uPacketReceived cannot invoke javascript, ex={0}", ex);
			}
		}

		private void D3uPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Reacts only to ConnectionStatus changes; every other property change is ignored.
			if (e.PropertyName == "ConnectionStatus")
			{
				var statusKnown = false;
				var connected = false;
				var serverComm = (sender as IServerComm);
				if (serverComm.ConnectionStatus == ConnectionStatusType.CONNECTED)
				{
					statusKnown = true;
					connected = true;
				}
				else if (serverComm.ConnectionStatus == ConnectionStatusType.DISCONNECTED)
				{
					statusKnown = true;
					connected = false;
				}
				// Only CONNECTED (true) and DISCONNECTED (false) reach the page; any other
				// status is dropped.
				if (!statusKnown) return;
				var serverName = GetServerNameByConnectionString(serverComm.Connection);
				// The flag serializes to a bare true or false in the script call.
				_browser.ExecuteScriptAsyncWhenPageLoaded($"D3uConnectionChange({JsonConvert.SerializeObject(connected)}, `{serverName}`)");
			}
		}

		/// <summary>
		/// Maps an event's sender back to a server name by matching its connection string, taking
		/// the first match.
		/// </summary>
		private string GetServerNameByConnectionString(string connectionString)
		{
			return _studioServers.Where(ss => ss.ServerComm.Connection == connectionString).FirstOrDefault().Name;
		}
	}

	[ComVisible(true)]
	[Lanrilin.Magma.Playout.Core.ComponentModel.Component(ExplicitRegistration = true)]
	class ExtensionsForWeb : IScriptingExtension
	{
		public string ScriptingExtensionId
		{
			// The plugin's folder name doubles as the extension ID.
			get { return OnAirPanel.Folder; }
		}

		private IApplicationContext m_AppContext;
		private Logger m_Log;
		private IEnumerable<GraphicServer> m_studioServers;

		public ExtensionsForWeb(IApplicationContext appContext, Logger Log, IEnumerable<GraphicServer> studioServers)
		{
			this.m_AppContext = appContext;
			this.m_Log = Log;
			this.m_studioServers = studioServers;
		}

		/// <summary>
		/// A null or empty server sends to every studio server. Otherwise the command goes to each
		/// server with that exact name, so duplicate names all receive it.
		/// </summary>
		public void SendCommand(string command, string server = null)
		{
			var servers = m_studioServers;
			if (!string.IsNullOrEmpty(server))
			{
				servers = m_studioServers.Where(ss => ss.Name == server);
			}
			foreach (var s in servers)
			{
				s.Send(command);
			}
		}

		public void SendCommandEnum(GraphicServerCommand command, string channel, string layer)
		{
			// Calls from the page arrive off the WPF UI thread, so the main window's view model is
			// reached through Dispatcher.Invoke. The layer name is turned into its label first.
			System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				((System.Windows.Application.Current.MainWindow as MainWindowView).DataContext
				as MainWindowViewModel
				).SendGraphicServerCommand(command, LayerChannelManager.GetLabelFromLayer(layer), channel);
			}));
		}

		public void EditScene()
		{
			System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				var mainViewModel = (System.Windows.Application.Current.MainWindow as MainWindowView).DataContext
				as MainWindowViewModel;
				// Sends the graphic last put on air to the editor.
				mainViewModel.SendToEdit(mainViewModel.LastGraphicOnAir);
			}));
		}

		public void UpdateStructure(List<string> channels, List<string> layers, string productionWorkflow)
		{
			// Stops early on an empty channel list, an empty layer list or an empty workflow; null
			// lists pass this check.
			if (channels?.Count == 0 || layers?.Count == 0 || string.IsNullOrEmpty(productionWorkflow))
				return;
			System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				var mainViewModel = (System.Windows.Application.Current.MainWindow as MainWindowView).DataContext
				as MainWindowViewModel;
				// Clears the existing layers so the structure is rebuilt rather than appended to.
				mainViewModel.NavigationViewModel.ProductionViewModel.Layers.Clear();
				StringBuilder strBuilder = new StringBuilder(3);
				var channelsList = new List<GraphicsChannelDesc>(2);
				if (channels != null && channels.Count >= 2)
				{
					// THE ORDERING BELOW IS WELL DEFINED!!! DON'T SWAP IT
					channelsList.Add(new GraphicsChannelDesc(GraphicsChannelId.New(), channels[1], channels[1], string.Empty));
					channelsList.Add(new GraphicsChannelDesc(GraphicsChannelId.New(), channels[0], channels[0], string.Empty));
				}
				else if (channels != null && channels.Count == 1)
				{
					channelsList.Add(new GraphicsChannelDesc(GraphicsChannelId.New(), channels[0], channels[0], string.Empty));
				}
				for (var i = 0; i < layers.Count; ++i)
				{
					// Each layer gets its own GraphicsChannel objects built from the shared
					// channel descriptions.
					var preview = channelsList.Count > 1 ? new GraphicsChannel(channelsList[1]) : null;
					var program = channelsList.Count > 0 ? new GraphicsChannel(channelsList[0]) : null;
					var layerName = layers[i];
					strBuilder.Clear();
					// Layer IDs are numbered from 1, so the third layer gets "L3".
					strBuilder.Append("L");
					strBuilder.Append(i + 1);
					var layerId = strBuilder.ToString();
					var layer = new GraphicsLayer(new GraphicsLayerDesc(GraphicsLayerId.New(), layerName, layerId, string.Empty), preview, program);
					mainViewModel.NavigationViewModel.ProductionViewModel.Layers.Add(new LayerViewModel(layer));
				}
				// Passes the raw lists to LayerChannelManager, the same class that SendCommandEnum
				// uses to look up layer labels.
				LayerChannelManager.PopulateFromDiscovery(channels, layers);
			}));
		}

		public void LogInfo(string serverName, string productionWorkflow)
		{
			// Writes the discovery result the page reports to the plugin's log.
			m_Log.WriteInfo("On Air Panel: Discovery: Server: {0}, ProductionWorkflow: {1}", serverName, productionWorkflow);
		}
	}
}
