/*
 * Exception whose message is built with string.Format from a template and string arguments.
 */
using System;

namespace Lanrilin.Framework.Logging
{
    public class LoggerException : Exception
    {
        public LoggerException(string message, params string[] pars)
            : base(string.Format(message, pars)) { }
    }
}
