using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Lanrilin.Common.Utilities.Configurations
{
    /// <summary>
    /// Provides access to the RabbitMqConnectionSettings configuration section: one entry per
    /// broker connection, found by its settingKey.
    /// </summary>
    public sealed class RabbitMqConnectionSettingSection : ConfigurationSection
    {
        private static RabbitMqConnectionSettingSection config = System.Configuration.ConfigurationManager.GetSection("RabbitMqConnectionSettings") as RabbitMqConnectionSettingSection;

        public static RabbitMqConnectionSettingSection Config
        {
            get
            {
                return config;
            }
        }

        [ConfigurationProperty("", IsRequired = true, IsDefaultCollection = true)]
        RabbitMqConnectionSettingCollection Settings
        {
            get { return (RabbitMqConnectionSettingCollection)base[""]; }
            set { base[""] = value; }
        }

        public IEnumerable<RabbitMqConnectionSettingElement> SettingsList
        {
            get
            {
                return Settings.Cast<RabbitMqConnectionSettingElement>();
            }
        }
    }

    public sealed class RabbitMqConnectionSettingCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new RabbitMqConnectionSettingElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((RabbitMqConnectionSettingElement)element).SettingKey;
        }
    }

    public sealed class RabbitMqConnectionSettingElement : ConfigurationElement
    {
        [ConfigurationProperty("settingKey", IsKey = true, IsRequired = true)]
        public string SettingKey
        {
            get { return (string)this["settingKey"]; }
            set { this["settingKey"] = value; }
        }

        /// <summary>
        /// Broker URI, for example amqp://127.0.0.1:5672/.
        /// </summary>
        [ConfigurationProperty("host", IsRequired = true)]
        public string Host
        {
            get { return (string)this["host"]; }
            set { this["host"] = value; }
        }

        [ConfigurationProperty("userName")]
        public string UserName
        {
            get { return (string)this["userName"]; }
            set { this["userName"] = value; }
        }

        [ConfigurationProperty("password")]
        public string Password
        {
            get { return (string)this["password"]; }
            set { this["password"] = value; }
        }

        [ConfigurationProperty("appKey")]
        public string AppKey
        {
            get { return (string)this["appKey"]; }
            set { this["appKey"] = value; }
        }

        /// <summary>
        /// Last segment of every routing key.
        /// </summary>
        [ConfigurationProperty("environment")]
        public string Environment
        {
            get { return (string)this["environment"]; }
            set { this["environment"] = value; }
        }

        [ConfigurationProperty("exchangeName")]
        public string ExchangeName
        {
            get { return (string)this["exchangeName"]; }
            set { this["exchangeName"] = value; }
        }

        [ConfigurationProperty("exchangeType")]
        public string ExchangeType
        {
            get { return (string)this["exchangeType"]; }
            set { this["exchangeType"] = value; }
        }

        [ConfigurationProperty("isExchangeDurable")]
        public bool IsExchangeDurable
        {
            get { return (bool)this["isExchangeDurable"]; }
            set { this["isExchangeDurable"] = value; }
        }

        [ConfigurationProperty("isExchangeAutoDelete")]
        public bool IsExchangeAutoDelete
        {
            get { return (bool)this["isExchangeAutoDelete"]; }
            set { this["isExchangeAutoDelete"] = value; }
        }

        [ConfigurationProperty("queueName")]
        public string QueueName
        {
            get { return (string)this["queueName"]; }
            set { this["queueName"] = value; }
        }

        [ConfigurationProperty("isQueueDurable")]
        public bool IsQueueDurable
        {
            get { return (bool)this["isQueueDurable"]; }
            set { this["isQueueDurable"] = value; }
        }

        [ConfigurationProperty("isQueueExclusive")]
        public bool IsQueueExclusive
        {
            get { return (bool)this["isQueueExclusive"]; }
            set { this["isQueueExclusive"] = value; }
        }

        [ConfigurationProperty("isQueueAutoDelete")]
        public bool IsQueueAutoDelete
        {
            get { return (bool)this["isQueueAutoDelete"]; }
            set { this["isQueueAutoDelete"] = value; }
        }

        [ConfigurationProperty("isSslEnabled")]
        public bool IsSslEnabled
        {
            get { return (bool)this["isSslEnabled"]; }
            set { this["isSslEnabled"] = value; }
        }
    }
}
