/*
 * Exposes the GpioDevices configuration section through one static instance, whose unnamed default
 * collection is returned as a typed sequence of device elements.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Lanrilin.Common.Utilities.Configurations
{
    /// <summary>
    /// Provides access to the GpioDevices configuration section.
    /// </summary>
    public sealed class GpioDeviceSection : ConfigurationSection
    {
        /// <summary>
        /// Read once when the class is first used; the as cast leaves Config null if the section is
        /// absent or is declared with another handler type.
        /// </summary>
        private static GpioDeviceSection config = System.Configuration.ConfigurationManager.GetSection("GpioDevices") as GpioDeviceSection;

        /// <summary>
        /// Get the current instance.
        /// </summary>
        public static GpioDeviceSection Config
        {
            get
            {
                return config;
            }
        }

        /// <summary>
        /// The empty name with IsDefaultCollection lets device entries sit directly inside the
        /// section, without a wrapping element.
        /// </summary>
        [ConfigurationProperty("", IsRequired = true, IsDefaultCollection = true)]
        GpioDeviceCollection Settings
        {
            get { return (GpioDeviceCollection)base[""]; }
            set { base[""] = value; }
        }

        /// <summary>
        /// Get all device elements.
        /// </summary>
        public IEnumerable<GpioDeviceElement> SettingsList
        {
            get
            {
                return Settings.Cast<GpioDeviceElement>();
            }
        }
    }
}
