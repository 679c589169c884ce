using System;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Core
{
	public class ISCException : System.Exception
	{
		/// <summary>
		/// The only constructor that neither logs nor notifies, so derived types using it stay
		/// silent.
		/// </summary>
		internal ISCException()
			: base()
		{
		}
		
		/// <summary>
		/// Create a new exception of the same type of the one specified
		/// </summary>
		/// <param name="e"></param>
		public ISCException(ISCException e)
			: base(e.Message)
		{
			// Only the message is copied from e; inner exception and data are not carried over,
			// and it is e that gets notified, not this instance.
			ISCContext.NotifyException(e);
		}
		/// <summary>
        /// Create a new exception, optionally logging the error 
        /// </summary>
        /// <param name="log">if true and if the logger has been initializeed, the log error message into the logger</param>
        /// <param name="message">the formatted message of the error</param>
        /// <param name="pars">the message params</param>
		public ISCException(bool log, string message, params object[] pars)
            : base(string.Format(message, pars))
        {
			if (log)
			{
				LogError(Message);
				ISCContext.NotifyException(this);
			}
        }
		/// <summary>
		/// Create a new exception, logging the error 
		/// </summary>
		/// <param name="message">the formatted message of the error</param>
		/// <param name="pars">the message params</param>
		public ISCException(string message, params object[] pars)
			: base(string.Format(message, pars))
		{
			LogError(Message);
			ISCContext.NotifyException(this);
		}

        /// <summary>
        /// Create a new exception, optionally logging the error 
        /// </summary>
		/// <param name="log">if true and if the logger has been initialized, the log error message into the logger</param>
        /// <param name="message">the formatted message of the error</param>
		/// <param name="innerException">the exception generating this one</param>
		/// <param name="pars">the message params</param>
		public ISCException(bool log, string message, Exception innerException, params object[] pars)
			: base(string.Format(message, pars), innerException)
		{
			if (log)
			{
				// With an inner exception the whole message chain is logged, not only this
				// message.
				LogError(this.ToIndentedMessage());
				ISCContext.NotifyException(this);
			}
		}

		/// <summary>
		/// Create a new exception, logging the error 
		/// </summary>
		/// <param name="message">the formatted message of the error</param>
		/// <param name="innerException">the exception generating this one</param>
		/// <param name="pars">the message params</param>
		public ISCException(string message, Exception innerException, params object[] pars)
			: base(string.Format(message, pars), innerException)
		{
			LogError(this.ToIndentedMessage());
			ISCContext.NotifyException(this);
		}

        /// <summary>
        /// Create a new exception using a logger
        /// </summary>
        /// <param name="message">the formatted message of the error</param>
		/// <param name="pars">the message params</param>
		public ISCException(Logger logger, string message, params object[] pars)
			: base(string.Format(message, pars))
        {
			// The given logger is used directly; a null logger throws NullReferenceException here.
			logger.WriteError(Message);
			ISCContext.NotifyException(this);
        }

		private static object locker = new object();
		private static Logger myLogger = null;

		/// <summary>
		/// The shared "Exception" logger is fetched lazily with double-checked locking; failures
		/// are swallowed so building an exception never throws from logging.
		/// </summary>
		protected void LogError(string format, params object[] args)
		{
			if (myLogger == null)
			{
				lock (locker)
				{
					if (myLogger == null)
					{
						try
						{
							// If Get throws, myLogger stays null and the fetch is retried on the
							// next exception.
							myLogger = Logger.Get("Exception");
						}
						catch
						{
						}
					}
				}
			}

			if (myLogger != null)
			{
				try
				{
					myLogger.WriteError(format, args);
				}
				catch
				{
				}
			}
		}
    }
}
