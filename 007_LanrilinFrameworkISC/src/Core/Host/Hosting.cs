/*
 * Reports facts about the running process and machine: process id and module name, the cached
 * network host name, IPv4 addresses, and the host type. The host type is either imposed through
 * the Type setter or detected from whether an ASP.NET HttpContext is active. The private Is*
 * properties read the imposed value once one is set and otherwise run detection.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.Diagnostics;

namespace Lanrilin.Framework.ISC.Core.Host
{
    public class Hosting
    {
        private static HostType _imposedType = HostType.Unknown;

        private static bool IsGUI
        {
            get
            {
                // During detection this is always false, so Type reports GUI only when it was
                // imposed.
                return !IsNotDetected ? (false) : (_imposedType == HostType.GUI);
            }
        }

        private static bool IsConsole
        {
            get
            {
                // Console is the negation of WebApp, so detection can only yield Console or
                // WebApp.
                return !IsNotDetected ? (!IsWebApp) : (_imposedType == HostType.Console);
            }
        }

        private static bool IsWebApp
        {
            get
            {
                return !IsNotDetected ? (HttpContext.Current != null) : (_imposedType == HostType.WebApp);
            }
        }

        private static bool IsService
        {
            get
            {
                return !IsNotDetected ? (false) : (_imposedType == HostType.Service);
            }
        }

        public static int ProcessID
        {
            get { return Process.GetCurrentProcess().Id; }
        }

        public static string ProcessName
        {
            get { return Process.GetCurrentProcess().MainModule.ModuleName; }
        }

        private static readonly object syncObj = new object();
        private static string _localHostName = null;

        public static string NetworkNodeName
        {
            get 
            {
                lock (syncObj)
                {
                    // Resolved once under the lock and reused by every later call.
                    if (_localHostName == null) _localHostName = Dns.GetHostName();
                }
                return _localHostName;
            }
        }

        public static IPAddress[] GetHostIpAddresses()
        {            
            IPAddress[] ipAddresses = null;
            // Resolves the local host again on every call and keeps only IPv4 addresses, so IPv6
            // entries are dropped.
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            ipAddresses = host.AddressList.Where(x => x.AddressFamily == AddressFamily.InterNetwork).ToArray();

            return ipAddresses;
        }

        /// <summary>
        /// True only after Type has been set, meaning the host type is imposed rather than
        /// detected.
        /// </summary>
        public static bool IsNotDetected
        {
            get;
            private set;
        }

        /// <summary>
        /// Specifies hosting type.
        /// </summary>
        public static HostType Type
        {
            get
            {
                lock (syncObj)
                {
                    if (IsNotDetected) return _imposedType;
                    // Without an imposed type this returns whenever no HttpContext exists, so the
                    // Service and GUI checks after it are never reached.
                    if (IsConsole) return HostType.Console;
                    if (IsService) return HostType.Service;
                    if (IsWebApp) return HostType.WebApp;
                    if (IsGUI) return HostType.GUI;
                    return HostType.Unknown;
                }
            }
            set
            {
                // Setting any value, Unknown included, turns detection off for the rest of the
                // process.
                _imposedType = value;
                IsNotDetected = true;
            }
        }
    }
}
