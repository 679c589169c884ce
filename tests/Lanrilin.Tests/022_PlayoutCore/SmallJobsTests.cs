using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.Helpers;
using Lanrilin.Magma.Playout.Core.Preferences;
using Lanrilin.Magma.Playout.Core.Scripting;
using Lanrilin.Magma.Playout.Core.Services;
using Lanrilin.Magma.Playout.Core.Services.Messages;
using VizEngine;
using Xunit;

// Lets Serialization know the navigation data below, as a plug-in assembly does.
[assembly: AutoRegisterDataContracts(true)]

namespace Lanrilin.Tests.PlayoutCore
{
    [DataContract]
    public class TestNavigationData : ICloneable
    {
        [DataMember]
        public string Match { get; set; }
        public object Clone() => MemberwiseClone();
    }

    [ComVisible(true)]
    public class TestScriptingExtension : IScriptingExtension
    {
        public string ScriptingExtensionId => "calc";
        public int Add(int a, int b = 10) => a + b;
    }

    public class ScoreContext : IMessageContext
    {
        public string GetValue() => "2-1";
    }

    public class ScoreMessage : MessageBase<string, ScoreContext>
    {
        public ScoreMessage() : base("score", new ScoreContext()) { }
    }

    public class SmallJobsTests
    {
        public SmallJobsTests()
        {
            LoggingFixture.Ensure();
        }

        [Fact]
        public void SharedMemoryServiceSendsPairsOverUdpAndTcp()
        {
            using (var engine = new VizEngineStandIn(0, 0))
            using (var service = new SharedMemoryService())
            {
                service.RegisterHost(SharedMemoryProtocolType.Udp, "127.0.0.1", engine.SharedMemoryPort);
                service.Send("clock", "45:00");
                Assert.True(SpinWait.SpinUntil(() => engine.SharedMemory.ContainsKey("clock"), 5000));
                service.RegisterHost(SharedMemoryProtocolType.Tcp, "127.0.0.1", engine.SharedMemoryPort);
                service.UnregisterHost(SharedMemoryProtocolType.Udp, "127.0.0.1");
                service.Send(new ScoreMessage());
                Assert.True(SpinWait.SpinUntil(() => engine.SharedMemory.ContainsKey("score"), 5000));
                Assert.Equal(new[] { "45:00", "2-1" }, new[] { engine.SharedMemory["clock"], engine.SharedMemory["score"] });
            }
        }

        [Fact]
        public void PreferencesFileRoundTrip()
        {
            string name = "lanrilin-tests-" + Guid.NewGuid().ToString("N");
            var preferences = new LocalFilePreferenceStorage(name);
            preferences.Save("Video", "VideoSyncOffset", 1500L);
            preferences.Save("Video", "Title", "a b");
            preferences.Save<string>("Video", "Nothing", null);

            var reloaded = new LocalFilePreferenceStorage(name);
            Assert.Equal(1500L, reloaded.Load<long>("Video", "VideoSyncOffset"));
            Assert.Equal("a b", reloaded.Load<string>("Video", "Title"));
            Assert.Null(reloaded.Load("Video", "Nothing", "default"));
            Assert.Equal(7, reloaded.Load("Video", "Missing", 7));
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Magma", name + ".pref"));
        }

        [Fact]
        public void ScriptingDispatcherInvokesWithConvertedArguments()
        {
            var dispatcher = new ScriptingExtensionDispatcher(new IScriptingExtension[] { new TestScriptingExtension() });
            Assert.Equal(5, dispatcher.Invoke("calc", "Add", 2L, "3"));
            Assert.Equal(12, dispatcher.Invoke("calc", "Add", 2));
            Assert.Null(dispatcher.Invoke("calc", "Missing"));
        }

        [Fact]
        public void BucketOfGraphicsSerializesAndComesBack()
        {
            var bucket = new Bucket { new Graphic { Name = "Score", Layer = "Main", NavigationData = new TestNavigationData { Match = "ITA-GER" } }, new Graphic { Name = "Clock" } };
            var back = Serialization.Create<Bucket>(new MemoryStream(Encoding.UTF8.GetBytes(bucket.Serialize().ToString())));
            Assert.Equal(new[] { "Score", "Clock" }, back.Select(g => g.Name));
            Assert.Equal("Main", back[0].Layer);
            Assert.Equal("ITA-GER", ((TestNavigationData)back[0].NavigationData).Match);
        }
    }
}
