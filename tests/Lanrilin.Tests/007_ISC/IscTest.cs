using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Configuration;

namespace Lanrilin.Tests.Isc
{
    /// <summary>
    /// Runs a test class inside an ISC context initialized from the settings folder 007_ISC/Data
    /// (app-config.xml, isc-config.xml and the .isc files under Repository/), released afterwards.
    /// The locators of this run (this process and the peers it starts) meet on a free port of
    /// their own.
    /// </summary>
    public abstract class IscTest : IDisposable
    {
        internal static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "007_ISC", "Data");

        static IscTest()
        {
            Environment.SetEnvironmentVariable("ISC_LOCATOR_PORT", FreePort().ToString());
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected IscTest()
        {
            Settings.Directory = Folder;
            ISCContext.Initialize();
        }

        public void Dispose()
        {
            ISCContext.Release();
        }
    }
}
