using System.Collections.Concurrent;
using Lanrilin.Magma.Playout.Devices;
using Lanrilin.Magma.Playout.Devices.CustomEventArgs;
using Lanrilin.Magma.Playout.Devices.Interfaces;
using Lanrilin.Tests.Isc;
using Xunit;

namespace Lanrilin.Tests.Devices
{
    public class RemoteJoystickTests : IscTest
    {
        [Fact]
        public void RemoteJoystickRaisesTheEventsOfAJoyRemoter()
        {
            int publish = FreePort(), query = FreePort();
            // the JoyRemoter is no part of this process's services: the joystick registers it
            using (var peer = new Peer("joy:" + publish + ":" + query, FreePort().ToString()))
            using (var joystick = DevicesHelper.GetJoystickManager().CreateRemote("Tests", "127.0.0.1", publish, query))
            {
                var events = new BlockingCollection<JoystickEventArgs.JoystickEvent>();
                joystick.JoystickStatusChanged += (s, e) => events.Add(e.EventType);
                peer.Expect("ready");
                ((IRemoteDevice)joystick).OpenConnection();
                Assert.Equal(JoystickEventArgs.JoystickEvent.JoyButton3Pressed, MessagingTests.Take(events, e => true));
            }
        }
    }
}
