using CefSharp;
using CefSharp.WinForms;
using Lanrilin.Magma.Playout.Controls.BucketBox;
using Lanrilin.Magma.Playout.Controls.Production;
using Lanrilin.Magma.Playout.Controls.Templates;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Framework.Logging;
using MvvmFoundation.Wpf;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Xceed.Wpf.AvalonDock.Layout;
using Xceed.Wpf.AvalonDock.Layout.Serialization;

namespace Lanrilin.Magma.Playout.Controls.Navigation
{
	public partial class NavigationView : UserControl
	{
		public static readonly DependencyProperty ActiveNavigationProperty = DependencyProperty.Register("ActiveNavigation", typeof(IWpfNavigation), typeof(NavigationView), new PropertyMetadata(ActiveNavigationPropertyChanged));
		public static readonly DependencyProperty HtmlNavigationProperty = DependencyProperty.Register("HtmlNavigation", typeof(string), typeof(NavigationView), new PropertyMetadata(HtmlNavigationPropertyChanged));
		public static readonly DependencyProperty ObjectForScriptingProperty = DependencyProperty.Register("ObjectForScripting", typeof(object), typeof(NavigationView), new PropertyMetadata(ObjectForScriptingPropertyChanged));
		public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register("SelectedItems", typeof(IList), typeof(NavigationView));
		private const string sharedMemoryPluginName = "SHARED MEMORY";
		private readonly Dictionary<IWpfNavigation, ChromiumWebBrowser> m_browsersNavigations = new Dictionary<IWpfNavigation, ChromiumWebBrowser>();
		private IWpfNavigation m_activeNavigation;

		public NavigationView()
		{
			InitializeComponent();

            m_rundown.ListBox.SelectionChanged += BucketBoxSelectionChanged;
            m_rundown.BucketSingleClick += RundownBucketSingleClick;

            m_templates.GraphicDoubleClick += TemplatesGraphicDoubleClick;
            m_templates.AddToRundown += TemplatesAddToRundown;
            DataContextChanged += NavigationViewDataContextChanged;
		}

		public IWpfNavigation ActiveNavigation
		{
			get => (IWpfNavigation)GetValue(ActiveNavigationProperty);
            set => SetValue(ActiveNavigationProperty, value);
		}

		public string HtmlNavigation
		{
			get => (string)GetValue(HtmlNavigationProperty);
            set => SetValue(HtmlNavigationProperty, value);
		}

		public object ObjectForScripting
		{
			get => GetValue(ObjectForScriptingProperty);
            set => SetValue(ObjectForScriptingProperty, value);
		}

		public IList SelectedItems
		{
			get => (IList)GetValue(SelectedItemsProperty);
            set => SetValue(SelectedItemsProperty, value);
		}

		private static Logger Log => Logger.Get("Controls");

		public List<LayoutAnchorable> PreviewPluginsAnchorables { get; private set;  } = new List<LayoutAnchorable>();
		public List<LayoutAnchorable> LoadedAnchorablePlugins { get; private set; } = new List<LayoutAnchorable>();

		private static void ActiveNavigationPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
		{
			var browserNavigation = dependencyObject as NavigationView;
			var viewModel = browserNavigation.DataContext as NavigationViewModel;
			browserNavigation.m_activeNavigation = (IWpfNavigation)e.NewValue;
			var browserNavigationChild = browserNavigation.m_browsersNavigations[browserNavigation.m_activeNavigation];
			browserNavigation.m_browserNavigationHost.Child = browserNavigationChild;
			viewModel.ActiveBrowser = browserNavigationChild;

			bool zoomRead = false;
			try
			{
				var zoomResult = browserNavigationChild.GetZoomLevelAsync();
				if (zoomRead = zoomResult.Wait(2000))
				{
					var sResultZoom = (int)Math.Round(Math.Pow(1.2, zoomResult.Result)*100);
					viewModel.WebBrowserZoom = sResultZoom + "%";
				}
			}
			catch (Exception){}
			
			if (!zoomRead)
			{
				viewModel.WebBrowserZoom = "100%";
			}
		}

		private static void ObjectForScriptingPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
		{
				var browserNavigation = dependencyObject as NavigationView;
				if (browserNavigation == null)
					return;
			
				try
				{
					foreach (var browserNavigationChild in browserNavigation.m_browsersNavigations)
					{
						browserNavigationChild.Value.JavascriptObjectRepository.Register("magma", e.NewValue, isAsync: false, options: null);
						browserNavigationChild.Value.JavascriptObjectRepository.Register("magmaAsync", e.NewValue, isAsync: true, options: null);
					}
				}
				catch (Exception ex)
				{
					Log.WriteError($"ObjectForScriptingPropertyChanged: RegisterJsObject exception: {ex}");
				}
		}

		private static void HtmlNavigationPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
		{
			if (!(dependencyObject is NavigationView browserNavigation) || !(browserNavigation.DataContext is NavigationViewModel viewModel))
			{
				return;
			}

			var browser = browserNavigation.m_browsersNavigations[viewModel.ActiveNavigation];
			var html = ((string)e.NewValue).Trim();
			if (!html.StartsWith("<"))
			{
				Uri newUri = null;
				if (browserNavigation.GetHtmlDocument(browser) != null)
				{
					if (browser.Address != null)
					{
						newUri = new Uri(browser.Address);
						if (!string.IsNullOrEmpty(newUri.Fragment))
						{
							try
							{
								newUri = new Uri(newUri, newUri.Fragment.Substring(1));
							}
							catch (Exception) {}
						}
					}
				}

				if (newUri == null || newUri.AbsoluteUri != html)
				{
					try
					{
						browser.Load(html);
						
					}
					catch (Exception ex)
					{
						Log.WriteError("HtmlNavigationPropertyChanged exception: {0}", ex.ToString());
					}

				}
				//special case: one click on selected item, we have not this event
				else if (((string)e.NewValue).Last() == ' ')
				{
					browser.Reload(true);
				}
			}
			else
			{
				browser.LoadHtml(html, "http://localhost/unknown.html");
			}

			if (!ReferenceEquals(browserNavigation.m_activeNavigation, viewModel.ActiveNavigation))
			{
				viewModel.ActiveNavigation = browserNavigation.m_activeNavigation;
				browserNavigation.HtmlNavigation = (string)e.OldValue;
			}
		}

		public LayoutAnchorable AddPreviewAnchorable(IWpfPreview previewPlugin, bool afterLoad)
		{
			var button = new Button
			{
				ToolTip = "Options",
				Margin = new Thickness(3),
				Content = "Options",
				HorizontalAlignment = HorizontalAlignment.Right,
				Width = 100,
				Tag = previewPlugin
			};
			button.Click += OptionsButtonClick;
			button.SetValue(Grid.RowProperty, 0);

			var previewPluginComponent = previewPlugin.GetWPFComponent();
			previewPluginComponent.SetValue(Grid.RowProperty, 1);

			var container = new Grid();
			container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
			container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
			
			
			if (LoadedAnchorablePlugins.Count == 0 && !afterLoad)
			{
				if (!(previewPluginComponent.Parent is Grid)) container.Children.Add(previewPluginComponent);
				if (string.Equals(previewPlugin.ServiceName(), sharedMemoryPluginName, StringComparison.InvariantCultureIgnoreCase))
				{
					container.Children.Add(button);
				}
				var previewPluginPanel = new LayoutAnchorable {CanAutoHide = false, Title = previewPlugin.ServiceName().ToUpperInvariant(), Content = container, ContentId = "m_previewPlugin_" + previewPlugin.ServiceName() };

				_previewAncorablePanel.Children.Add(previewPluginPanel);
				_previewAncorablePanel.SelectedContentIndex = 0;
				PreviewPluginsAnchorables.Add(previewPluginPanel);
				return previewPluginPanel;
			}

			if (LoadedAnchorablePlugins.Count == 0 & afterLoad)
			{
				if (!(previewPluginComponent.Parent is Grid)) container.Children.Add(previewPluginComponent);
				container.Children.Add(button);
				var previewPluginPanel = new LayoutAnchorable {CanAutoHide = false, Title = previewPlugin.ServiceName().ToUpperInvariant(), Content = container, ContentId = "m_previewPlugin_" + previewPlugin.ServiceName() };
				
				
				_previewAncorablePanel = m_avalonDockingManager.Layout.Descendents().OfType<LayoutAnchorablePane>().LastOrDefault();
				_previewAncorablePanel.Children.Add(previewPluginPanel);
				_previewAncorablePanel.SelectedContentIndex = 0;
				PreviewPluginsAnchorables.Add(previewPluginPanel);
				return previewPluginPanel;
			}

			if (LoadedAnchorablePlugins.Count > 0)
			{
			
				if (LoadedAnchorablePlugins.Find(a => a.ContentId == "m_previewPlugin_" + previewPlugin.ServiceName()) != null)
					return null;
		
				var loadedAnchorable = LoadedAnchorablePlugins.Find(a => a.ContentId == "m_previewPlugin_" + previewPlugin.ServiceName());
				
				if (loadedAnchorable != null)
				{
					loadedAnchorable.Content = container;
					PreviewPluginsAnchorables.Add(loadedAnchorable);
					_previewAncorablePanel.Children.Add(loadedAnchorable);
					_previewAncorablePanel.SelectedContentIndex = 0;
					return loadedAnchorable;
				}
				
				var previewPluginPanel = new LayoutAnchorable {CanAutoHide = false, Title = previewPlugin.ServiceName().ToUpperInvariant(), Content = container, ContentId = "m_previewPlugin_" + previewPlugin.ServiceName()};
				
				container.Children.Add(previewPluginComponent);
				container.Children.Add(button);
				_previewAncorablePanel = m_avalonDockingManager.Layout.Descendents().OfType<LayoutAnchorablePane>().LastOrDefault();
				_previewAncorablePanel.Children.Add(previewPluginPanel);
				_previewAncorablePanel.SelectedContentIndex = 0;
				PreviewPluginsAnchorables.Add(previewPluginPanel);
				return previewPluginPanel;
			}

			return null;
		}

		public void ReplaceOnAirPanel(IWpfPreview previewPlugin)
		{
			var previewPluginComponent = previewPlugin.GetWPFComponent();
			previewPluginComponent.SetValue(Grid.RowProperty, 1);
			if (((NavigationViewModel) DataContext).ProductionViewModel.OnAirPanelMode == ProductionViewModel.OnAirPanelType.Discovery)
			{
				m_productionAnchorablePane.Children.RemoveAt(0);
			}
            var avalonPanel = new LayoutAnchorable { CanAutoHide = false, Title = previewPlugin.ServiceName().ToUpperInvariant(), Content = previewPluginComponent, ContentId = "m_productionAnchorable" };
            m_productionAnchorablePane.Children.Add(avalonPanel);
            m_productionAnchorablePane.SelectedContentIndex = 0;
		}

		public void SaveLayout(string fileName)
		{
			var layoutSerializer = new XmlLayoutSerializer(m_avalonDockingManager);
			
			var myPath= Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MagmaPlayout";
			if (!Directory.Exists(myPath))
			{
				Directory.CreateDirectory(myPath);
			}
			using (var writer = new StreamWriter($@"{myPath}\AvalonDock_{fileName}.config"))

			{

				layoutSerializer.Serialize(writer);
			}
		}
		
		public bool LoadLayout(string fileName)
		{
			var layoutSerializer = new XmlLayoutSerializer(m_avalonDockingManager);

			var myPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MagmaPlayout";

			layoutSerializer.LayoutSerializationCallback += SerializerLayoutSerializationCallback;
			try
			{
				if (Directory.Exists(myPath))
				{
					using (var reader = new StreamReader($@"{myPath}\AvalonDock_{fileName}.config"))
					{
						layoutSerializer.Deserialize(reader);
					}

					return true;
				}
				return false;
			}
			catch
			{
				return false;
			}

			
		}

		public void RestoreAnchorablesLayout()
		{
			for (int i = 0; i < PreviewPluginsAnchorables.Count; i++)
			{
				var previewPluginFound = LoadedAnchorablePlugins.Find(a => a.ContentId == PreviewPluginsAnchorables[i].ContentId);
				if (previewPluginFound != null)
					PreviewPluginsAnchorables[i] = previewPluginFound;
			}
		}

		public void CloseRemovedPlugins()
		{
			foreach (var anchorable in LoadedAnchorablePlugins)
			{
				var previewFound = PreviewPluginsAnchorables.FirstOrDefault(a => a.ContentId == anchorable.ContentId);
				if (previewFound == null) anchorable.Close();
			}
		}

		private string GetHtmlDocument(ChromiumWebBrowser browser)
		{
			if (browser.InvokeRequired)
			{
				return (string)browser.Invoke(new Func<ChromiumWebBrowser, string>(GetHtmlDocument), browser);
			}

			if (browser.IsBrowserInitialized)
			{
				try
				{
					var sourceTask = browser.GetSourceAsync();
					if (sourceTask.Wait(2000))
					{
						browser.Tag = sourceTask.Result;
					}
				}
				catch (Exception) {}
			}

			return browser.Tag as string;
		}

		public void HideBrowserPanel()
		{
			m_browserNavigationAnchorable.Hide(true);
		}

		public void ShowBrowserPanel()
		{
			m_browserNavigationAnchorable.Show();
		}

		public void TogglePlayerPanel()
		{
			m_playerAnchorable.IsVisible = !m_playerAnchorable.IsVisible;
		}
		
		public void ToggleProductionPanel()
		{
			m_productionAnchorable.IsVisible = !m_productionAnchorable.IsVisible;
		}

		public void ToggleRundownPanel()
		{
			m_rundownAnchorable.IsVisible = !m_rundownAnchorable.IsVisible;
		}

		public void ToggleTemplatesPanel()
		{
			m_templatesAnchorable.IsVisible = !m_templatesAnchorable.IsVisible;
		}
		
		public void TogglePreviewPanel(string panelContentId)
		{
			for (int i = 0; i < PreviewPluginsAnchorables.Count; i++)
			{
				if (panelContentId == PreviewPluginsAnchorables[i].ContentId)
				{
					PreviewPluginsAnchorables[i].IsVisible = !PreviewPluginsAnchorables[i].IsVisible;
                }
			}
		}

		internal Task<WebBrowserScriptEvaluationResults> InvokeScript(IWpfNavigation navigation, string sScriptName, object[] args)
		{
			if (navigation == null)
			{
				navigation = m_activeNavigation;
			}

			var browser = m_browsersNavigations[navigation];
            if (browser.InvokeRequired)
			{
				return browser.Invoke(new Func<IWpfNavigation, string, object[], Task<WebBrowserScriptEvaluationResults>>(InvokeScript), navigation, sScriptName, args) as Task<WebBrowserScriptEvaluationResults>;
			}
			int nTimeout;
			int.TryParse(((NavigationViewModel) DataContext).ApplicationContext.Config.Get("Chromium/invokeTimeout", "10").Value, out nTimeout);
			nTimeout *= 1000; //from second to milliseconds

            var wait = nTimeout;
			while (wait > 0)
			{
				if (browser.CanExecuteJavascriptInMainFrame)
				{
					break;
				}

				Thread.Sleep(100);
				wait -= 100;
			}

			if (wait != nTimeout)
			{
				Log.WriteInfo("InvokeScript {0} waited for browser to be able to execute javascripts for {1} ms", sScriptName, nTimeout - wait);
			}

			try
			{
				var task = browser.EvaluateScriptAsync(TimeSpan.FromMilliseconds(wait), sScriptName, args);
				return task.ContinueWith(t =>
				{
					if (t == null)
						return WebBrowserScriptEvaluationResults.Null();

					if (!t.IsCompleted)
						t.Wait(TimeSpan.FromMilliseconds(wait));

					return WebBrowserScriptEvaluationResults.From(t.Result);
				});
			}
			catch (Exception ex)
			{
				Log.WriteWarning("InvokeScript {0} exception {1}", sScriptName, ex);
				return null;
			}
		}			

		private void InitializeBrowsers()
		{
			CefSharpSettings.SubprocessExitIfParentProcessClosed = true;
			CefSharpSettings.ConcurrentTaskExecution = true;
			var settings = new CefSettings
			{
				BrowserSubprocessPath = Path.GetFullPath(@"x64\CefSharp.BrowserSubprocess.exe"),
			};
#if DEBUG
			settings.RemoteDebuggingPort = 9222;
#endif
			Cef.EnableHighDPISupport();
			
			settings.CefCommandLineArgs.Add("force-device-scale-factor", "1");
            settings.CefCommandLineArgs.Add("enable-media-stream","1");
			Cef.Initialize(settings, performDependencyCheck: false, browserProcessHandler: null);

			var viewModel = (NavigationViewModel)DataContext;
			foreach (var navigation in viewModel.NavigationController.Navigations)
			{
				var navigationBrowser = new ChromiumWebBrowser("", null)
				{
					DownloadHandler = new DownloadHandler(),
					Name = navigation.GetType().ToString(),
					
				};

				navigationBrowser.LoadingStateChanged += BrowserNavigationLoadingStateChanged;
				navigationBrowser.FrameLoadEnd += BrowserFrameLoadEndhandler; //on all frame loaded
				navigationBrowser.IsBrowserInitializedChanged += OnIsBrowserInitializedChanged;
				
				navigationBrowser.KeyboardHandler = new ChromiumKeyboardHandler(Log, cmd =>
				{
					Task.Factory.StartNew(() =>
					{
						Dispatcher.Invoke(new Action(() =>
							{
								cmd.Execute(null,this);
							}));
					});
				});

				m_browsersNavigations[navigation] = navigationBrowser;
			}

			if (m_browsersNavigations.Count > 0)
			{
				m_activeNavigation = m_browsersNavigations.First().Key;
				m_browserNavigationHost.Child = m_browsersNavigations.First().Value;
			}

			if (viewModel.Navigations.Count > 1)
			{
				foreach (var item in viewModel.Navigations)
				{
					m_navigationButtons.Items.Add(new TabItem
					{
						Tag = item.Key == viewModel.Navigations.First().Key,
						DataContext = item.Key,
						Visibility = Visibility.Visible,
						Header = item.Value.ToUpperInvariant()
					});
				}
			}
		}

        private void OnIsBrowserInitializedChanged(object sender, EventArgs e)
        {
            if (sender is ChromiumWebBrowser)
            {

                var chromium = sender as ChromiumWebBrowser;
                if(chromium.IsBrowserInitialized)
                {
                    var address = chromium.Address;
                    chromium.IsBrowserInitializedChanged -= OnIsBrowserInitializedChanged;

                    Application.Current.Dispatcher.Invoke(() => { 
                        chromium.Load(address); 
                    });
                }
            }
        }

		private void BucketBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			
			var listBox = sender as ListBox;
			if (e.AddedItems.Count > 0)
			{
				if (listBox != m_rundown.ListBox)
				{
					m_rundown.ListBox.SelectedItems.Clear();
				}

				SelectedItems = new ArrayList(listBox.SelectedItems);
			}
		}

	
		private void BrowserFrameLoadEndhandler(object sender, FrameLoadEndEventArgs e)
		{
			var newUrl = e.Url;
		}

		private void BrowserNavigationLoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
		{
			var browser = sender as ChromiumWebBrowser;
			if (browser.InvokeRequired)
			{
				browser.Invoke(new Action<object, LoadingStateChangedEventArgs>(BrowserNavigationLoadingStateChanged), sender, e);
				return;
			}
			var url = new Uri(browser.Address);
			var viewModel = (NavigationViewModel) DataContext;
			IWpfNavigation navigation = viewModel.NavigationController.FindNavigationForPath(url, true);
            
            if (e.IsLoading)
			{
				navigation?.NavigateTo(url);
			}
			else if (navigation != null)
			{
				if (navigation.NavigatedTo(browser.Address, GetHtmlDocument(browser)))
				{
					m_rundown.ListBox.SelectedItems.Clear();
				}
				else
				{
					ListBox selList = null;
					if (m_rundown.ListBox.SelectedItems.Count > 0)
					{
						selList = m_rundown.ListBox;
					}
					
					if (selList != null) ((ListBoxItem)selList.ItemContainerGenerator.ContainerFromItem(selList.SelectedItems[0])).Focus();
				}
			}
		}

		private void NavigationButtonsSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var tab = m_navigationButtons.SelectedItem as TabItem;
			if (tab != null)
			{
				var iNav = tab.DataContext as IWpfNavigation;
				if (iNav != null)
				{
					var viewModel = DataContext as NavigationViewModel;
					if (viewModel != null)
					{
						viewModel.ActiveNavigation = iNav;
						if (!(tab.Tag is bool && (bool) tab.Tag))
						{
							tab.Tag = true;
							viewModel.NavigationController.NavigationGoto(iNav.GetHome());
						}
					}
				}
			}
		}

		private void RundownBucketSingleClick(object sender, EventArgs e)
		{
			(DataContext as NavigationViewModel).SelectedItems?.Clear();
		}

		private void TemplatesGraphicDoubleClick(object sender, EventArgs e)
		{
			(m_rundown.DataContext as BucketBoxViewModel).Bucket.Add((m_templates.ListBox.SelectedItems[0] as Graphic).Clone() as Graphic);
		}

        private void TemplatesAddToRundown(object sender, Graphic e)
        {
            (m_rundown.DataContext as BucketBoxViewModel).Bucket.Add(e);
        }

		private void ViewModelHtmlDocumentRequested(object sender, WpfHtmlNavigationHtmlDocumentRequestedEventArgs e)
		{
			var browser = m_browsersNavigations[e.Navigation];
			e.Url = browser.Address;
            e.Html = GetHtmlDocument(browser);
		}

		private void ViewModelCanInvokeScript(object sender, WpfHtmlNavigationCanInvokeScriptEventArgs e)
		{
			var browser = m_browsersNavigations[e.Navigation];
			e.Result = browser.CanExecuteJavascriptInMainFrame;
		}

		private void ViewModelScriptInvoked(object sender, WpfHtmlNavigationScriptInvokedEventArgs e)
		{
			e.Task = InvokeScript(e.Navigation, e.ScriptName, e.Args);
		}

		private void NavigationViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var viewModel = DataContext as NavigationViewModel;
			if (viewModel == null)
				return;

			InitializeBrowsers();
			
			viewModel.HtmlDocumentRequested += ViewModelHtmlDocumentRequested;
			viewModel.ScriptInvoked += ViewModelScriptInvoked;
			viewModel.CanInvokeScript += ViewModelCanInvokeScript;

			viewModel.IncreaseZoomEvent += BrowserIncreaseZoomClick;
			viewModel.DecreaseZoomEvent += BrowserDecreaseZoomClick;
			viewModel.DefaultZoomEvent += BrowserDefaultZoomClick;
			viewModel.PropertyChanged += ViewModelPropertyChanged;

			viewModel.NavigationRequestEvent += NavigationRequested;
			m_playerAnchorable.IsVisible = viewModel.IsVideoPlayerEnabled;
		}
		
		private void BrowserIncreaseZoomClick(object sender, WebBrowserZoomChangedArgs e)
		{
			var zoomResult = m_browsersNavigations[m_activeNavigation].GetZoomLevelAsync();
			if (zoomResult.Wait(2000))
			{
				e.ZoomLevel = (int)Math.Round(Math.Pow(1.2, zoomResult.Result) * 100) + 10;
			}
			else
			{
				e.ZoomLevel = 100;
			}
			m_browsersNavigations[m_activeNavigation].SetZoomLevel(Math.Log(e.ZoomLevel / 100.0) / Math.Log(1.2));
		}

		private void BrowserDecreaseZoomClick(object sender, WebBrowserZoomChangedArgs e)
		{
			var zoomResult = m_browsersNavigations[m_activeNavigation].GetZoomLevelAsync();
			if (zoomResult.Wait(2000))
			{
				e.ZoomLevel = Math.Max((int)Math.Round(Math.Pow(1.2, zoomResult.Result) * 100) - 10, 10);
			}
			else
			{
				e.ZoomLevel = 100;
			}
			m_browsersNavigations[m_activeNavigation].SetZoomLevel(Math.Log(e.ZoomLevel / 100.0) / Math.Log(1.2));
		}

		private void BrowserDefaultZoomClick(object sender, WebBrowserZoomChangedArgs e)
		{
			m_browsersNavigations[m_activeNavigation].SetZoomLevel(0);
			e.ZoomLevel = 100;
		}

		private void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var viewModel = sender as NavigationViewModel;

			if (e.PropertyName == "ActiveNavigation")
			{
				foreach (TabItem tab in m_navigationButtons.Items)
				{
					if (ReferenceEquals(tab.DataContext, viewModel.ActiveNavigation))
					{
						m_navigationButtons.SelectedItem = tab;
						break;
					}
				}
			}
            else if (e.PropertyName == "SelectedItems")
            {
				var selected = viewModel.SelectedItems[0];
				Application.Current.Dispatcher.Invoke(() =>
				{
					m_rundown.ListBox.SelectedItem = selected;
				});
            }
			else if (e.PropertyName == "RundownFileName")
			{
				m_rundownAnchorable.Title = "RUNDOWN: " + viewModel.RundownFileName;
			}
			else if (e.PropertyName == "RundownRefresh")
			{
				CollectionViewSource.GetDefaultView(m_rundown.ListBox.ItemsSource).Refresh();
			}
		}

		private void NavigationRequested(Object sender, WebBrowserNavigationRequestedArgs e)
		{
			if (e == null) return;
			ChromiumWebBrowser browser;
			browser = m_browsersNavigations[m_activeNavigation];
			switch (e.operation)
			{
				case BrowserNavigationOperation.Load:
					browser.Load(e.url);
					break;
				case BrowserNavigationOperation.Refresh:
					browser.Reload();
					break;
				case BrowserNavigationOperation.Reload:
					browser.Reload(true);
					break;
			}
		}
		#region LAYOUT MANAGEMENT

		private void OptionsButtonClick(object sender, RoutedEventArgs e)
		{
			((sender as Button).Tag as IWpfPreview).ToggleOptions();
		}

		private void SerializerLayoutSerializationCallback(object sender, LayoutSerializationCallbackEventArgs e)
		{

			switch (e.Model.ContentId)
			{
				case "m_browserNavigationAnchorable":
					m_browserNavigationAnchorable = (LayoutAnchorable)e.Model;
					break;
				case "m_productionAnchorable":
					m_productionAnchorable = (LayoutAnchorable)e.Model;
					break;
				case "m_rundownAnchorable":
					m_rundownAnchorable = (LayoutAnchorable)e.Model;
					break;
				case "m_playerAnchorable":
					m_playerAnchorable = (LayoutAnchorable)e.Model;
					break;
				case "m_templatesAnchorable":
					m_templatesAnchorable = (LayoutAnchorable)e.Model;
					break;
				default:
					SetLoadedAnchorablePlugins((LayoutAnchorable)e.Model);
					break;
			}

		}

		private void SetLoadedAnchorablePlugins(LayoutAnchorable anchorable)
		{
			LoadedAnchorablePlugins.Add(anchorable);

		}

		#endregion
	}
}
