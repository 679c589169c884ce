/*
 * Entry point that makes a rolling TraceWriter the only trace listener and then runs the service.
 * Interactively it starts the service, waits for a key and stops it. Otherwise it hands the
 * service to the service control manager. The log is always closed on exit.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;

namespace Lanrilin.Magma.Service.Gpio
{

	static class Program
	{
		static void Main()
		{
			GpioService gpioService = null;
			TraceWriter traceWriter = null;
			try
			{
				string logDirectory = ConfigurationManager.AppSettings["LogsDirectory"];

				// Remove any TraceListeners that may have been initialized
				Trace.Listeners.Clear();
				// Now start our log
				Trace.AutoFlush = true;
				// Rolls files at 200 MB each and keeps at most 30 files, under LogsDirectory.
				traceWriter = new TraceWriter($@"{logDirectory}/Magma-GpioService", 200, 30);
				Trace.Listeners.Add(traceWriter);
				
				Trace.TraceInformation("Starting Magma.Gpio service.");

				if (Environment.UserInteractive) // When executed from Visual studio will run as simple console
				{
					Console.Clear();
					Console.WriteLine("\r\nStarting Magma GPIO Service.");
					Console.WriteLine("Press any key to stop it");
					gpioService = new GpioService();
					gpioService.SimulateStart();
					Console.ReadKey();
					gpioService.SimulateStop();
					gpioService.Dispose();
					Console.WriteLine("The Magma GPIO Service has been stopped.");
				}
				else
				{
					ServiceBase.Run(new ServiceBase[] { new GpioService() });
				}

			}
			catch (Exception ex)
			{
				if (Environment.UserInteractive)
					Console.WriteLine("Unhandled exception: " + ex.ToString());
				Trace.TraceError(ex.ToString());
				// Stops the service only if it reached the started state.
				if (gpioService != null && gpioService.IsStarted)
					gpioService.Stop();
				throw ex;
			}
			finally
			{
				Trace.TraceInformation("Stopping Magma.Gpio service.");
				Trace.Listeners.Remove(traceWriter); // Little trick to force flush log to file
				Trace.Close();
			}
		}

	}
}
