/*
 * Sends each monitoring call to a list of monitors built from configured type names. The
 * constructor makes one monitor per name through MonitorFactory and wraps any failure in a
 * ConfigurationException. Add and Remove first go to the framework's static monitoring system and
 * then to every held monitor. Start and Stop act only on a state change, guarded by the _started
 * flag. Monitors added while running are started at once, so they match the current state.
 */
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.Monitoring;
using System;
using System.Collections.Generic;
using Lanrilin.Framework.ISC.Core.Configuration;

namespace Lanrilin.Framework.ISC.Data.Monitoring
{
    public class MonitoringSystem : IMonitor
    {
        List<IMonitor> _monitors;
        bool _started = false;
        object syncObj = new object();
        
        internal MonitoringSystem(List<string> monitors)
        {
            try
            {
                _monitors = new List<IMonitor>();
                for (int i = 0; i < monitors.Count; i++)
                {
                    _monitors.Add(MonitorFactory.CreateMonitor(monitors[i].ToLower()));
                }
            }
            catch (Exception ex)
            {
                throw new ConfigurationException( "Error initializing the monitoring system. Is it's configuration correct?", ex);
            }
        }

        internal void AddMonitors(List<IMonitor> monitors)
        {
            foreach (IMonitor item in monitors)
            {
                AddMonitor(item);
            }
        }

        internal void AddMonitor(IMonitor monitor)
        {
            lock (this)
            {
                _monitors.Add(monitor);
                // Start does nothing once _started is true, so a monitor that joins late would
                // stay idle without this call.
                if (_started) monitor.Start();
            }
        }

        public T GetMonitor<T>() where T : IMonitor
        {
            foreach (IMonitor monitor in _monitors)
            {
               // Only the exact runtime type matches, so a subclass of T is not returned. With no
               // match the result is default(T), which is null for reference types.
               if (typeof(T) == monitor.GetType())
               {
                   return (T)monitor;
               }
            }

            return default(T);
        }

        public void Add(IMonitorable m, string name)
        {
            Lanrilin.Framework.Monitoring.MonitoringSystem.Add(m, name);
            lock (this)
            {
                for (int i = 0; i < _monitors.Count; i++)
                {
                    _monitors[i].Add(m, name);
                }
            }
        }

        public void Remove(object m)
        {
            Lanrilin.Framework.Monitoring.MonitoringSystem.Remove(m);
            lock (this)
            {
                for (int i = 0; i < _monitors.Count; i++)
                {
                    _monitors[i].Remove(m);
                }
            }
        }

        public void Start()
        {
            lock (this)
            {
                if (!_started)
                {
                    for (int i = 0; i < _monitors.Count; i++)
                    {
                        _monitors[i].Start();
                    }
                    // The flag is set only after every monitor has started. If one throws, the
                    // flag stays false and a later Start runs all of them again.
                    _started = true;
                }
            }
        }

        public void Stop()
        {
            lock (this)
            {
                // Calling Stop before Start, or calling it twice, has no effect.
                if (!_started) return;
                for (int i = 0; i < _monitors.Count; i++)
                {
                    _monitors[i].Stop();
                }
                _started = false;
            }
        }
    }
}
