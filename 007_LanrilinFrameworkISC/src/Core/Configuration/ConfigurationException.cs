using System;

namespace Lanrilin.Framework.ISC.Core.Configuration
{
	/// <summary>
	/// A configuration file, or a value in it, that the framework cannot use.
	/// </summary>
	public class ConfigurationException : ISCException
	{
		public ConfigurationException(string message, params object[] pars)
			: base(message, pars)
		{
		}

		public ConfigurationException(string message, Exception innerException, params object[] pars)
			: base(message, innerException, pars)
		{
		}
	}
}
