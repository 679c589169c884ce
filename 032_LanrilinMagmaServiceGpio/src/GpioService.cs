/*
 * Hosts the GPIO adapter as a Windows service. OnStart reads the ComPort, ChannelName,
 * UsePulseMode and UpdBroadcastPort settings, builds a LittleRed device and a UDP broadcaster,
 * wraps them in a GpioAdapter and starts it. IsStarted links the two halves, so OnStop acts only
 * after a successful start. SimulateStart and SimulateStop let a console host drive the same path.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;
using Lanrilin.Magma.Common.Gpio.Receivers;
using Lanrilin.Magma.Common.Gpio.Devices;
using Lanrilin.Magma.Common.Gpio.Producers;

namespace Lanrilin.Magma.Service.Gpio
{
	public class GpioService : ServiceBase
	{
		private GpioAdapter _listener;
		private System.ComponentModel.IContainer components = null;
		public bool IsStarted { get; private set; }

		public GpioService()
		{
			InitializeComponent();
		}

		protected override void OnStart(string[] args)
		{
			try
			{
				string comPortName = ConfigurationManager.AppSettings["ComPort"];
				// int.Parse and bool.Parse throw on a missing or malformed setting, which sends
				// control to the catch block.
				int channel = int.Parse(ConfigurationManager.AppSettings["ChannelName"]);
				bool useImpulseMode = bool.Parse(ConfigurationManager.AppSettings["UsePulseMode"]);
				int port = int.Parse(ConfigurationManager.AppSettings["UpdBroadcastPort"]);

				var device = new LittleRed { Channel = channel, ComPortName = comPortName, IsImpulseMode = useImpulseMode };
				// Without a UdpBroadcastAddress setting it broadcasts to the limited broadcast
				// address, so messages reach only the local network segment.
				string address = ConfigurationManager.AppSettings["UdpBroadcastAddress"] ?? "255.255.255.255";
				var sender = new GpioUdpBroadcaster(port, address); 
				_listener = new GpioAdapter(channel, device, sender);
				_listener.Start();
				IsStarted = true;
				Trace.TraceInformation("Started LittleRed device on port {0} as {1}.", comPortName, useImpulseMode ? "pulse" : "tally") ;
			}
			catch (Exception ex)
			{
				// If setup fails, IsStarted is still false, so this OnStop call returns at once
				// and the exception is then raised again.
				Trace.TraceError(ex.ToString());
				OnStop();
				throw ex;
			}
		}

		protected override void OnStop()
		{
			// Clearing the flag first makes a second stop request do nothing.
			if (!IsStarted) return;
			IsStarted = false;
			_listener?.Stop();
		}
	
	
		/// <summary>
		/// The process's own command line is passed as the start arguments.
		/// </summary>
		public void SimulateStart() => OnStart(Environment.GetCommandLineArgs());
		public void SimulateStop() => OnStop();


		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

	
		private void InitializeComponent()
		{
			this.ServiceName = "Lanrilin.Magma.Common.Gpio";
		}
	}
}
