using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ContentService;
using Lanrilin.Magma.Playout.Core.ContentManagement;
using Lanrilin.Magma.Playout.Core.ContentManagement.Storages;
using Xunit;

namespace Lanrilin.Tests.PlayoutCore
{
    public class ContentStorageTests
    {
        [Fact]
        public async Task ContentOnDiskAndRemote()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lanrilin-tests-" + Guid.NewGuid().ToString("N"));
            var data = new byte[] { 1, 2, 3 };
            using (var service = new ContentServiceStandIn(0))
            {
                service.AddRoot("previews", Path.Combine(dir, "remote"), ContentType.ImagePng);
                foreach (var storage in new IContentStorage[] { new FileSystemContentStorage(Path.Combine(dir, "local"), ContentType.ImagePng), new RemoteContentStorage(service.Url, "previews") })
                {
                    Assert.Equal(ContentType.ImagePng, storage.SupportedContentType);
                    Assert.Equal("shots", (await storage.CreateFolder("shots")).ResourceName);
                    Assert.Equal("a.png", (await storage.WriteContent(ContentStorageRoot.CombinePath("shots", "a.png"), data)).ResourceName);
                    Assert.Equal(new[] { "shots" }, (await storage.ListFolders(null)).Select(m => m.ResourceName));
                    Assert.Equal(new[] { "a.png" }, (await storage.ListContent("shots")).Select(m => m.ResourceName));
                    Assert.Equal(data, await storage.ReadContent("shots/a.png"));
                    Assert.True(await storage.RemoveContent("shots/a.png"));
                    Assert.Empty(await storage.ListContent("shots"));
                    Assert.True(await storage.RemoveFolder("shots"));
                    Assert.Empty(await storage.ListFolders(""));
                }
            }
            Directory.Delete(dir, true);
        }
    }
}
