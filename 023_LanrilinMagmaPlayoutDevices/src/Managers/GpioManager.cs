/*
 * Manages GPIO devices that are registered against serial port names and stored in a single
 * collection. AddDevice creates that collection on first use, so the Find methods and
 * AddDevice(IGpio) need at least one AddDevice(string, string, string) call first. Until then, and
 * after Refresh or Dispose, the collection is null. Device type strings select the concrete class,
 * and each port can hold only one device.
 */
using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using Lanrilin.Magma.Playout.Devices.Entities;
using Lanrilin.Magma.Playout.Devices.Interfaces;

namespace Lanrilin.Magma.Playout.Devices.Managers
{
    internal class GpioManager : IGpioManager
    {

        private Collection<IGpio> gpiDevices;


        public Collection<IGpio> GetAvailableDevices()
        {
            Collection<IGpio> results = new Collection<IGpio>();

            return results;
        }

        /// <summary>
        /// Counts the serial ports present on the machine, not the devices registered here.
        /// </summary>
        public int GetDevicesCount()
        {
            return SerialPort.GetPortNames().Length;
        }


        /// <summary>
        /// Drops the whole list without calling Dispose on its devices, unlike ClearDevices.
        /// </summary>
        public void Refresh()
        {
            this.gpiDevices = null;
        }

        /// <summary>
        /// Returns null when no device matches, whereas FindByPort throws instead.
        /// </summary>
        public IGpio Find(Guid guid)
        {
            foreach (IGpio g in this.gpiDevices)
            {
                if (g.Guid == guid)
                {
                    return g;
                }
            }
            return null;
        }

        public IGpio FindByPort(string portName)
        {
            foreach (IGpio g in this.gpiDevices)
            {
                if (g.Name == portName)
                {
                    return g;
                }
            }

            // Reached when no registered device has a Name equal to portName.
            throw new Exception("Device not found");
        }

        public Collection<IGpio> Find(string name)
        {
            Collection<IGpio> results = new Collection<IGpio>();
            foreach (IGpio g in this.gpiDevices)
            {
                if (g.Name == name)
                {
                    results.Add(g);
                }
            }

            return results;
        }


        public IGpio AddDevice(string deviceType, string portName, string parameters)
        {
            if (this.gpiDevices == null)
            {
                this.gpiDevices = new Collection<IGpio>();
            }
            // Uniqueness is enforced by comparing each device's Name with the new port name.
            foreach (IGpio p in this.gpiDevices)
            {
                if (p.Name == portName)
                {
                    throw new IndexOutOfRangeException("The specified port is already is use.");
                }
            }

            IGpio r = null;
            // Type names are compared in lower case, so "LittleRed" and "LITTLERED" both select
            // LittleRed.
            if (deviceType.ToLower() == "littlered_old")
            {
                r = new LittleRedOld(portName);
            }
            else if (deviceType.ToLower() == "littlered")
            {
                r = new LittleRed(portName);
            }
            else
            {
                throw new Exception("Unknown gpio device type");
            }
            // Init runs only for non-empty parameters; otherwise the device keeps its constructor
            // defaults.
            if (string.IsNullOrEmpty(parameters) == false)
            {
                r.Init(parameters);
            }
            this.gpiDevices.Add(r);
            return r;
        }

        /// <summary>
        /// Skips the duplicate-port check and the lazy creation done by the other overload.
        /// </summary>
        public IGpio AddDevice(IGpio gpioDevice)
        {
            this.gpiDevices.Add(gpioDevice);
            return gpioDevice;
        }

        public void ClearDevices()
        {
            if (this.gpiDevices == null)
            {
                return;
            }
            // Each device is disposed before the list is emptied, so the cleared devices must not
            // be reused.
            foreach (IGpio d in this.gpiDevices)
            {
                d.Dispose();
            }
            this.gpiDevices.Clear();
        }


        public void Dispose()
        {
            this.ClearDevices();
            this.gpiDevices = null;
        }
    }

    
}
