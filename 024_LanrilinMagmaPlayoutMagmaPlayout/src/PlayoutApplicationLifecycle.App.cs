/*
 * Sets the process to per-monitor (v2) DPI awareness while the application object is being built,
 * then hands the rest of the application's life to a PlayoutApplicationLifecycle. That object is
 * created in AppStartup, and AppExit forwards the exit event to it, so AppExit relies on
 * AppStartup having run first.
 */
using Lanrilin.Magma.Playout.Windows;
using System;
using System.Windows;

namespace Lanrilin.Magma.Playout.MagmaPlayout
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {

        /// <summary>
        /// Win32 DPI entry points and their enum values; of these, only
        /// SetProcessDpiAwarenessContext is called in this class.
        /// </summary>
        private static class NativeMethods
        {
            [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
            internal static extern bool SetProcessDpiAwarenessContext(int dpiFlag);

            [System.Runtime.InteropServices.DllImport("SHCore.dll", SetLastError = true)]
            internal static extern bool SetProcessDpiAwareness(PROCESS_DPI_AWARENESS awareness);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            internal static extern bool SetProcessDPIAware();

            internal enum PROCESS_DPI_AWARENESS
            {
                Process_DPI_Unaware = 0,
                Process_System_DPI_Aware = 1,
                Process_Per_Monitor_DPI_Aware = 2
            }

            internal enum DPI_AWARENESS_CONTEXT
            {
                DPI_AWARENESS_CONTEXT_UNAWARE = 16,
                DPI_AWARENESS_CONTEXT_SYSTEM_AWARE = 17,
                DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE = 18,
                DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = 34,
            }
        }

        /// <summary>
        /// Null until AppStartup assigns it; AppExit dereferences it without a check.
        /// </summary>
        private ApplicationLifecycle _applicationLyfecycle;

        private App()
        {
            try {
                // It is set in the constructor so it runs before any window exists. The catch lets
                // startup continue where the entry point is not found, and the returned bool is
                // ignored.
                NativeMethods.SetProcessDpiAwarenessContext((int)NativeMethods.DPI_AWARENESS_CONTEXT.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
            } catch (Exception) {}
        }

        private void AppStartup(object sender, StartupEventArgs e)
        {
            _applicationLyfecycle = new PlayoutApplicationLifecycle();
        }

        private void AppExit(object sender, ExitEventArgs e)
        {
            // Forwards the original sender and exit arguments unchanged so the lifecycle object
            // handles shutdown.
            _applicationLyfecycle.AppExit(sender, e);
        }
    }
}
