/*
 * Exposes at most two jog/shuttle devices, a primary and a secondary, and creates a new JogShuttle
 * object on every call. GetAvailableDevices probes each index and keeps only those that report Ok.
 * The two Find methods do not probe at all: any key that does not name the primary device selects
 * the secondary one.
 */
using System;
using System.Collections.ObjectModel;
using Lanrilin.Magma.Playout.Devices.Entities;
using Lanrilin.Magma.Playout.Devices.Interfaces;

namespace Lanrilin.Magma.Playout.Devices.Managers
{
    internal class JogShuttleManager : IJogShuttleManager
    {
        public Collection<IJogShuttle> GetAvailableDevices()
        {
            Collection<IJogShuttle> results = new Collection<IJogShuttle>();
            JogShuttle js = null;
            // A probe that throws is swallowed, so that device is simply left out and the
            // secondary probe still runs.
            try
            {
                js = new JogShuttle(JogShuttleDeviceIndex.Primary);
                if (js.IsDeviceAvailable() == JogShuttleStartResult.Ok)
                {
                    results.Add(js);
                }
            }
            catch
            {
            }

            try
            {
                js = new JogShuttle(JogShuttleDeviceIndex.Secondary);
                if (js.IsDeviceAvailable() == JogShuttleStartResult.Ok)
                {
                    results.Add(js);
                }
            }
            catch
            {
            }

            return results;
        }


        public IJogShuttle Find(Guid guid)
        {
            IJogShuttle result = null;

            // Any GUID other than the primary one, including an unknown GUID, yields a secondary
            // device.
            if (guid == JogShuttle.PrimaryDeviceGuid)
            {
                result = new JogShuttle(JogShuttleDeviceIndex.Primary);
            }
            else
            {
                result = new JogShuttle(JogShuttleDeviceIndex.Secondary);
            }

            return result;
        }

        public Collection<IJogShuttle> Find(string name)
        {
            Collection<IJogShuttle> results = new Collection<IJogShuttle>();
            // A name that does not match, even null, produces a one-item collection holding the
            // secondary device.
            if (name == JogShuttle.PrimaryDeviceName)
            {
                results.Add(new JogShuttle(JogShuttleDeviceIndex.Primary));
            }
            else
            {
                results.Add(new JogShuttle(JogShuttleDeviceIndex.Secondary));
            }

            return results;
        }
    }
}
