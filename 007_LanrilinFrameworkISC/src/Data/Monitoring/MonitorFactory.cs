/*
 * Lowercases the requested type name, asks PluginLoader for the matching provider in the
 * Monitoring group, and has that provider build the monitor.
 */
using Lanrilin.Framework.ISC.Core.Loaders;
using Lanrilin.Framework.Monitoring;

namespace Lanrilin.Framework.ISC.Data.Monitoring
{
    public class MonitorFactory
    {
        public static IMonitor CreateMonitor(string monitorType)
        {
            var provider = (IMonitorProvider)PluginLoader.GetFactory("Monitoring", monitorType.ToLower());
            return provider.CreateMonitor();
        }
    }
}
