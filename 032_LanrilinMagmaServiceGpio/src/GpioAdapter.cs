/*
 * Forwards GPIO channel status changes as GpioMessage values to an IGpioProducer and records each
 * change in the trace log. It also echoes the change to the console when the process runs
 * interactively. The adapter owns the device and producer passed to its constructor and disposes
 * both.
 */
using Lanrilin.Magma.Common.Gpio;
using Lanrilin.Magma.Common.Gpio.Devices;
using Lanrilin.Magma.Common.Gpio.Producers;
using Lanrilin.Magma.Common.Gpio.Receivers;
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace Lanrilin.Magma.Service.Gpio
{
	internal class GpioAdapter : BaseGpioReceiver<GpioAdapter> , IGpioReceiver, IDisposable
	{
		private IGpioDevice _device;
		private IGpioProducer _sender;

		public int Channel { get; private set; }

		public GpioAdapter(int channel, IGpioDevice device, IGpioProducer sender)
		{
			this.Channel = channel;
			this._device = device;
			this._sender = sender;
		}

		public void Execute(GpioChannelStatus status)
		{
			// With no producer the change is only logged; the channel is narrowed to a byte for
			// the message.
			_sender?.Send( new GpioMessage { channel = (byte)Channel, status = status });
			var message = $"Gpio channel [{Channel}] status changed to {(status == GpioChannelStatus.On? "On" : "Off")}";
			Trace.TraceInformation(message);
			if (Environment.UserInteractive)
				Console.WriteLine(message);
		}

		public IGpioDevice GetDevice()
		{
			return _device;
		}
	
		#region IDisposable Support
		private bool disposedValue = false;

		/// <summary>
		/// The disposedValue flag makes repeated calls a no-op, and the fields are nulled after
		/// disposal.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					if (_device != null)
					{
						_device.Dispose();
						_device = null;
					}
					if (_sender != null)
					{
						_sender.Dispose();
						_sender = null;
					}
				}

				disposedValue = true;
			}
		}

		// This code added to correctly implement the disposable pattern.
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
		}
		#endregion
	}
}
