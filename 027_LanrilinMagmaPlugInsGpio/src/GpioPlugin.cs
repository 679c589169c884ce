/*
 * Reads a GPIO channel number and UDP port from the application's XML configuration at startup,
 * builds a RemoteUdp device from them and starts the inherited receiver. When a channel status
 * arrives, Execute turns it into a graphic-server command for the default layer and channel. Any
 * configuration failure is logged and the receiver is stopped, and disposing also stops it.
 */
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Common.Gpio;
using Lanrilin.Magma.Common.Gpio.Devices;
using Lanrilin.Magma.Common.Gpio.Receivers;
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Lanrilin.Magma.Playout.Core.Helpers;
using Lanrilin.Magma.Playout.Core.Plugins;
using System;
using System.Linq;
using System.Xml.XPath;

namespace Lanrilin.Magma.PlugIns.Gpio
{
    [Component]
    internal class GpioPlugin : BaseGpioReceiver<GpioPlugin>, IGpioReceiver, IPlugin, IDisposable
    {
        internal static string Folder
        {
            get { return "GpioPlugin"; }
        }

        private IApplicationContext _appContext;
        private RemoteUdp _gpioDevice;


        public GpioPlugin(IApplicationContext appContext)
        {
            _appContext = appContext;
        }

		#region IPlugin region
		

		public void OnStartup()
        {
            try
            {
                // Only the first Channel element under the GpioPlugin node is used; First() throws
                // if there is none, which the catch below handles.
                var gpioNode = _appContext.XmlConfig.Root.XPathSelectElements(Folder + "/Channel").First();
                // A missing attribute makes Value throw, and a non-numeric value makes int.Parse
                // throw; both end in the catch.
                int number = int.Parse(gpioNode.Attribute("number").Value);
                int udpPort = int.Parse(gpioNode.Attribute("udpPort").Value);

                // Channel is set before the device is built and Start is called.
                Channel = number;

                _gpioDevice = new RemoteUdp(number, udpPort);

                this.Start();
            }
            catch (Exception exc)
            {
                Log.WriteError("Invalid configuration entry. Exception: {0}", exc);
                this.Stop();
            }
        }

		#endregion


		#region IGpioReceiver region


		public int Channel { get; set; }

        public void Execute(GpioChannelStatus status)
        {
			// Only On plays the next item; every other status, including Off, sends Cut.
			var cmd = (status == GpioChannelStatus.On ? GraphicServerCommand.PlayNext : GraphicServerCommand.Cut);

			// If the context is null, no command is sent.
			_appContext?.SendGraphicServerCommand(cmd, LayerChannelManager.GetDefaultLayerLabel(), LayerChannelManager.GetDefaultChannelLabel());
        }

        public IGpioDevice GetDevice()
        {
            // Returns null until OnStartup has created the device.
            return _gpioDevice;
        }
		

		#endregion
		

		#region IDisposable & co


		private static Logger Log
		{
			get { return Logger.Get(GpioPlugin.Folder); }
		}


		private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes a second Dispose call do nothing, so Stop runs at most once.
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.Stop();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }


		#endregion
	}
}
