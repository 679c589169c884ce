using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AnchorService;
using Lanrilin.Common.Data;
using Lanrilin.Common.Graphic.Messaging;
using Lanrilin.Common.Graphic.Messaging.Model;
using Lanrilin.Common.Messaging.Consumer;
using Lanrilin.Common.Utilities;
using Lanrilin.Common.Utilities.Configurations;
using Lanrilin.Gfx.Anchor.Agent;
using Lanrilin.Gfx.Anchor.Data.Model;
using Lanrilin.Gfx.Anchor.Data.Repository;
using Newtonsoft.Json;
using VizEngine;
using Xunit;
using static Lanrilin.Tests.Messaging.LanrilinMQServiceTests;

namespace Lanrilin.Tests.AnchorAgent
{
    /// <summary>
    /// A "Common" form whose script holds a helper, and a project form whose control 7 ("Lower Third", style Big)
    /// runs lowerThird_big(engine, data) through that helper; kept in the Mongo stand-in, the file store
    /// (%APPDATA%/Lanrilin.Anchor/project) or the Anchor service stand-in (App.config points the URLs at it).
    /// </summary>
    public class OperatorTests : IDisposable
    {
        private readonly string m_Project = "Show" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string m_Temp = Path.Combine(Path.GetTempPath(), "lanrilin-anchor-" + Guid.NewGuid().ToString("N"));
        private readonly List<Form> m_Forms;
        private readonly List<Script> m_Scripts;
        private static readonly GraphicEngineElement Engine = new GraphicEngineElement { Host = "127.0.0.1", Port = "6100", Channel = "A" };
        private const string Command = "SET A <Rossi>\0";

        public OperatorTests()
        {
            var helper = new Script { Content = "function tag(s) { return '<' + s + '>'; }" };
            var main = new Script
            {
                Content = "function lowerThird_big(engine, data) {\n//exodus start\n  var e = JSON.parse(engine), d = JSON.parse(data);\n" +
                          "  return 'SET ' + e.Channel + ' ' + tag(d.Name) + '\\0';\n// exodus end\n}",
                Templates = new List<Template> { new Template { Name = "name" } }
            };
            m_Scripts = new List<Script> { helper, main };
            m_Forms = new List<Form> { Form("Common", "Helpers", 1, "helpers", helper), Form(m_Project, "Lower Thirds", 7, "lowerThird", main) };
        }

        private static Form Form(string project, string name, int id, string function, Script script) => new Form
        {
            Project = project,
            Name = name,
            Controls = new List<GraphicControl> { new GraphicControl { ControlId = id, FunctionName = function, Description = name.TrimEnd('s'), UIPath = "gfx/" + function,
                Form = name, Scripts = new List<ScriptDefinition> { new ScriptDefinition { Style = "Big", Name = "main", ScriptId = script.Id } } } }
        };

        private Operator MongoOperator()
        {
            string conn = "mongodb://127.0.0.1/" + m_Project;
            m_Forms.ForEach(new FormRepository(conn).Insert);
            m_Scripts.ForEach(new ScriptRepository(conn).Insert);
            return new Operator(conn, m_Project);
        }

        private void WriteService(string stage)
        {
            Directory.CreateDirectory(Path.Combine(m_Temp, stage, "forms"));
            Directory.CreateDirectory(Path.Combine(m_Temp, stage, "scripts"));
            m_Forms.ForEach(f => File.WriteAllText(Path.Combine(m_Temp, stage, "forms", f.Id + ".json"), JsonConvert.SerializeObject(f)));
            m_Scripts.ForEach(s => File.WriteAllText(Path.Combine(m_Temp, stage, "scripts", s.Id + ".json"), JsonConvert.SerializeObject(s)));
        }

        [Fact]
        public async Task FetchScripts_MirrorsTheServiceIntoTheFileStore_WhereTheOperatorRunsThem()
        {
            WriteService("public");
            m_Scripts[1].Content = m_Scripts[1].Content.Replace("SET", "STAGED");
            WriteService("staging");
            using (new AnchorServiceStandIn(AnchorServiceStandIn.DefaultPort, m_Temp))
            {
                using (var op = new Operator("", m_Project))
                    await op.FetchScripts();
                using (var op = new Operator("", m_Project))
                    Assert.Equal(Command, op.ExecuteScript(Engine, 7, new { name = "Rossi" }));

                await new Transporter(null, m_Project).StartWithStagingOrProd(true);
                using (var op = new Operator(null, m_Project))
                    Assert.Equal("STAGED A <Rossi>\0", op.ExecuteScript(Engine, 7, "{\"Name\":\"Rossi\"}"));
            }
        }

        [Fact]
        public void Lookups_FindControlsByIdNameAndPath_AndTemplatesByStyle()
        {
            using (var op = MongoOperator())
            {
                Assert.Same(op.GetControl(7), op.GetControl("LOWER THIRD"));
                Assert.Equal(new[] { 7 }, op.GetControls("gfx/lowerThird").Select(c => c.ControlId));
                Assert.Equal(new[] { 1, 7 }, op.GetControls(new[] { "gfx/helpers", "gfx/lowerThird" }).Select(c => c.ControlId));
                Assert.Equal(new[] { 7 }, op.GetProjectControls().Select(c => c.ControlId));
                Assert.Equal("name", op.GetTemplates(7, "Big").Single().Name);
                Assert.Equal("Control not found: 8", Assert.Throws<Exception>(() => op.GetControl(8)).Message);
            }
        }

        [Fact]
        public void Send_WritesTheCommandToTheEngine_AndReturnsItsAnswer()
        {
            using (var viz = new VizEngineStandIn(0, 0))
            using (var op = MongoOperator())
            {
                var result = op.Send(new GraphicEngineElement { Host = "127.0.0.1", Port = viz.Port.ToString(), Channel = "A" }, 7, new { name = "Rossi" });
                Assert.Equal((Command, "SET A <Rossi>" + Environment.NewLine), (result.EngineResponse, result.ScriptOutput));
                Assert.Equal("SET A <Rossi>", viz.Received.Take());
            }
        }

        [Fact]
        public void Queue_PublishesTheCommandOnTheBroker()
        {
            var inbox = new Inbox<GraphicMessage>();
            using (var consumer = new GraphicConsumer(AppSettings.GetRabbitMqSettings("graphicConnection", "anchor"),
                new List<string> { "lanrilin.anchor." + m_Project.ToLower() + ".lowerthirds.7.127001.6100.graphic.test" }))
            using (var op = MongoOperator())
            {
                consumer.Consume((IMQConsumer)inbox);
                Assert.Equal("SET A <Rossi>" + Environment.NewLine, op.Queue(Engine, 7, new { name = "Rossi" }));
                var message = inbox.Next<MQMessage>();
                Assert.NotNull(message);
                var graphic = JsonConvert.DeserializeObject<GraphicMessage>(message.Content);
                Assert.Equal(("lowerThird", Command, "127.0.0.1"), (graphic.GraphicCommandName, graphic.GraphicCommandContent, graphic.GraphicEngineHost));
            }
        }

        [Fact]
        public async Task SendData_PostsTheSampleToAnchorLive()
        {
            using (new AnchorServiceStandIn(AnchorServiceStandIn.DefaultPort, m_Temp))
            using (var op = MongoOperator())
            {
                Assert.True(await op.SendData(7, new { name = "Rossi" }));
                var sample = JsonConvert.DeserializeObject<Sample>(File.ReadAllText(Path.Combine(m_Temp, "samples", m_Project, "7.json")));
                Assert.Equal((SampleType.Json, "Rossi"), (sample.Type, (string)Newtonsoft.Json.Linq.JObject.Parse(sample.Content)["Name"]));
            }
        }

        [Fact]
        public void ExportExodus_WritesTheHelperFile_AndTheExodusPartOfEachScript()
        {
            Directory.CreateDirectory(m_Temp);
            using (var op = MongoOperator())
                op.ExportExodus(m_Temp, "gfx/helpers", "gfx/lowerThird");
            Assert.Equal(string.Join("\r\n", m_Scripts.Select(s => s.Content)), File.ReadAllText(Path.Combine(m_Temp, "anchor_helper.js")));
            Assert.Equal(new[] { "Lower Third-main.js", "anchor_helper.js" }, Directory.GetFiles(m_Temp).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.StartsWith("//exodus start\n  var e", File.ReadAllText(Path.Combine(m_Temp, "Lower Third-main.js")));
        }

        public void Dispose()
        {
            foreach (var dir in new[] { m_Temp, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanrilin.Anchor", m_Project) })
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
        }
    }
}
