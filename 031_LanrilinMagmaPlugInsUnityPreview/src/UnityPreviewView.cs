/*
 * Embeds an external executable, whose path comes from configuration, into a WPF preview area.
 * GetWPFComponent builds a Grid holding a WindowsFormsHost with a WinForms Panel. When the host
 * loads, OnLoad starts the process with the panel's handle as parent and hooks the window's
 * activation and close events. The child window found under the panel is stored in unityHWND,
 * which resizing and activation messages target.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Panel = System.Windows.Forms.Panel;
using MessageBox = System.Windows.MessageBox;

namespace Lanrilin.Magma.PlugIns.UnityPreview
{
    [Component]
    public class UnityPreviewView : IPlugin, IWpfPreview
    {
		private IApplicationContext m_AppContext;
		private string processPath;
		private Process process;

		[DllImport("User32.dll")]
		private static extern bool MoveWindow(IntPtr handle, int x, int y, int width, int height, bool redraw);

		/// <summary>
		/// Stays IntPtr.Zero until WindowEnum finds the embedded window.
		/// </summary>
		private IntPtr unityHWND = IntPtr.Zero;
		/// <summary>
		/// wParam values for WM_ACTIVATE that tell the child window it gained or lost activation.
		/// </summary>
		private readonly IntPtr WA_ACTIVE = new IntPtr(1);
		private readonly IntPtr WA_INACTIVE = new IntPtr(0);
		private const int WM_ACTIVATE = 6;

		internal delegate int WindowEnumProc(IntPtr hwnd, IntPtr lparam);
		[DllImport("user32.dll")]
		internal static extern bool EnumChildWindows(IntPtr hwnd, WindowEnumProc func, IntPtr lParam);
		[DllImport("user32.dll")]
		private static extern int SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		internal static string Folder => "unityPreviewPlugin";

		internal static Logger Log => Logger.Get(Folder);

		public UnityPreviewView(IApplicationContext appContext)
		{
			m_AppContext = appContext;
		}

		WindowsFormsHost wfhPreviewViewer;
		Panel unityPreview;
		Grid m_grid;
		/// <summary>
		/// Size last passed to Resize, so OnResize skips moves when the size has not changed.
		/// </summary>
		int lastWidth;
		int lastHeight;

		public Grid GetWPFComponent()
		{
			// Reuse the grid only once it has been laid out with a positive size; otherwise a
			// fresh panel, host and grid replace the old ones.
			if (m_grid != null && m_grid.ActualWidth > 0 && m_grid.ActualHeight > 0)
			{
				return m_grid;
			}
			unityPreview = new Panel();
			wfhPreviewViewer = new WindowsFormsHost();
			wfhPreviewViewer.Child = unityPreview;
			wfhPreviewViewer.Loaded += OnLoad;
			ColumnDefinition cd = new ColumnDefinition();
			cd.Width = new GridLength(1, GridUnitType.Star);
			m_grid = new Grid();
			m_grid.ColumnDefinitions.Add(cd);
			m_grid.Children.Add(wfhPreviewViewer);
			return m_grid;
		}

		public void OnStartup()
		{
			processPath = m_AppContext.Config?.Get(Folder + "/executablePath").Value;
			if (string.IsNullOrEmpty(processPath))
			{
				Log.WriteWarning("Cannot find executable path at following config entry: {0}/executablePath", Folder);
				return;
			}
			Log.WriteInfo("Set executable to be loaded: {0}", processPath);
		}

		public string ServiceName()
		{
			return "Magma Engine";
		}

		private void OnLoad(object sender, RoutedEventArgs e)
		{
			// Only the first Loaded event starts the process; later ones return here.
			if (process != null) //process already started
			{
				return;
			}
			//get the current window
			var wpfWindow = Window.GetWindow(wfhPreviewViewer);
			//add the event handlers for the window
			wpfWindow.Activated += OnActivate;
			wpfWindow.Deactivated += OnDeactivate;
			wpfWindow.Closed += OnClosed;
			int handle = unityPreview.Handle.ToInt32();
			unityPreview.SizeChanged += OnResize;
			lastWidth = unityPreview.Width;
			lastHeight = unityPreview.Height;
			try
			{
				process = new Process();
				process.StartInfo.FileName = processPath;
				// -parentHWND asks the Unity player to create its window as a child of the panel;
				// the host's own command line is appended after it.
				process.StartInfo.Arguments = "-parentHWND " + handle + " " + Environment.CommandLine;
				process.StartInfo.UseShellExecute = true;
				process.StartInfo.CreateNoWindow = true;
				process.Start();
				// Waiting for input idle gives the child time to create its window before the
				// panel's children are enumerated.
				process.WaitForInputIdle();
				EnumChildWindows(unityPreview.Handle, WindowEnum, IntPtr.Zero);
			}
			catch (Exception ex)
			{
				Log.WriteError("Failed to start process: {0}. Exception: {1}", processPath, ex.ToString());
				MessageBox.Show("Failed to start process " + processPath);
			}
		}

		private void OnResize(object sender, EventArgs e)
		{
			unityPreview.Width = ((Panel)sender).Width;
			unityPreview.Height = ((Panel)sender).Height;
			if (lastHeight != unityPreview.Height || lastWidth != unityPreview.Width)
			{
				Resize();
			}
		}

		private void Resize()
		{
			lastWidth = unityPreview.Width;
			lastHeight = unityPreview.Height;
			// Fits a centred 16:9 box inside the panel: for 800x600, width 600*16/9=1066 is
			// clamped to 800 and height 800*9/16=450 fits, so the window moves to (0,75) at
			// 800x450.
			int unityWidth = unityPreview.Height * 16 / 9;
			int unityHeight = unityPreview.Width * 9 / 16;
			if (unityWidth > unityPreview.Width)
			{
				unityWidth = unityPreview.Width;
			}

			if (unityHeight > unityPreview.Height)
			{
				unityHeight = unityPreview.Height;
			}

			MoveWindow(unityHWND, (unityPreview.Width - unityWidth) / 2, (unityPreview.Height - unityHeight) / 2, unityWidth, unityHeight, true);
		}

		void OnActivate(object sender, EventArgs e)
		{
			ActivateUnityWindow();
		}

		void OnDeactivate(object sender, EventArgs e)
		{
			DeactivateUnityWindow();
		}

		void OnClosed(object sender, EventArgs e)
		{
			try
			{
				process.CloseMainWindow();
				// Gives the process one second to exit on its own before it is killed; exceptions
				// are swallowed so the WPF window still closes.
				Thread.Sleep(1000);
				while (!process.HasExited)
				{
					process.Kill();
				}
			}
			catch (Exception)
			{
				//do nothing, just try to close the form
			}
		}

		void ActivateUnityWindow()
		{
			SendMessage(unityHWND, WM_ACTIVATE, WA_ACTIVE, IntPtr.Zero);
		}

		void DeactivateUnityWindow()
		{
			SendMessage(unityHWND, WM_ACTIVATE, WA_INACTIVE, IntPtr.Zero);
		}

		private int WindowEnum(IntPtr hwnd, IntPtr lparam)
		{
			unityHWND = hwnd;
			ActivateUnityWindow();
			Task.Delay(500).ContinueWith(t => {
				Resize();
			});
			// Returning zero stops EnumChildWindows after the first child, so only that window is
			// stored; its resize runs 500 ms later.
			return 0;
		}

		public void ToggleOptions()
		{
		}
	}
}
