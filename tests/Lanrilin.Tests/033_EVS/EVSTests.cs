using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using EVSServer;
using Lanrilin.Magma.Playout.Core.ComponentModel.Factory;
using Lanrilin.Magma.Playout.Core.VideoDevices;
using Lanrilin.Magma.VideoDevices.EVS;
using Lanrilin.Magma.Playout.Windows;
using Lanrilin.Tests.Isc;
using MonoSerialPort;
using StandIns;
using Xunit;

namespace Lanrilin.Tests.EVS
{
    // Under Mono, MonoSerialPortShim raises SerialPort.DataReceived and lets ReceivedBytesThreshold's default 1 pass.
    public class EVSTests : IDisposable
    {
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "lanrilin-evs-" + Guid.NewGuid().ToString("N"));
        private readonly EVSServerStandIn m_Evs;

        public EVSTests()
        {
            LoggingFixture.Ensure();
            MonoSerialPortShim.Apply();
            m_Evs = new EVSServerStandIn(m_Dir);
            m_Evs.Clips.Add(new KeyValuePair<string, int>("010A/00", 750));
            m_Evs.Clips.Add(new KeyValuePair<string, int>("111B/01", 250));
        }

        public void Dispose()
        {
            m_Evs.Dispose();
            Directory.Delete(m_Dir, true);
        }

        [Fact]
        public void DeskFactoryCreatesPlayerThatListsLoadsPlaysAndPollsClips()
        {
            string clips = Path.Combine(m_Dir, "clips.xml");
            File.WriteAllText(clips, "<EVSClipDB><EVSClip LSMID='010A/00' Name='Goal' /></EVSClipDB>");
            var device = XElement.Parse($@"<videodevice component='EVSVideoPlayer'><parameters>
                <parameter name='port' type='System.String' value='{m_Evs.PortName}' />
                <parameter name='speed' type='System.Int32' value='38400' />
                <parameter name='parity' type='System.IO.Ports.Parity, System' value='Odd' />
                <parameter name='databits' type='System.Int32' value='8' />
                <parameter name='stopbits' type='System.IO.Ports.StopBits, System' value='One' />
                <parameter name='framerate' type='System.Int32' value='25' />
                <parameter name='waitTimeOut' type='System.Int32' value='40' />
                <parameter name='scanDBTimeout' type='System.Int32' value='2000' />
                <parameter name='componentName' type='System.String' value='EVS 1' />
                <parameter name='typedevice' type='System.String' value='playout' />
                <parameter name='descriptionsFile' type='System.String' value='{clips}' />
              </parameters></videodevice>");
            // Read as the desk (025) reads a video device's parameters.
            var parameters = ((List<Dictionary<string, object>>)typeof(MainWindowViewModel)
                .GetMethod("ReadParameters", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { device })).Single();
            var factory = new LifetimeComponentFactory();
            factory.RegisterAssembly(typeof(EVSVideoPlayer).Assembly);

            var player = (EVSVideoPlayer)factory.CreateComponent<IVideoDevice>(device.Attribute("component").Value, parameters, null);
            var events = new BlockingCollection<string>();
            player.StatusChanged += (s, e) => events.Add(player.Status.ToString());
            player.TimeCodeChanged += (s, e) => events.Add(e.TimeCode.Frame.ToString());
            player.Open();
            player.StartOperations();
            try
            {
                Assert.Null(player.ErrorString);
                Assert.True(player.IsActivePlayer());
                Assert.True(player.BuildVideoListExclusive(0));
                Assert.Equal(new[] { "010A/00 Goal 00", "111B/01  01" }, player.GetVideoList().Select(c => $"{c.VideoID} {c.VideoDescription} {c.VideoFolderID}"));
                Assert.Equal("100A/00", player.GetAvailableVideoID());

                player.LoadVideo("111B/01");
                player.Play();
                MessagingTests.Take(events, e => e == "Playing");
                Assert.Equal("111B/01", m_Evs.Loaded);
                Assert.Equal("play", m_Evs.Transport);
                player.TimeOffset = 100; // offsetting is off, so the device still goes to 2362
                player.PauseAtFrame(2362); // 00:01:34:12
                MessagingTests.Take(events, e => e == "2362");
                MessagingTests.Take(events, e => e == "Stopped");
            }
            finally
            {
                player.Close();
            }
        }

        [Fact]
        public void ClipDatabasesLoadUpdateAndSaveTheirXml()
        {
            string descriptions = Path.Combine(m_Dir, "descriptions.xml"), config = Path.Combine(m_Dir, "evs.xml"), catalogue = Path.Combine(m_Dir, "catalogue.xml");
            File.WriteAllText(descriptions, "<EVSClipDB><EVSClip LSMID='111A/3' Name='Goal' /></EVSClipDB>");
            var servers = new Dictionary<string, string> { ["1"] = "3" };
            var db = new ClipDescriptionDatabase(descriptions, servers, 0, null);
            Assert.Equal("Goal", db["111A/1"]);
            db["111A/1"] = "Goal 2";
            db["222B/1"] = "Save";
            db.Remove("111A/1");
            Assert.Equal(new[] { "222B/3 Save" }, XDocument.Load(descriptions).Root.Elements().Select(e => $"{e.Attribute("LSMID").Value} {e.Attribute("Name").Value}"));
            Assert.Equal("Save", new ClipDescriptionDatabase(descriptions, servers, 0, null)["222B/1"]);

            // A second controller on the proxy port: its commands go on to the server.
            string proxy = Path.Combine(m_Dir, "proxy");
            var controller = StandIn.Pty(proxy, proxy + ".controller");
            File.WriteAllText(config, $"<EVS><Channel Type='OUT' Name='A' Port='{m_Evs.PortName}' ProxyPort='{proxy}' DefaultPlayout='true' SyncTimeOut='-1' LoadDBTimeout='2000' /></EVS>");
            File.WriteAllText(catalogue, "<EVSClipDB><EVSClip LSMID='010A/00' Name='Goal' /></EVSClipDB>");
            var manager = EVSManager.Instance();
            manager.LoadConfiguration(config, catalogue, 1, 0);
            try
            {
                Assert.Equal(new[] { "010A/00", "111B/01" }, ((IVideoContainer)manager.GetDefaultPlayoutChannel().Video).GetVideoList().Select(c => c.VideoID));
                manager.AddClipToDB("111B/01", "Save");
                Assert.Equal("Goal", manager.GetClipByLSMID("010A/00 ").Name);
                Assert.Equal(new[] { "111B/01", "010A/00" }, XDocument.Load(catalogue).Root.Elements().Select(e => e.Attribute("LSMID").Value));
                manager.SaveConfiguration();
                Assert.Equal(m_Evs.PortName, XDocument.Load(config).Root.Element("Channel").Attribute("Port").Value);

                File.WriteAllBytes(proxy + ".controller", new byte[] { 0x20, 0x01, 0x21 }); // play
                MessagingTests.Until(() => m_Evs.Transport == "play");
            }
            finally
            {
                manager.CloseChannels();
                StandIn.Stop(controller);
            }
        }

        [Fact]
        public void ACommandGoesOutWhenTheDeviceLeftTheLastOneUnanswered()
        {
            string port = Path.Combine(m_Dir, "silent");
            var line = StandIn.Pty(port, port + ".box"); // nothing answers on the box's end
            var sony = new Sony9PinProtocol(Lanrilin.Framework.Logging.Logger.Get("EVS"), port);
            try
            {
                Assert.Null(sony.ErrorString);
                sony.Send(0x20, 0x01); // play
                Assert.True(Task.Run(() => sony.Send(0x20, 0x00)).Wait(10000)); // stop
            }
            finally
            {
                sony.Close();
                StandIn.Stop(line);
            }
        }

        [Fact]
        public async Task WaitableQueueHandsItemsAcrossThreads()
        {
            var queue = new WaitableQueue<int>();
            var received = new List<int>();
            var consumer = Task.Run(() =>
            {
                while (received.Count < 100 && queue.WakeupEvent.WaitOne(5000))
                    while (queue.Count > 0)
                        received.Add(queue.Dequeue());
            });
            for (int i = 0; i < 100; i++)
                queue.Enqueue(i);
            await consumer;
            Assert.Equal(Enumerable.Range(0, 100), received);
        }
    }
}
