// Stands in for CefSharp (CefSharp.Common: the Chromium engine binding; not served by the NuGet registry, and the
// native Chromium binaries cannot run here). Plain stand-in: the settings are kept, initialisation has nothing to start.
using System.Collections.Generic;

namespace CefSharp
{
    public static class Cef
    {
        public static void EnableHighDPISupport()
        {
        }

        public static bool Initialize(CefSettings settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            return true;
        }
    }

    public class CefSettings
    {
        public string BrowserSubprocessPath { get; set; }
        public int RemoteDebuggingPort { get; set; }
        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public static class CefSharpSettings
    {
        public static bool SubprocessExitIfParentProcessClosed { get; set; }
        public static bool ConcurrentTaskExecution { get; set; }
    }

    public interface IBrowserProcessHandler
    {
    }

    public interface IRequestContext
    {
    }
}
