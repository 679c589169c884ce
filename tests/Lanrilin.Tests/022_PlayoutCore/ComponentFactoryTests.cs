using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Lanrilin.Framework.Configuration;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.ComponentModel.Factory;
using Lanrilin.Magma.Playout.Core.ComponentModel.Resolvers;
using Lanrilin.Magma.Playout.Core.ContentManagement;
using Lanrilin.Magma.Playout.Core.ContentManagement.Storages;
using Lanrilin.Magma.Playout.Core.Messaging;
using Lanrilin.Magma.Playout.Core.Messaging.Handlers;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Tests.PlayoutCore;
using Xunit;

// The tests assembly stands as a plug-in assembly.
[assembly: AutoRegisterComponents(true)]

namespace Lanrilin.Tests.PlayoutCore
{
    [Component(Id = "TestPlugin")]
    public class TestPlugin : IPlugin, IDisposable
    {
        public TestPlugin(string greeting, GenericConfiguration config, int count = 7)
        {
            Greeting = greeting;
            Config = config;
            Count = count;
        }

        public string Greeting, Extra;
        public GenericConfiguration Config;
        public int Count;
        public bool Started, Disposed;

        [ComponentParam]
        private string extra { set { Extra = value; } get { return Extra; } }

        public void OnStartup() => Started = true;
        public void Dispose() => Disposed = true;
    }

    public class ComponentFactoryTests
    {
        public ComponentFactoryTests()
        {
            LoggingFixture.Ensure();
        }

        [Fact]
        public void HostsPluginsAndComponents()
        {
            var config = new GenericConfiguration(XElement.Parse("<application />"));
            var factory = new LifetimeComponentFactory
            {
                DefaultParameterResolver = new ConstantsParameterResolver(
                    new Dictionary<string, object> { ["greeting"] = "hello", ["extra"] = "set after" },
                    new Dictionary<Type, object> { [typeof(GenericConfiguration)] = config })
            };
            factory.LoadAssemblies(new[] { "Lanrilin.Tests" });
            Assert.Equal(new[] { "TestPlugin" }, factory.GetAllComponentsImplementingType<IPlugin>());
            factory.RegisterAssembly(typeof(Graphic).Assembly);

            var plugin = factory.DiscoverSingletons<IPlugin>().OfType<TestPlugin>().Single();
            plugin.OnStartup();
            Assert.Equal(new object[] { "hello", config, 7, "set after", true }, new object[] { plugin.Greeting, plugin.Config, plugin.Count, plugin.Extra, plugin.Started });
            Assert.IsType<Lanrilin.Magma.Playout.Core.Messaging.Storage.MemoryMessageBucketStorage>(factory.CreateComponent<IMessageBucketQueue>("MemoryMessageBucketStorage"));

            factory.Dispose();
            Assert.True(plugin.Disposed);
        }

        [Fact]
        public void XmlContextBuildsComponents()
        {
            var factory = new LifetimeComponentFactory();
            factory.RegisterAssembly(typeof(Graphic).Assembly);
            string dir = Path.Combine(Path.GetTempPath(), "lanrilin-tests-" + Guid.NewGuid().ToString("N"));
            var xml = XElement.Parse(@"<components xmlns:component='" + XmlComponentFactoryContext.XML_NAMESPACE_URI + @"'>
                <content component:type='FileSystemContentStorage' basePath='{const:dir}' contentType='imagepng' />
                <handlers>
                  <preview component:type='VizEnginePreviewImageHandler' tempPath='{config:paths/@temp}' contentType='ImageJpeg'
                           contentStorage='{component:content}' onAirProvider='{null:null}' />
                </handlers>
              </components>");
            using (var context = new XmlComponentFactoryContext(factory))
            {
                context.ResolveXml(xml, XElement.Parse("<application><paths temp='/tmp' /></application>"), null, new Dictionary<string, object> { ["dir"] = dir });
                Assert.Equal(ContentType.ImagePng, context.GetObject<FileSystemContentStorage>("content").SupportedContentType);
                Assert.True(Directory.Exists(dir));
                Assert.IsType<VizEnginePreviewImageHandler>(context.GetObjectSet("handlers").Single());
            }
            Directory.Delete(dir);
        }
    }
}
