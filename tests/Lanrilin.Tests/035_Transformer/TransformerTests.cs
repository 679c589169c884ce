using System.IO;
using Lanrilin.OnStage.Graphics.Transformer;
using Xunit;

namespace Lanrilin.Tests.Transformer
{
    /// <summary>ClearScript's V8 (linux-x64 native library) under Mono.</summary>
    public class TransformerTests
    {
        private static string Script(string code)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, code);
            return file;
        }

        [Fact]
        public void Transformer_FromAScriptFile_ReturnsGetResult_ForJsonAndForXml()
        {
            var extension = Script("function upper(s) { return String(s).toUpperCase(); }\n");
            var main = Script("function GetResult() { return context.language + ':' + upper(JSPath.apply('.team.name', JSON.parse(context.input))) + ':' + context.mode; }");
            using (var factory = new GraphicsTransformerFactory(null, "extensionFiles=" + extension))
            using (var transformer = factory.CreateGraphicsTransformer(main, "mode=\"full\""))
            {
                Assert.Null(transformer.TransformerException);
                Assert.Equal("it:INTER:full", transformer.Transform(new GraphicsTransformerInput { Data = "{\"team\":{\"name\":\"Inter\"}}", Language = "it" }));
                Assert.Equal("en:MILAN:full", transformer.Convert(new GraphicsTransformerInput { Data = "<team><name>Milan</name></team>", Language = "en" }));
            }
        }

        [Fact]
        public void Transformer_KeepsTheErrorOfAScriptThatDoesNotCompile()
        {
            using (var factory = new GraphicsTransformerFactory(null))
            using (var transformer = factory.CreateGraphicsTransformer(Script("function GetResult( {"), null))
            {
                Assert.Contains("SyntaxError", transformer.TransformerException.Message);
                Assert.Null(transformer.Transform(new GraphicsTransformerInput { Data = "{}" }));
            }
        }
    }
}
