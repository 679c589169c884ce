using System;

namespace Lanrilin.Common.Logging
{
    /// <summary>
    /// Process-wide log of the common libraries. Templates use Serilog syntax ({@UUID}, {RoutingKey});
    /// every call goes to Serilog's static logger, which the host program configures (sinks, level).
    /// </summary>
    public static class Log
    {
        public static void Verbose(string messageTemplate, params object[] propertyValues)
        {
            Serilog.Log.Verbose(messageTemplate, propertyValues);
        }

        public static void Information(string messageTemplate, params object[] propertyValues)
        {
            Serilog.Log.Information(messageTemplate, propertyValues);
        }

        public static void Warning(string messageTemplate, params object[] propertyValues)
        {
            Serilog.Log.Warning(messageTemplate, propertyValues);
        }

        public static void Warning(Exception exception, string messageTemplate)
        {
            Serilog.Log.Warning(exception, messageTemplate);
        }

        public static void Error(string messageTemplate, params object[] propertyValues)
        {
            Serilog.Log.Error(messageTemplate, propertyValues);
        }

        public static void Error(Exception exception, string messageTemplate)
        {
            Serilog.Log.Error(exception, messageTemplate);
        }

        public static void Fatal(string messageTemplate, params object[] propertyValues)
        {
            Serilog.Log.Fatal(messageTemplate, propertyValues);
        }
    }
}
