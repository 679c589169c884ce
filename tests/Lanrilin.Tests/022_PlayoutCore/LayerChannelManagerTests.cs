using System.Linq;
using Lanrilin.Magma.Common.GraphicMessage;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Lanrilin.Magma.Playout.Core.Helpers;
using Xunit;

namespace Lanrilin.Tests.PlayoutCore
{
    public class LayerChannelManagerTests
    {
        public LayerChannelManagerTests()
        {
            LoggingFixture.Ensure();
            SampleConfig.Apply();
        }

        [Fact]
        public void ReadsLabelsDefaultsAndWorkflowFromConfig()
        {
            Assert.Equal("BACK_LAYER", LayerChannelManager.GetLayerFromLabel("Back"));
            Assert.Equal("Main", LayerChannelManager.GetLabelFromLayer("FRONT_LAYER"));
            Assert.Equal("PGM2", LayerChannelManager.GetChannelFromLabel("Ch2"));
            Assert.Equal("Ch1", LayerChannelManager.GetDefaultChannelLabel());
            Assert.Equal(new[] { "FRONT_LAYER", "PGM1" }, new[] { LayerChannelManager.DefaultLayer, LayerChannelManager.DefaultChannel });
            Assert.Equal(ProductionWorkflowMode.FLEXY, LayerChannelManager.ProductionWorkflow);
            Assert.Equal("21", LayerChannelManager.DefaultLanguageId);
            Assert.Equal("Lower thirds", LayerChannelManager.ReadLayersDescription().Single(d => d.label == "Main").description);
        }

        [Fact]
        public void InterpreterFindsLayerAndSceneOfVizAndD3uScripts()
        {
            using (var viz = GraphicServer.CreateNew("viz", "21", GraphicServer.EngineType.VIZ_ENGINE, "tcp://127.0.0.1:1", false, GraphicServer.ServiceType.PROD))
            using (var d3u = GraphicServer.CreateNew("d3u", "21", GraphicServer.EngineType.D3U, "tcp://127.0.0.1:1", false, GraphicServer.ServiceType.PROD))
            {
                var vizInterpreter = viz.InstantiateInterpreter();
                vizInterpreter.Interpret("-1 SCENE*Lower LOAD\0-1 RENDERER*FRONT_LAYER SET_OBJECT Lower\0-1 RENDERER*FRONT_LAYER*STAGE START\0");
                Assert.Equal(new[] { "FRONT_LAYER", "Lower", "Main" }, new[] { vizInterpreter.GetLayerName(), vizInterpreter.GetSceneName(), vizInterpreter.GetLayerLabel() });

                var d3uInterpreter = d3u.InstantiateInterpreter();
                d3uInterpreter.Interpret(new GraphicsMessage { Command = new GraphicsCommand { Name = "SceneLoad" }, SceneName = "Score", LayerName = "BACK_LAYER" });
                d3uInterpreter.Interpret(new GraphicsMessage { Command = new GraphicsCommand { Name = "SceneMixIn" }, SceneName = "Other", LayerName = "FRONT_LAYER" });
                Assert.Equal(new[] { "BACK_LAYER", "Score", "Back" }, new[] { d3uInterpreter.GetLayerName(), d3uInterpreter.GetSceneName(), d3uInterpreter.GetLayerLabel() });
            }
        }
    }
}
