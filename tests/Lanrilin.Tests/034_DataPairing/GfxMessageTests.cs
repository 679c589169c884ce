using System.Collections.Generic;
using Lanrilin.OnStage.Graphics.DataPairing.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lanrilin.Tests.DataPairing
{
    public class GfxMessageTests
    {
        [Fact]
        public void GfxMessage_TravelsAsJson_WithItsTypeAsANumber_AndACommandInItsContent()
        {
            var command = new GfxCommand { Id = "7", MainScript = "js/main.js", Data = { new GfxData { Name = "data", Content = "{}" } } };
            command.Scripts.AddRange(new List<GfxScript> { new GfxScript { FileName = "js/main.js", Content = "main()" }, new GfxScript { FileName = @"js\lib.js", Content = "lib()" } });
            var text = JsonConvert.SerializeObject(new GfxMessage { Type = GfxMessageType.Save, Content = JsonConvert.SerializeObject(command), Workspace = "ws" }, Formatting.Indented);

            var json = JObject.Parse(text);
            Assert.Equal((2, "ws"), ((int)json["Type"], (string)json["Workspace"]));
            var received = JsonConvert.DeserializeObject<GfxCommand>(JsonConvert.DeserializeObject<GfxMessage>(text).Content);
            Assert.Equal(("main.js", "lib.js"), (received.Scripts[0].Name, received.Scripts[1].Name));
            Assert.Equal("lib()\nmain()\n", received.GetScriptsCode());
        }
    }
}
