/*
 * Exception type for component registration and creation failures, whose message is built with
 * string.Format from a pattern and its arguments.
 */
using System;

namespace Lanrilin.Magma.Playout.Core.ComponentModel
{
    public class ComponentException : Exception
    {
        public ComponentException(string msg, params object[] pars)
            : base(string.Format(msg, pars))
        {
        }
    }
}
