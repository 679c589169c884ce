namespace Lanrilin.Common.Utilities.Configurations
{
    /// <summary>
    /// One broker connection as the publishers and consumers use it: the configured entry plus the
    /// instance tag that names the shared connection.
    /// </summary>
    public class RabbitMQSettings
    {
        public RabbitMQSettings(RabbitMqConnectionSettingElement settingElement, string connectionInstanceTag)
        {
            Host = settingElement.Host;
            UserName = settingElement.UserName;
            Password = settingElement.Password;
            AppKey = settingElement.AppKey;
            ConnectionInstanceTag = connectionInstanceTag;
            Environment = settingElement.Environment;
            ExchangeName = settingElement.ExchangeName;
            ExchangeType = settingElement.ExchangeType;
            IsExchangeDurable = settingElement.IsExchangeDurable;
            IsExchangeAutoDelete = settingElement.IsExchangeAutoDelete;
            QueueName = settingElement.QueueName;
            IsQueueDurable = settingElement.IsQueueDurable;
            IsQueueExclusive = settingElement.IsQueueExclusive;
            IsQueueAutoDelete = settingElement.IsQueueAutoDelete;
            IsSslEnabled = settingElement.IsSslEnabled;
        }

        public string Host { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string AppKey { get; set; }
        public string ConnectionInstanceTag { get; set; }
        public string Environment { get; set; }
        public string ExchangeName { get; set; }
        public string ExchangeType { get; set; }
        public bool IsExchangeDurable { get; set; }
        public bool IsExchangeAutoDelete { get; set; }
        public string QueueName { get; set; }
        public bool IsQueueDurable { get; set; }
        public bool IsQueueExclusive { get; set; }
        public bool IsQueueAutoDelete { get; set; }
        public bool IsSslEnabled { get; set; }
    }
}
