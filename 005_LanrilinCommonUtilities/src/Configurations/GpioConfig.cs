/*
 * Describes the shape of a GPIO device list in the application config file, so
 * System.Configuration can parse and validate it. Each device element carries its connection
 * attributes and, as its default collection, the channel elements nested directly inside it. The
 * two collection classes tell the framework how to create each child element and which attribute
 * identifies it. Callers read a device's channels through ChannelsList.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Lanrilin.Common.Logging;


namespace Lanrilin.Common.Utilities.Configurations
{
    public sealed class GpioDeviceCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new GpioDeviceElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // The returned id is the key the framework uses to identify an entry when matching
            // add, remove and clear items.
            return ((GpioDeviceElement)element).Id;
        }
    }

    public sealed class GpioChannelCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new GpioChannelElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // Each device owns its own channel collection, so channelId only has to tell apart the
            // channels of one device.
            return ((GpioChannelElement)element).ChannelId;
        }
    }

    public sealed class GpioDeviceElement : ConfigurationElement
    {
        [ConfigurationProperty("id", IsKey = true, IsRequired = true, IsDefaultCollection = false)]
        public string Id
        {
            get { return (string)this["id"]; }
            set { this["id"] = value; }
        }

        [ConfigurationProperty("type", IsRequired = true)]
        public string Type
        {
            get { return (string)this["type"]; }
            set { this["type"] = value; }
        }

        [ConfigurationProperty("port", IsRequired = true)]
        public string Port
        {
            get { return (string)this["port"]; }
            set { this["port"] = value; }
        }

        [ConfigurationProperty("address", IsRequired = false)]
        public string Address
        {
            get { return (string)this["address"]; }
            set { this["address"] = value; }
        }

        [ConfigurationProperty("params", IsRequired = false)]
        public string Params
        {
            get { return (string)this["params"]; }
            set { this["params"] = value; }
        }

        /// <summary>
        /// Optional, so an absent pollingInterval attribute reads back as the int default of 0
        /// rather than failing to load.
        /// </summary>
        [ConfigurationProperty("pollingInterval", IsRequired = false)]
        public int PollingInterval
        {
            get { return (int)this["pollingInterval"]; }
            set { this["pollingInterval"] = value; }
        }

        /// <summary>
        /// Missing required attributes make the section fail to load with a configuration error.
        /// The text is parsed as a boolean, so values other than true or false also fail.
        /// </summary>
        [ConfigurationProperty("deviceState", IsRequired = true)]
        public bool DeviceState
        {
            get { return (bool)this["deviceState"]; }
            set { this["deviceState"] = value; }
        }

        /// <summary>
        /// The empty name together with IsDefaultCollection lets channel entries sit directly
        /// inside the device element, written with the collection's default add element name,
        /// instead of inside a named wrapper element.
        /// </summary>
        [ConfigurationProperty("", IsDefaultCollection = true, IsRequired = false)]
        private GpioChannelCollection Settings
        {
            get { return (GpioChannelCollection)this[""]; }
            set { this[""] = value; }
        }

        /// <summary>
        /// The cast runs lazily and yields the channel elements in the order they appear in the
        /// file.
        /// </summary>
        public IEnumerable<GpioChannelElement> ChannelsList => Settings.Cast<GpioChannelElement>();
    }

    public sealed class GpioChannelElement : ConfigurationElement
    {
        [ConfigurationProperty("channelId", IsRequired = true)]
        public string ChannelId
        {
            get { return (string)this["channelId"]; }
            set { this["channelId"] = value; }
        }

        [ConfigurationProperty("mode", IsRequired = true)]
        public string Mode
        {
            get { return (string)this["mode"]; }
            set { this["mode"] = value; }
        }

        [ConfigurationProperty("direction", IsRequired = true)]
        public string Direction
        {
            get { return (string)this["direction"]; }
            set { this["direction"] = value; }
        }

        /// <summary>
        /// Optional like pollingInterval, so an absent wire attribute reads back as the int
        /// default.
        /// </summary>
        [ConfigurationProperty("wire", IsRequired = false)]
        public int Wire
        {
            get { return (int)this["wire"]; }
            set { this["wire"] = value; }
        }

        [ConfigurationProperty("channelState", IsRequired = true)]
        public bool ChannelState
        {
            get { return (bool)this["channelState"]; }
            set { this["channelState"] = value; }
        }
    }
}
