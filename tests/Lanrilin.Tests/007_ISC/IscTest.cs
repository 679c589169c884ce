using System;
using System.IO;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Configuration;

namespace Lanrilin.Tests.Isc
{
    /// <summary>
    /// Runs a test class inside an ISC context initialized from the settings folder 007_ISC/Data
    /// (app-config.xml, isc-config.xml and the .isc files under Repository/), released afterwards.
    /// </summary>
    public abstract class IscTest : IDisposable
    {
        internal static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "007_ISC", "Data");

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
