using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Xceed.Wpf.AvalonDock.Layout;
using Lanrilin.Magma.Playout.Controls.Navigation;
using Lanrilin.Magma.Playout.Controls.Plugin;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Magma.Playout.Controls.Player;
using Lanrilin.Magma.Playout.Controls.Production;
using Xceed.Wpf.Toolkit;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace Lanrilin.Magma.Playout.Windows
{
	public partial class MainWindowView: Window
	{
		private const string _previewPluginPrefix = "m_previewPlugin_";
		private const string _previewPluginOnAir  = "m_previewPlugin_ON AIR";

		private const string theMessageBoxStyleName = "MagmaMessageBox";

		private readonly string m_exitLayoutName = "Layout_Exit"; 
		private readonly string m_defaultLayoutName = "Layout_Default"; 

		public MainWindowView()
		{
			ApplicationLifecycle.Log.WriteInfo("Main window view constructor");
			InitializeComponent();

			var viewModel = new MainWindowViewModel(ApplicationLifecycle.ApplicationContext);
			DataContext = viewModel;

			// Configuration based main menu visibility
			if (ApplicationLifecycle.ApplicationContext.Config.Get("autoHideMainMenu", "false").Value == "true")
			{
				// Height 0 hides the menu while keeping it in the visual tree so it can still
				// enter menu mode.
				this.m_menu.Height = 0;
				InputManager.Current.EnterMenuMode += InputManagerEnterMenuMode;
				InputManager.Current.LeaveMenuMode += InputManagerLeaveMenuMode;
			}
			
			Title = Title + " " + Assembly.GetEntryAssembly().GetName().Version.ToString();

			if (!String.IsNullOrEmpty(ApplicationLifecycle.UserConfigFile))
			{
				Title = Title + "           [" + ApplicationLifecycle.UserConfigFile + "]";
			}
			
			this.Focus();
			
			// Application and control commands go to the main view model; the video commands below
			// go to the player view model.
			foreach (RoutedCommand routedCommand in Commands.List.Concat(Controls.Commands.List))
			{
				CommandBindings.Add(new CommandBinding(routedCommand, MainWindowViewModelCommandExecuted, MainWindowViewModelCommandCanExecute));
			}
			
			foreach (RoutedCommand routedCommand in Controls.CommandsVideo.List)
			{
				CommandBindings.Add(new CommandBinding(routedCommand, PlayerViewModelCommandExecuted, PlayerViewModelCommandCanExecute));
			}
		}

		public void MainWindowViewModelCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Commands with no matching view model method are always enabled.
			if (!MainWindowViewModelCommand("CanExecute", e.Command, sender, e))
			{
				e.CanExecute = true;
			}
		}

		public void MainWindowViewModelCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			MainWindowViewModelCommand("Executed", e.Command, sender, e);
		}
		
		public void PlayerViewModelCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			if (!PlayerViewModelCommand("CanExecute", e.Command, sender, e))
				e.CanExecute = true;
		}
		
		public void PlayerViewModelCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			PlayerViewModelCommand("Executed", e.Command, sender, e);
		}

		public void ShowErrorMessageBox(string message, string caption)
		{
			// Usare la MessageBox Xceed perché nel caso di start-up
			// da algoritmo a monte dell'applicazione è usato il Dispatcher dell'UI thread (senza girare i messaggi)
			// La Xceed MessageBox gira la pump dei messaggi internamente quando viene mostrata senza parent
			// Vedi nota MSDN in: https://msdn.microsoft.com/en-us/library/vstudio/system.windows.dispatcher.begininvoke%28v=vs.100%29.aspx
			
			// Mostrare la MessageBox prendendo lo stile definito per le MessageBox di conseguenza alcune impostazioni UI vengono ignorate.
			// La MessageBox assume le dimensioni del testo passato e non dell'area di content visualizzata.

			MessageBox.Show(Application.Current.MainWindow, message, caption, MessageBoxButton.OK, MessageBoxImage.Error, Resources[theMessageBoxStyleName] as Style);
		}

		private void WindowLoaded(object sender, RoutedEventArgs e)
		{
			foreach (IWpfMenuHandler handler in ApplicationLifecycle.Factory.DiscoverSingletons<IWpfMenuHandler>())
			{
				AddPluginMenu(handler);
			}
			foreach (IWpfRadioMenuHandler handler in ApplicationLifecycle.Factory.DiscoverSingletons<IWpfRadioMenuHandler>())
			{
				AddPluginRadioMenu(handler);
			}

			BindPreviewPlugins();
			
			// The default layout is captured before the exit layout is applied, so "Load Default
			// Layout" always returns to the layout built from the discovered plugins.
			m_navigationView.SaveLayout(m_defaultLayoutName);
			
			// Recupero l'eventuale layout di uscita è presente
			// Va replicato anche all'interno del metodo LoadDefaultLayout (Load Default in the View Menu)
			var exitLayout = m_navigationView.LoadLayout(m_exitLayoutName);
			// When a saved exit layout was loaded, the plugins are bound again against it,
			// anchorable state is restored, and plugins no longer present are closed. The same
			// sequence is repeated in LoadDefaultLayout.
			if (exitLayout)
			{
				BindPreviewPlugins(true);
				m_navigationView.RestoreAnchorablesLayout();
				m_navigationView.CloseRemovedPlugins();
			}
			
			// If we loaded any navigation, we should show the browser panel
			if ((m_navigationView.DataContext as NavigationViewModel).Navigations.Count > 0)
			{
				m_navigationView.ShowBrowserPanel();
			}
			else
			{
				m_navigationView.HideBrowserPanel();
			}
		}

		private void AddPluginRadioMenu(IWpfRadioMenuHandler handler)
		{
			WpfRadioMenuHandlerAdapter adapter = new WpfRadioMenuHandlerAdapter(handler);
			MenuItem parentMenuItem = AddPluginMenu(adapter);
			adapter.RegisterToEventsAndCreateSubItems(parentMenuItem);
		}

		private MenuItem AddPluginMenu(IWpfMenuHandler handler)
		{
			MenuItem menuItem = null;
			// Just to meet the "multiple Attribute on an interface with the Multiple option set to false is not allowed" constraint
			// we implement the array in .GetMenuPaths and we read it through another layer of for.
			foreach (Tuple<string, string[], KeyGesture, bool, bool> menuPath in handler.GetMenuPaths())
			{
				string serviceName    = menuPath.Item1;
				string[] headers      = menuPath.Item2;
				KeyGesture keys       = menuPath.Item3;
				bool      checkable   = menuPath.Item4;
				bool      firstChecked = menuPath.Item5;
				
				ItemsControl currentMenu = m_menu;
				for (int i = 0; i < headers.Length; i++)
				{
					// Existing items are matched by header text, so plugins sharing a path prefix
					// share the same parent items.
					MenuItem subItem = currentMenu
							.Items
							.OfType<MenuItem>()
							.Where(m => m.Header as string == headers[i])
							.FirstOrDefault();

					if (subItem == null)
					{
						subItem = new MenuItem();
						subItem.Header = headers[i];
						// The name joins every header of the full path with spaces removed, for
						// example {"View", "Live Feed"} gives "MainMenu_View_LiveFeed".
						// Intermediate items created here get this same full-path name.
						subItem.Name = "MainMenu_" + String.Join("_", headers.Select(x => x.Replace(" ", "")).ToArray());
						
						// Top-level entries are inserted before the last main menu item, so that
						// item stays at the end; in MainWindowView.xaml that item is About.
						if (currentMenu == m_menu)
						{
							//The menu is the main menu => add the sub menu at the index Count - 1
							m_menu.Items.Insert(m_menu.Items.Count - 1, subItem);
						}
						else
						{
							currentMenu.Items.Add(subItem);
						}						
					}

					if (i == headers.Length - 1)
					{
						if (serviceName == null)
						{
							// With no service name given, the generated item name becomes the
							// command name.
							serviceName = subItem.Name;
						}
							
						RoutedUICommand uiCmd;
						if (keys != null)
						{
							uiCmd = new RoutedUICommand(headers[i], serviceName, typeof(MenuItem), new InputGestureCollection { keys });
						}
						else
						{
							uiCmd = new RoutedUICommand(headers[i], serviceName, typeof(MenuItem));
						}
						CommandBindings.Add(new CommandBinding(uiCmd, handler.Click, (object sender, CanExecuteRoutedEventArgs e) =>
						{
							e.CanExecute = true;
						}));

						subItem.Tag = handler;
						subItem.Command = uiCmd;
						subItem.IsCheckable = checkable;
						//Only radio menus have a pre-checked menu
						if (checkable)
						{
							subItem.IsChecked = firstChecked;
						}

						menuItem = subItem;
					}
					else
					{
						//We need to keep a reference to be able to add an item next
						currentMenu = subItem;
					}
				}
			}

			// Returns the leaf created for the last path returned by the handler, or null when the
			// handler returns no paths.
			return menuItem;
		}

		private void WindowClosing(object sender, CancelEventArgs e)
		{
			// Closing is cancelled when the rundown refuses to close.
			e.Cancel = !(DataContext as MainWindowViewModel).NavigationViewModel.RundownClose();
		}

		private void WindowClosed(object sender, EventArgs e)
		{
			InputManager.Current.EnterMenuMode -= InputManagerEnterMenuMode;
			InputManager.Current.LeaveMenuMode -= InputManagerLeaveMenuMode;
			
			// The exit layout is saved here and read back by WindowLoaded on the next start.
			m_navigationView.SaveLayout(m_exitLayoutName);
			(DataContext as MainWindowViewModel).Dispose();
		}

		private void InputManagerEnterMenuMode(object sender, EventArgs e)
		{
			// Reads the internal MenuBase.HasPushedMenuMode flag through reflection, so the hidden
			// menu is expanded only when this menu itself pushed menu mode (for example on Alt),
			// not when some other menu or popup enters it.
			if ((bool)typeof(MenuBase).GetProperty("HasPushedMenuMode", BindingFlags.NonPublic | BindingFlags.Instance).GetGetMethod(true).Invoke(m_menu, null))
			{
				// NaN restores automatic height so the collapsed menu becomes visible again while
				// menu mode lasts.
				m_menu.Height = double.NaN; // hack
			}
		}

		private void InputManagerLeaveMenuMode(object sender, EventArgs e)
		{
			// Collapses the menu again on leaving menu mode; only reached when autoHideMainMenu is
			// "true", since only then are these handlers attached.
			m_menu.Height = 0; // hack
		}

		private void StatusBarButtonClick(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;
			var   menu    = button.ContextMenu;
			menu.PlacementTarget = button;
			menu.IsOpen          = true;
		}

		/// <summary>
		/// Dispatches a routed command by name: for a command named "Save" and suffix "Executed" it
		/// calls MainWindowViewModel.SaveExecuted(sender, e). Returns false when no such method
		/// exists, and the CanExecute handler then enables the command by default. Exceptions from
		/// the target are logged and swallowed, and still count as handled.
		/// </summary>
		private bool MainWindowViewModelCommand(string suffix, ICommand command, object sender, RoutedEventArgs e)
		{
			if ((DataContext is MainWindowViewModel) == false)
			{
				return false;
			}

			var routedCommand = command as RoutedCommand;
			if (routedCommand == null)
			{
				return false;
			}

			var method = typeof(MainWindowViewModel).GetMethod(routedCommand.Name + suffix);
			if (method == null)
			{
				return false;
			}

			try
			{
				method.Invoke(DataContext, new object[] {sender , e });
			}
			catch (Exception ex)
			{
				ApplicationLifecycle.Log.WriteError("MainWindowViewModelCommand trying to execute command {0}.\nException: {1}.\nInner Exception: {2}.", routedCommand.Name, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "(no inner exception)");
			}

			return true;
		}
		
		/// <summary>
		/// Same name-based dispatch as above, but aimed at the player view model of the navigation;
		/// returns false while no player view model exists, which leaves the video command enabled.
		/// </summary>
		private bool PlayerViewModelCommand(string suffix, ICommand command, object sender, RoutedEventArgs e)
		{
			var mainWindowViewModel = DataContext as MainWindowViewModel;
			if (mainWindowViewModel == null)
				return false;
			
			var routedCommand = command as RoutedCommand;
			if (routedCommand == null)
				return false;
			
			PlayerViewModel playerViewModel = mainWindowViewModel.NavigationViewModel.PlayerViewModel;
			if (playerViewModel == null)
				return false;

			var method = typeof(PlayerViewModel).GetMethod(routedCommand.Name + suffix);
			if (method == null)
				return false;

			try
			{
				method.Invoke(playerViewModel, new object[] { sender, e });
			}
			catch (Exception ex)
			{
				ApplicationLifecycle.Log.WriteError("NavigationViewModelCommand trying to execute command {0}.\nException: {1}.\nInner Exception: {2}.", routedCommand.Name, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "(no inner exception)");
			}

			return true;
		}
		
		/// <summary>
		/// With afterLoad false, anchorables are created for first-time display; with afterLoad
		/// true, after a saved layout is loaded, each plugin is re-added against that layout. The
		/// ON AIR plugin goes into the dedicated on-air dock only in Discovery mode and on the first
		/// pass, and it is treated as a normal preview anchorable only in Static mode.
		/// </summary>
		private void BindPreviewPlugins(bool afterLoad = false)
		{
			foreach (IWpfPreview wpfPreviewPlugin in ApplicationLifecycle.Factory.DiscoverSingletons<IWpfPreview>())
			{
				LayoutAnchorable layoutAnchorable;
				var previewPluginContentId = _previewPluginPrefix + wpfPreviewPlugin.ServiceName();

				if (previewPluginContentId == _previewPluginOnAir)
				{
					var navigationViewModel = m_navigationView.DataContext as NavigationViewModel;
					
					// OnAir content has to be loaded inside dedicated OnAir docking
					if(afterLoad == false && navigationViewModel.ProductionViewModel.OnAirPanelMode == ProductionViewModel.OnAirPanelType.Discovery)
						m_navigationView.ReplaceOnAirPanel(wpfPreviewPlugin);
				
					if (navigationViewModel.ProductionViewModel.OnAirPanelMode != ProductionViewModel.OnAirPanelType.Static)
						continue;
				}

				// N.B.: Il pannello di On Air è gestito al di fuori del LoadedAnchorablePlugin
				if ((m_navigationView.LoadedAnchorablePlugins.Count != 0) 
				    || afterLoad 
				    || (m_navigationView.PreviewPluginsAnchorables.FirstOrDefault(a => $"{a.ContentId}" == previewPluginContentId) == null))
				{
					// If the anchorable is not loaded or found in the available anchorables, add it and display it by default only the first time it is started (afterLoad == false)
					if (m_navigationView.LoadedAnchorablePlugins.Count <= 0 || m_navigationView.LoadedAnchorablePlugins.FirstOrDefault(a => $"{a.ContentId}" == previewPluginContentId) == null)
					{
						layoutAnchorable = m_navigationView.AddPreviewAnchorable(wpfPreviewPlugin, afterLoad);
						// Skips adding a second toggle entry to the View menu when one with the
						// same ContentId tag already exists, since this method runs more than once
						// per session.
						if ((layoutAnchorable != null) && (!m_menuView.Items.OfType<MenuItem>().Any(mi => (string)mi.Tag == layoutAnchorable.ContentId)))
						{
							var menuItem = new MenuItem()
							{
								Header = "Toggle " + wpfPreviewPlugin.ServiceName(),
								Tag    = layoutAnchorable.ContentId
							};
							// The lambda captures layoutAnchorable per iteration because it is
							// declared inside the loop body.
							menuItem.Click += (sender, e) => m_navigationView.TogglePreviewPanel(layoutAnchorable.ContentId);
							m_menuView.Items.Add(menuItem);
						}
					}
				}
			}
		}

		private void LoadDefaultLayout(object sender, RoutedEventArgs e)
		{
			// Both anchorable lists are emptied first, so the first BindPreviewPlugins pass treats
			// every plugin as new before the default layout is applied.
			m_navigationView.LoadedAnchorablePlugins.Clear();
			m_navigationView.PreviewPluginsAnchorables.Clear();
			BindPreviewPlugins();

			//Recupero il layout di default
			m_navigationView.LoadLayout(m_defaultLayoutName);
			
			BindPreviewPlugins(true);
			m_navigationView.RestoreAnchorablesLayout();
		}
	}
}
