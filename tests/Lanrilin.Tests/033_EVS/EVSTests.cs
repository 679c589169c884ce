using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using EVSServer;
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Playout.Core.ComponentModel.Factory;
using Lanrilin.Magma.Playout.Core.VideoDevices;
using Lanrilin.Magma.VideoDevices.EVS;
using Lanrilin.Magma.Playout.Windows;
using Xunit;

namespace Lanrilin.Tests.EVS
{
    // Mono never raises SerialPort.DataReceived: these tests drive what runs through SyncSend/SyncRecv.
    // Its SerialPort.ReceivedBytesThreshold setter throws: MonoSerialPortShim lets the default value 1 pass.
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
        public void DeskFactoryCreatesPlayerThatListsAndLoadsClips()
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
                <parameter name='waitTimeOut' type='System.Int32' value='-1' />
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
            player.Open();
            player.StartOperations();
            try
            {
                Assert.Null(player.ErrorString);
                Assert.True(player.IsActivePlayer());
                Assert.True(player.BuildVideoListExclusive(0));
                Assert.Equal(new[] { "010A/00 Goal 00", "111B/01  01" }, player.GetVideoList().Select(c => $"{c.VideoID} {c.VideoDescription} {c.VideoFolderID}"));
                Assert.Equal("011A/00", player.GetAvailableVideoID());

                player.LoadVideo("111B/01");
                for (int i = 0; i < 100 && m_Evs.Loaded == null; i++)
                    Thread.Sleep(20);
                Assert.Equal("111B/01", m_Evs.Loaded);
            }
            finally
            {
                player.Close();
            }
        }

        [Fact]
        public void NinePinRepliesAreReadWholeThroughSyncRecv()
        {
            var sony = new Sony9PinProtocol(Logger.Get("Tests"), m_Evs.PortName);
            try
            {
                sony.BeginRecv();
                // Cue to 00:01:34:12 (ff ss mm hh), then status and timecode; the stand-in NAKs a bad checksum.
                sony.SyncSend(0, 0x24, 0x31, 0x12, 0x34, 0x01, 0x00);
                Assert.Equal(new byte[] { 0x10, 0x01, 0x11 }, sony.SyncRecv(1000));
                sony.SyncSend(0, 0x61, 0x20, 0x03);
                Assert.Equal(new byte[] { 0x73, 0x20, 0x00, 0x04, 0x00, 0x97 }, sony.SyncRecv(1000));
                sony.SyncSend(0, 0x61, 0x0C, 0x01);
                Assert.Equal(new byte[] { 0x74, 0x04, 0x00, 0x01, 0x34, 0x12, 0xBF }, sony.SyncRecv(1000));
            }
            finally
            {
                sony.Close();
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

            File.WriteAllText(config, $"<EVS><Channel Type='OUT' Name='A' Port='{m_Evs.PortName}' DefaultPlayout='true' SyncTimeOut='-1' LoadDBTimeout='2000' /></EVS>");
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
            }
            finally
            {
                manager.CloseChannels();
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
