using System;
using System.Collections.Concurrent;
using System.IO;
using Lanrilin.Common.Utilities.FileDirectoryWatcher;
using Xunit;

namespace Lanrilin.Tests.Utilities
{
    public class DirectoryMonitorTests
    {
        [Fact]
        public void FileWrittenSeveralTimes_IsReportedOnceAfterTheQuietTime()
        {
            var dir = Path.Combine(Path.GetTempPath(), "lanrilin-monitor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var events = new BlockingCollection<FileSystemEventArgsEdxtended>();
            using (var monitor = new DirectoryMonitor(dir))
            {
                monitor.Change += events.Add;
                monitor.Start();
                var file = Path.Combine(dir, "feed.xml");
                File.WriteAllText(file, "<a/>");
                File.AppendAllText(file, "<b/>");

                Assert.True(events.TryTake(out var e, 5000));
                Assert.Equal(file, e.FullPath);
                Assert.True(DateTime.Now - e.DateTime >= TimeSpan.FromMilliseconds(75));
                Assert.False(events.TryTake(out _, 500));
            }
            Directory.Delete(dir, true);
        }
    }
}
