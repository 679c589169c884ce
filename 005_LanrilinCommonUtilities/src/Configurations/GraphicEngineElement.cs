using System.Configuration;

namespace Lanrilin.Common.Utilities.Configurations
{
    /// <summary>
    /// A graphics engine: where it listens, what it is (EXODUS, VIZRT, TRIO) and how it is used.
    /// Keyed by Description in GraphicEngineCollection.
    /// </summary>
    public sealed class GraphicEngineElement : ConfigurationElement
    {
        [ConfigurationProperty("description", IsKey = true)]
        public string Description
        {
            get { return (string)this["description"]; }
            set { this["description"] = value; }
        }

        [ConfigurationProperty("host")]
        public string Host
        {
            get { return (string)this["host"]; }
            set { this["host"] = value; }
        }

        [ConfigurationProperty("port")]
        public string Port
        {
            get { return (string)this["port"]; }
            set { this["port"] = value; }
        }

        [ConfigurationProperty("engine")]
        public string Engine
        {
            get { return (string)this["engine"]; }
            set { this["engine"] = value; }
        }

        [ConfigurationProperty("language")]
        public string Language
        {
            get { return (string)this["language"]; }
            set { this["language"] = value; }
        }

        [ConfigurationProperty("channel")]
        public string Channel
        {
            get { return (string)this["channel"]; }
            set { this["channel"] = value; }
        }

        [ConfigurationProperty("previewPath")]
        public string PreviewPath
        {
            get { return (string)this["previewPath"]; }
            set { this["previewPath"] = value; }
        }

        [ConfigurationProperty("isActiveForPreview")]
        public bool IsActiveForPreview
        {
            get { return (bool)this["isActiveForPreview"]; }
            set { this["isActiveForPreview"] = value; }
        }

        [ConfigurationProperty("enabled")]
        public bool Enabled
        {
            get { return (bool)this["enabled"]; }
            set { this["enabled"] = value; }
        }
    }
}
