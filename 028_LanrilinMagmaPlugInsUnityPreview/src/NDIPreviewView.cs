/*
 * Embeds the main window of an external executable inside a WPF preview grid, by hosting a
 * WinForms panel and reparenting the process window into it with user32 calls. OnStartup reads the
 * executable path from config. GetWPFComponent builds the grid around a WindowsFormsHost, and the
 * host's Loaded event runs OnLoad, which starts the process once, waits for its main window, then
 * reparents and sizes it. After that, panel resizes move the window, main-window activation
 * changes are forwarded as WM_ACTIVATE, and closing the main window shuts the process down. The
 * handlers share processHWND, lastWidth and lastHeight.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Magma.PlugIns.UnityPreview
{
    [Component]
    public class NDIPreviewView : IPlugin, IWpfPreview
    {
        #region Private Fields

        /// <summary>
        /// Win32 WM_ACTIVATE message id; its wParam is WA_ACTIVE or WA_INACTIVE, declared at the
        /// end of the class.
        /// </summary>
        private const int WM_ACTIVATE = 6;

        internal delegate int WindowEnumProc(IntPtr hwnd, IntPtr lparam);

        /// <summary>
        /// Handle of the embedded window; stays IntPtr.Zero until OnLoad finds the process's main
        /// window, and every MoveWindow and SendMessage call targets it.
        /// </summary>
        private IntPtr processHWND = IntPtr.Zero;

        #endregion

        #region Unmanaged Code

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr handle, int x, int y, int width, int height, bool redraw);

        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, uint dwNewLong);
        [DllImport("user32.dll")]
        internal static extern bool EnumChildWindows(IntPtr hwnd, WindowEnumProc func, IntPtr lParam);

        #endregion

        #region Ctor

        /// <summary>
        /// The context is kept for OnStartup, which reads the executable path from its Config.
        /// </summary>
        public NDIPreviewView(IApplicationContext appContext)
        {
            m_AppContext = appContext;
        }

        #endregion

        #region Internal Properties

        internal static string Folder
        {
            get { return "NDIPreviewView"; }
        }

        /// <summary>
        /// Looks up the logger by the Folder name on every access.
        /// </summary>
        internal static Logger Log
        {
            get { return Logger.Get(Folder); }
        }

        #endregion
        #region IWpfPreview Members

        public string ServiceName()
        {
            return "NDI";
        }

        private System.Windows.Forms.Integration.WindowsFormsHost wfhPreviewViewer;
        private System.Windows.Forms.Panel processPanel;
        private System.Windows.Controls.Grid m_grid;
        private int lastWidth;
        private int lastHeight;

        /// <summary>
        /// The cached grid is reused only once layout has given it a positive size. A grid returned
        /// before layout has ActualWidth 0, so the next call builds a fresh panel, host and grid
        /// and replaces the fields.
        /// </summary>
        public System.Windows.Controls.Grid GetWPFComponent()
        {
            if (m_grid != null && (m_grid.ActualHeight > 0 && m_grid.ActualWidth > 0))
            {
                return m_grid;
            }
            processPanel = new System.Windows.Forms.Panel();

            wfhPreviewViewer = new System.Windows.Forms.Integration.WindowsFormsHost {Child = processPanel};
            wfhPreviewViewer.Loaded += OnLoad;

            var columnDefinition = new System.Windows.Controls.ColumnDefinition();
            // A single star column lets the host fill the grid's full width.
            columnDefinition.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);

            m_grid = new System.Windows.Controls.Grid();
            m_grid.ColumnDefinitions.Add(columnDefinition);
            m_grid.Children.Add(wfhPreviewViewer);
            return m_grid;
        }

        #endregion

        #region Public Methods

        public void ToggleOptions()
        {
        }

        #endregion

        private IApplicationContext m_AppContext;
        private string processPath;
        private Process process;

        public void OnStartup()
        {
            // The null-conditional makes processPath null when Config is missing, so the warning
            // path below handles both a missing Config and a missing entry.
            processPath = m_AppContext.Config?.Get(Folder + "/executablePath").Value;

            if (string.IsNullOrEmpty(processPath))
            {
                Log.WriteWarning("Cannot find executable path at following config entry: {0}/executablePath", Folder);
                return;
            }

            Log.WriteInfo("Set executable to be loaded: {0}", processPath);
        }

        private void OnLoad(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only the first Loaded event starts the process, so the main-window handlers are also
            // subscribed only once.
            if (process != null)
            {
                return;
            }


            var mainWindow = System.Windows.Application.Current.MainWindow;
            mainWindow.Activated += OnActivate; //event appliction is activated
            mainWindow.Deactivated += OnDeactivate; // event application is deactivated
            mainWindow.Closed += OnClosed; //event application is closed

            var panelHandle = processPanel.Handle.ToInt32();

            processPanel.SizeChanged += OnResize;
            // The recorded size is used for the first MoveWindow and as the baseline for
            // OnResize's comparison.
            lastWidth = processPanel.Width;
            lastHeight = processPanel.Height;

            try
            {
                process = new Process();
                process.StartInfo.FileName = processPath;
                process.Start();
                // Waits at most 2000 ms; the loop below then polls every 100 ms until the process
                // reports a main window, exits, or 30 s pass.
                process.WaitForInputIdle(2000);
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (process.MainWindowHandle == IntPtr.Zero)
                {
                    // This throw lands in the catch below; process is already assigned by then, so
                    // later Loaded events return early without retrying.
                    if (process.HasExited || DateTime.UtcNow > deadline)
                    {
                        throw new InvalidOperationException("Process exited or created no main window.");
                    }
                    Thread.Sleep(100);
                }

                processHWND = process.MainWindowHandle;
                // Reparenting into the panel makes the external window move and clip with the
                // preview.
                SetParent(processHWND, processPanel.Handle);
                // Index -16 is GWL_STYLE; the style is replaced with just WS_VISIBLE, clearing
                // caption and border bits.
                SetWindowLong(processHWND, -16, 0x10000000);
                MoveWindow(processHWND, 0, 0, lastWidth, lastHeight, true);

            }
            catch (Exception ex)
            {
                Log.WriteError("Failed to start process: {0}. Exception: {1}", processPath, ex.ToString());
                System.Windows.MessageBox.Show("Failed to start process " + processPath);
            }
        }


        /// <summary>
        /// The handler is attached to processPanel, so sender is the panel itself. MoveWindow runs
        /// only when the size differs from the last recorded one: 800x600 to 1024x600 triggers
        /// Resize, while a repeat of 800x600 does not.
        /// </summary>
        private void OnResize(object sender, EventArgs e)
        {
            processPanel.Width = (sender as System.Windows.Forms.Panel).Width;
            processPanel.Height = (sender as System.Windows.Forms.Panel).Height;

            if (lastHeight != processPanel.Height || lastWidth != processPanel.Width)
                Resize();
        }

        /// <summary>
        /// The new size is recorded before moving, so the next OnResize compares against it.
        /// </summary>
        private void Resize()
        {
            lastWidth = processPanel.Width;
            lastHeight = processPanel.Height;
            MoveWindow(processHWND, 0, 0, processPanel.Width, processPanel.Height, true);
        }

        /// <summary>
        /// On Activate send WA_ACTIVE to be active
        /// </summary>
        private void OnActivate(object sender, EventArgs e)
        {
            ActivateUnityWindow();
        }

        /// <summary>
        /// On Deactivate send WA_INACTIVE to be inactive
        /// </summary>
        private void OnDeactivate(object sender, EventArgs e)
        {
            DeactivateUnityWindow();
        }


        /// <summary>
        /// To Close unity app when application get closed
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            // The process is asked to close, given one second, then killed until it reports exit.
            // Any exception, including a null process when startup failed, is swallowed so closing
            // the application is not interrupted.
            try
            {
                process.CloseMainWindow();
                Thread.Sleep(1000);
                while (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// To send a message to a UnityWindow
        /// </summary>
        private void ActivateUnityWindow()
        {
            // SendMessage is synchronous, so this blocks until the embedded window handles the
            // message.
            SendMessage(processHWND, WM_ACTIVATE, WA_ACTIVE, IntPtr.Zero);
        }

        /// <summary>
        /// Switching control back to application from unity
        /// </summary>
        private void DeactivateUnityWindow()
        {
            SendMessage(processHWND, WM_ACTIVATE, WA_INACTIVE, IntPtr.Zero);
        }

        /// <summary>
        /// Matches WindowEnumProc for EnumChildWindows. It adopts the given handle, activates it,
        /// and schedules Resize 500 ms later on a task continuation. Returning 0 stops enumeration
        /// after the first window.
        /// </summary>
        private int WindowEnum(IntPtr hwnd, IntPtr lparam)
        {
            processHWND = hwnd;

            ActivateUnityWindow();

            System.Threading.Tasks.Task.Delay(500).ContinueWith(t => Resize());
            return 0;
        }


        //To show unity back to application
        private readonly IntPtr WA_ACTIVE = new IntPtr(1);

        /// <summary>
        /// A WM_ACTIVATE wParam of 0 means WA_INACTIVE, used when the host application loses focus.
        /// </summary>
        private readonly IntPtr WA_INACTIVE = new IntPtr(0);
    }
}
