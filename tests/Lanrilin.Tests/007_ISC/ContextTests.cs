using System.IO;
using System.Linq;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Configuration;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.Logging;
using Xunit;
using File = System.IO.File;

namespace Lanrilin.Tests.Isc
{
    public class ContextTests
    {
        [Fact]
        public void InitializesFromTheSettingsFolderAndReleasesMoreThanOnce()
        {
            for (var round = 0; round < 2; round++)
            {
                Settings.Directory = IscTest.Folder;
                ISCContext.Initialize();
                Assert.True(ISCContext.Initialized);
                Assert.Equal("Test", ISCContext.Application.Parameters["Site"]);
                // The files of Repository/: shapes.isc, common.isc, which it imports, and JoyRemoter.isc.
                Assert.Equal(new[] { "Lanrilin.JoyRemoter.JoyMessage", "Lanrilin.Tests.Isc.Point", "Lanrilin.Tests.Isc.Shape" }, ISCContext.Repository.MessageTypes.Keys.OrderBy(k => k));
                Assert.IsType<ServiceMessagesetType>(ISCContext.Repository.GetServiceType("Lanrilin.Tests.Isc.Shapes"));
                ISCContext.Release();
                Assert.False(ISCContext.Initialized);
                Assert.Empty(ISCContext.Repository.MessageTypes);
            }
        }

        [Fact]
        public void InitializesFromConfigurationTextsAsFromTheFiles()
        {
            Settings.Directory = IscTest.Folder;
            ISCContext.Initialize(File.ReadAllText(Path.Combine(IscTest.Folder, "isc-config.xml")).Replace("$PAR:LocatorPort$", IscTest.FreePort().ToString()),
                File.ReadAllText(Path.Combine(IscTest.Folder, "app-config.xml")));
            try
            {
                Assert.Equal("Test", ISCContext.Application.Parameters["Site"]);
                Assert.Equal(new[] { "locator", "messaging", "storage" }, ISCContext.Application.Plugins.Keys.OrderBy(k => k));
            }
            finally
            {
                ISCContext.Release();
                Application.libConfigXML = Application.appConfigXML = null;
            }
        }

        [Fact]
        public void InitializesInAHostThatHasCreatedTheLogger()
        {
            Logger.ReleaseAll();
            LoggingFixture.Ensure();
            Logger.Get("Host").WriteInfo("the host logs before ISC starts");
            Settings.Directory = IscTest.Folder;
            ISCContext.Initialize();
            try
            {
                Assert.True(ISCContext.Initialized);
            }
            finally
            {
                ISCContext.Release();
            }
        }
    }
}
