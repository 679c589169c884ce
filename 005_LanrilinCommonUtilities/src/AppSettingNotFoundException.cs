/*
 * Exception thrown when a configuration key has no usable value. The constructors that take a key
 * build a fixed message quoting it, and the protected constructor restores the exception during
 * serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Lanrilin.Common.Utilities
{
    [Serializable]
    public class AppSettingNotFoundException : Exception
    {
        public AppSettingNotFoundException() { }
        public AppSettingNotFoundException(string key) : base($"The constant setting key \"{key}\" was not found.") { }
        public AppSettingNotFoundException(string key, Exception inner) : base($"The constant setting key \"{key}\" was not found.", inner) { }
        protected AppSettingNotFoundException(
            SerializationInfo info,
            StreamingContext context) : base(info, context) { }
    }
}
