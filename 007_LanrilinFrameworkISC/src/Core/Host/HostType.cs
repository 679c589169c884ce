/*
 * Host kinds with explicit int values 0 to 4; Unknown is 4.
 */
using System;

namespace Lanrilin.Framework.ISC.Core.Host
{
    public enum HostType : int
    {
        Console = 0,
        GUI = 1,
        WebApp = 2,
        Service = 3,
        Unknown = 4
    }
}
