using System.Collections.Generic;
using System.Linq;
using Lanrilin.Common.Messaging.Serializer;
using Lanrilin.Common.Utilities.Extensions;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Lanrilin.Tests.Logging
{
    public class LogTests
    {
        private class Sink : ILogEventSink
        {
            public readonly List<LogEvent> Events = new List<LogEvent>();
            public void Emit(LogEvent e) => Events.Add(e);
        }

        [Fact]
        public void CommonLibrariesLogThroughSerilog()
        {
            var sink = new Sink();
            var previous = Serilog.Log.Logger;
            Serilog.Log.Logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();
            try
            {
                Assert.Equal("null", ((string)null).ToGfxMessage());
                Assert.Null(SerializerAdapter.GetAdapter().Deserialize<int[]>("{bad"));

                Assert.Equal(new[] { "Warning:Utilities.ToGfxMessage Failure:ArgumentNullException", "Fatal:\"{bad\"" },
                    sink.Events.Where(e => e.Level >= LogEventLevel.Warning).Select(e => e.Level + ":" + (e.Exception != null ? e.RenderMessage() + ":" + e.Exception.GetType().Name : e.Properties["json"].ToString())));
            }
            finally
            {
                Serilog.Log.Logger = previous;
            }
        }
    }
}
