/*
 * Gives plugins and scripts one IApplicationContext that forwards their requests to the main
 * window view model and its navigation view model. Configuration, factory and XML settings come
 * from ApplicationLifecycle, while most other members depend on MainWindowViewModel being assigned
 * and return an empty collection, null, false or nothing while it is null. Calls that touch WPF
 * objects or the navigation controller run synchronously on the application dispatcher, so a
 * worker-thread caller blocks until the UI thread has run them. The script members pass the
 * calling type, read from the stack, to the navigation controller, which decides per caller.
 */
using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Playout.Controls;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.ComponentModel.Factory;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Magma.Playout.Core.VideoDevices;
using Lanrilin.Magma.Playout.Devices;
using MvvmFoundation.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
namespace Lanrilin.Magma.Playout.Windows
{
    // public delegates
	public delegate void DelegateLoadTransform(List<GraphicServer.EngineType> engineList);
	/// <summary>
	/// When omitted, additionalParameters is null and trnType is TransformTypes.SinglePage.
	/// </summary>
	public delegate void DelegateSendCommandToAnchor(string[] command, Graphic graphic, string lang, GraphicServer.EngineType engine, Dictionary<string, object> additionalParameters = null, TransformTypes trnType = TransformTypes.SinglePage);


    public class PlayoutApplicationContext : IApplicationContext
    {
        /// <summary>
        /// Null until the Windows assembly assigns it; members that check it degrade quietly while
        /// it is null.
        /// </summary>
        internal MainWindowViewModel MainWindowViewModel { get; set; }

        /// <summary>
        /// These three read ApplicationLifecycle statics, so they work even before
        /// MainWindowViewModel is set.
        /// </summary>
        public GenericConfiguration Config => ApplicationLifecycle.Config;

        public LifetimeComponentFactory Factory => ApplicationLifecycle.Factory;

        public XDocument XmlConfig => ApplicationLifecycle.XmlConfig;

        public ObservableCollection<GraphicServer> GetGraphicServers()
        {
            if (this.MainWindowViewModel != null)
                return this.MainWindowViewModel.GraphicServers;
            // A new empty collection on each call, so anything added to it never reaches the view
            // model.
            return new ObservableCollection<GraphicServer>();
        }

        public IEnumerable<GraphicServer> GetConnectedGraphicServers()
        {
            // Where is lazy, so Connected is tested when the caller enumerates, against the live
            // GraphicServers collection.
            if (this.MainWindowViewModel != null)
                return this.MainWindowViewModel.GraphicServers.Where(gs => gs.Connected);
            return new GraphicServer[] {};
        }

        public IOnAirProvider GetOnAirProvider()
        {
            // The null-conditional guards only MainWindowViewModel; NavigationViewModel is
            // dereferenced as is.
            return this.MainWindowViewModel?.NavigationViewModel.NavigationController;
        }

        public IOnAirGraphicsReader GetOnAirGraphicsReader()
        {
            return this.MainWindowViewModel?.NavigationViewModel.ProductionViewModel;
        }

        public void RaiseApplicationEvent(object source, ApplicationEventArgs args)
        {
            // Handlers run synchronously on the caller's thread; with no subscribers nothing
            // happens.
            ApplicationEvent?.Invoke(source, args);
        }

        public event EventHandler<ApplicationEventArgs> ApplicationEvent;

        public Bucket GetBucket(string bucketName = null)
        {
            if (this.MainWindowViewModel != null)
                return this.MainWindowViewModel.NavigationViewModel.GetBucket(bucketName);
            return null;
        }

        public void SendOnAir(Graphic gfx, Dictionary<string, object> additionalParameters = null)
        {
            if (this.MainWindowViewModel != null)
            {
                this.MainWindowViewModel.SendOnAir(gfx, additionalParameters);
                // The graphic is loaded into the production view only after SendOnAir has
                // returned.
                this.MainWindowViewModel?.NavigationViewModel.ProductionViewModel.Load(gfx);
            }
            else
                System.Windows.MessageBox.Show("Graphic " + gfx.Name + " has not been generated due to internal error.", "Send on air Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);

            // Comparing to true makes a null chain count as false. A clone is stored rather than
            // the instance just sent on air.
            if (this.MainWindowViewModel?.NavigationViewModel.IsRundownAddMode == true)
                AddToBucket(gfx.Clone() as Graphic);
        }

        public void AddToBucket(Graphic gfx, string sBucketName = null)
        {
            if (gfx == null) return;

            // The edit server command is updated before the graphic is placed in any bucket.
            this.MainWindowViewModel.UpdateCommandForEditServer(gfx);

            // se chiamiamo direttamente l'Add (o solo lo spostiamo in un thread differente senza await) non va... Bisogna aspettare che sia finito
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var bucket = this.GetBucket(sBucketName);
                bucket?.Add(gfx);
                // Only the default bucket, reached with a null name, gets its new item selected.
                if (sBucketName == null)
                {
                    // Selection runs on a separate task that is not awaited, so the dispatcher
                    // call returns without waiting for it.
                    new Task(() => { this.MainWindowViewModel.NavigationViewModel.SelectSingleRundownItem(gfx); }).Start();
                }
            });

        }

        public void SendGraphicServerCommand(GraphicServerCommand command, string sLayerLabel = null,
            string sChannelLabel = null, params object[] parameters)
        {
            this.MainWindowViewModel?.SendGraphicServerCommand(command, sLayerLabel, sChannelLabel, parameters);
        }

        public Graphic GetCurrentGraphic()
        {
            return this.MainWindowViewModel?.NavigationViewModel.NavigationController.GetCurrentGraphic();
        }

        public object GetCurrentNavigation()
        {
            // Returns null when there is no view model; otherwise it looks up the navigation for
            // the graphic GetCurrentGraphic returns.
            return this.MainWindowViewModel?.NavigationViewModel.NavigationController.FindNavigationForGraphic(
                this.GetCurrentGraphic(), true);
        }

        public Graphic GetLastGraphicOnAir()
        {
            return this.MainWindowViewModel?.LastGraphicOnAir;
        }

        /// <summary>
        /// The three status setters differ only in which view model property receives the text.
        /// </summary>
        public void SetStatusText(string statusText)
        {
            if (this.MainWindowViewModel != null)
                this.MainWindowViewModel.StatusText = statusText;
        }

        public void SetStatusTextPush(string statusText)
        {
            if (this.MainWindowViewModel != null)
                this.MainWindowViewModel.StatusTextPush = statusText;
        }

        public void SetStatusTextTimeout(string statusText)
        {
            if (this.MainWindowViewModel != null)
                this.MainWindowViewModel.StatusTextTimeout = statusText;
        }

        public bool CanInvokeScript()
        {
            // Frame 1 is the direct caller, so a call made through a helper reports the helper's
            // declaring type.
            Type callerScriptType = new StackFrame(1).GetMethod().DeclaringType;
            bool br = false;
            if (this.MainWindowViewModel != null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    br = this.MainWindowViewModel.NavigationViewModel.NavigationController.CanInvokeScript(callerScriptType);
                });
            }
            // Stays false when there is no view model, and otherwise holds the controller's
            // answer.
            return br;
        }

        public object InvokeScript(string sScriptName, params object[] args)
        {
            // Read before the dispatcher call, because inside the lambda the stack no longer shows
            // the script.
            Type callerScriptType = new StackFrame(1).GetMethod().DeclaringType;
            if (this.MainWindowViewModel == null)
                return null;

            var task = System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                return this.MainWindowViewModel.NavigationViewModel.NavigationController.InvokeScript(callerScriptType,
                    sScriptName, args);
            });
           
            // A null task from the controller means nothing to wait for, and null is returned.
            if (task == null) return null;

            try
            {
                // Blocks the calling thread until the script finishes; an exception here is only
                // logged, not rethrown.
                task.Wait();
            }
            catch (Exception e)
            {
                Framework.Logging.Logger.Get("Windows").WriteError("Script execution timeout", e);
            }

            var result = task.Result;

            // A failed script also returns null, so callers cannot tell a null result from a
            // failure.
            if (result == null)
                return null;

            if (!result.IsSuccess)
            {
                Framework.Logging.Logger.Get("Windows").WriteError("Failed to execute script {0}. Error: {1}", sScriptName,
                    result.Error);
                return null;
            }

            return result.Result;
        }

        public object InvokeScriptWithoutWait(string sScriptName, params object[] args)
        {
            Type callerScriptType = new StackFrame(1).GetMethod().DeclaringType;
            if (this.MainWindowViewModel != null)
            {
                // Invoke still waits for the controller call itself, but the task it returns is
                // discarded and never awaited.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    this.MainWindowViewModel.NavigationViewModel.NavigationController.InvokeScript(callerScriptType,
                        sScriptName, args);
                });
            }

            // Always null, whatever the script produces.
            return null;
        }

        public void SeekVideo(DateTime dateTime)
        {
            this.MainWindowViewModel?.SeekVideo(dateTime);
        }

        public IVideoPlayer GetVideoPlayer()
        {
            return this.MainWindowViewModel?.GetVideoPlayer();
        }

        public IVideoRecorder GetVideoRecorder()
        {
            return this.MainWindowViewModel?.GetVideoRecorder();
        }

        /// <summary>
        /// Nothing happens without a recorder. With one, the recorder's container saves the clip,
        /// the player's container names it, and the player view model lists it.
        /// </summary>
        public void SaveVideo(string id, string name)
        {
            var recorder = this.GetVideoRecorder();
            var player = this.GetVideoPlayer();
            if (recorder != null)
            {
                recorder.GetVideoContainer().SaveVideo(id);
                if (player != null) player.GetVideoContainer().SetVideoName(id, name);
                if (this.MainWindowViewModel != null && this.MainWindowViewModel.NavigationViewModel != null &&
                    this.MainWindowViewModel.NavigationViewModel.PlayerViewModel != null)
                {
                    this.MainWindowViewModel.NavigationViewModel.PlayerViewModel.AddClip(id, name, false);
                }
            }
        }

        public bool IsRundownAddMode
        {
            get
            {
                // False whenever any link in the chain is null; the setter below ignores the value
                // in that case.
                return this.MainWindowViewModel != null && this.MainWindowViewModel.NavigationViewModel != null &&
                       this.MainWindowViewModel.NavigationViewModel.IsRundownAddMode;
            }

            set
            {
                if (this.MainWindowViewModel != null && this.MainWindowViewModel.NavigationViewModel != null)
                    this.MainWindowViewModel.NavigationViewModel.IsRundownAddMode = value;
            }
        }

        public void NavigationChangeUrl(string url)
        {
            if (this.MainWindowViewModel == null || this.MainWindowViewModel.NavigationViewModel == null)
                return;

            // Silently returns when either view model is missing.
            this.MainWindowViewModel.NavigationViewModel.NavigateTo(url);
        }

        public void SetMenuItemChecked(string[] menuPath, bool bNewChecked)
        {
            // Runs on the dispatcher because menu items are WPF objects owned by the UI thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var item = GetMenuItemByPath(menuPath);
                item.IsChecked = bNewChecked;
            });
        }

        /// <summary>
        /// res stays false unless the dispatcher lambda sets it from the found item.
        /// </summary>
        public bool GetMenuItemChecked(string[] menuPath)
        {
            bool res = false;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var item = GetMenuItemByPath(menuPath);
                res = item.IsChecked;
            });
            return res;
        }

        private MenuItem GetMenuItemByPath(string[] menuPath)
        {
            // Assumes the main window is a MainWindowView holding a Menu named m_menu.
            var menu = (Menu)((MainWindowView)Application.Current.MainWindow).FindName("m_menu");
            // Spaces are removed from each segment and the parts joined with underscores; for
            // example {"File", "Open Recent"} becomes "MainMenu_File_OpenRecent".
            var itemName = "MainMenu_" + string.Join("_", menuPath.Select(x => x.Replace(" ", "")).ToArray());

            return SearchInMenuItem(menu.Items, itemName);
        }

        private MenuItem SearchInMenuItem(ItemCollection menuItems, string name)
        {
            MenuItem resItem = null;
            // Keeps only MenuItem entries, so the foreach cast below does not fail on separators.
            menuItems.Filter = x => x.GetType() == typeof(MenuItem); //filter out separator and other useless interfaces

            // Depth-first search: the first match, at this level or in a submenu, wins, and later
            // items are skipped once resItem is set. Returns null when nothing matches.
            foreach (MenuItem item in menuItems)
            {
                if (resItem == null)
                {
                    if (item.Name == name)
                        resItem = item;
                    else if (item.Items.Count > 0)
                        resItem = SearchInMenuItem(item.Items, name);
                }
            }
            return resItem;
        }

        public void ShowErrorMessage(string message, string caption)
        {
            // The message box appears only when the main window is a MainWindowView.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                MainWindowView mainWindow = Application.Current.MainWindow as MainWindowView;
                if (mainWindow != null)
                    mainWindow.ShowErrorMessageBox(message, caption);
            });

            // The status text is set regardless, e.g. caption "Error" and message "x" give "Error:
            // x".
            this.SetStatusText(caption + ": " + message);
        }

        internal void ChangeUIMode(string uiModeName)
        {
            //update all the navigations
            try
            {
                // With no view model, c is null and the foreach throws; the catch below logs it
                // like any other failure.
                var c = MainWindowViewModel?.NavigationViewModel.Navigations; 
                foreach (var n in c)
                    n.Key.OnUIModeChanged(uiModeName);
            }
            catch (Exception e)
            {
                Logger.Get("Windows").WriteError("Issue while updating UI mode {0}", e);
            }
        }

    }
}
