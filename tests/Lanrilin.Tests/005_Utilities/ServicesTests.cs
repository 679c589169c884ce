using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Lanrilin.Common.Messaging.Serializer;
using Lanrilin.Common.Utilities.Extensions;
using Lanrilin.Common.Utilities.Services;
using Xunit;

namespace Lanrilin.Tests.Utilities
{
    public class ServicesTests
    {
        public class Row { public string Name { get; set; } public int Count { get; set; } public object Extra { get; set; } }

        public enum Engine { [Description("Viz Engine")] Viz, Trio }

        [Fact]
        public void SerializerAdapter_RoundTripsWithTypesAndReturnsDefaultOnBadJson()
        {
            var adapter = SerializerAdapter.GetAdapter();
            var back = adapter.DeserializeBytes<Row>(adapter.SerializeBytes(new Row { Name = "a", Extra = new Row { Count = 2 } }));
            Assert.Equal(2, ((Row)back.Extra).Count);
            Assert.Null(adapter.Deserialize<Row>("{not json"));
        }

        [Fact]
        public void CsvService_WritesHeaderAndRows()
        {
            Assert.Equal("Name,Count\r\na,1\r\n", CsvService.ConvertEnumerableToCsvString(new[] { new Row { Name = "a", Count = 1 } }));
        }

        [Fact]
        public void StorageService_WritesAndReadsFiles()
        {
            var path = Path.Combine(Path.GetTempPath(), "lanrilin-storage-" + Guid.NewGuid().ToString("N") + ".txt");
            StorageService.CreateFileIfNotExist(path);
            Assert.Equal("", StorageService.ReadTextFromFilePath(path));
            StorageService.WriteStringToFile(path, "text");
            StorageService.CreateFileIfNotExist(path);
            Assert.Equal("text", StorageService.ReadTextFromFilePath(path));
            File.Delete(path);
            Assert.Equal("", StorageService.ReadTextFromFilePath(path));
        }

        [Fact]
        public void Extensions()
        {
            Assert.Equal("A\r\nB\r\n".Replace("\r\n", Environment.NewLine), "\0A\0\0 \0B\0".ToGfxMessage());
            Assert.Equal("\"a\\tb\"", "a\tb".ToLiteral());
            Assert.Equal(new[] { "a1", "b2" }, new[] { "a1", "b2", "a3" }.DistinctBy(x => x[0]));
            Assert.Equal(new[] { 4, 4, 2 }, Enumerable.Range(0, 10).ToList().Split(3).Select(p => p.Count()));
            Assert.Equal(("Viz Engine", "Trio"), (Engine.Viz.GetDescription(), Engine.Trio.GetDescription()));
            Assert.Equal(3, new Row { Extra = new Row { Count = 3 } }.GetPropValue<int>("Extra.Count"));
        }
    }
}
