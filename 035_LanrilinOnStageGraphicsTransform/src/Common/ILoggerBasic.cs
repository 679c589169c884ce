/*
 * Logging contract that takes an exception with an optional message, or a TraceEventType level
 * with a message or format arguments.
 */
using System;
using System.Diagnostics;

namespace Lanrilin.OnStage.Graphics.Transformer.Common
{
	// interface to manage log

	public interface ILoggerBasic
	{
		void Log(Exception err);
		void Log(Exception err, string message);

		void Log(TraceEventType level, string message);
		void Log(TraceEventType level, string format, params object[] args);
	}
}
