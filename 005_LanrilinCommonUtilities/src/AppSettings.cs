/*
 * Reads values from the application's appSettings section and converts them to the requested type,
 * and looks up named RabbitMQ connection entries in a custom configuration section.
 */
using System.Configuration;
using System.Linq;
using Lanrilin.Common.Logging;
using System.ComponentModel;
using Lanrilin.Common.Utilities.Configurations;

namespace Lanrilin.Common.Utilities
{
    public static class AppSettings
    {
        public static T Get<T>(string key, T defaultValue = default)
        {
            // Refreshing first makes each call re-read the section from the config file, so edits
            // made while the program runs are seen.
            ConfigurationManager.RefreshSection("appSettings");
            var value = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrWhiteSpace(value))
            {
                // For a blank or missing value, value types return their default (Get<int> gives
                // 0), while reference types with no default throw.
                if (defaultValue == null)
                    throw new AppSettingNotFoundException(key);

                return defaultValue;
            }

            // The invariant culture makes parsing independent of the machine locale: "1.5" becomes
            // 1.5 as a double everywhere, and text the converter cannot parse throws.
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }

        public static RabbitMQSettings GetRabbitMqSettings(string settingKey, string connectionInstanceTag)
        {
            var settingElement = RabbitMqConnectionSettingSection.Config.SettingsList.FirstOrDefault(x => x.SettingKey == settingKey);
            if (settingElement == null)
            {
                // A missing entry is logged and null is returned, so callers must check the
                // result.
                Log.Fatal($"{settingKey} is not found in app config!");
                return null;
            }
            return new RabbitMQSettings(settingElement, connectionInstanceTag);
        }
    }
}
