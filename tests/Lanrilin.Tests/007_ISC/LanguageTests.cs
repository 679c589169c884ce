using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.ISC.Language;
using Xunit;

namespace Lanrilin.Tests.Isc
{
    public class LanguageTests : IscTest
    {
        private static readonly string Shapes = Path.Combine(Folder, "Repository", "shapes.isc");

        [Fact]
        public void ParsesTypesAndServicesWithImportsAndExpands()
        {
            var text = Parser.ParseText("namespace T\n enum E { A B = 5 }\n message M { E e string(8) s int n[3] }\n query Q { input M data M }");
            Assert.Equal(new long?[] { null, 5 }, text.GetEnumType("T.E").Items.Select(i => i.Value));
            Assert.Equal(new[] { "e", "s", "n" }, text.GetMessageType("T.M").Fields.Select(f => f.Name));
            Assert.IsType<ServiceQueryType>(text.GetServiceType("T.Q"));

            var file = Parser.Parse(Shapes);
            var shape = file.GetMessageType("Lanrilin.Tests.Isc.Shape");
            Assert.Equal("Lanrilin.Tests.Isc.Point", ((MessageField)shape.GetField("origin")).MessageType.FullName);
            Assert.True(shape.HasField("serial"));
            Assert.Equal(new[] { "FindShape", "Resize", "ShapeNews", "Shapes" }, file.ServiceTypes.Values.Select(s => s.Name).OrderBy(n => n));
            Assert.Equal("color", ((ServiceMessagesetType)file.GetServiceType("Lanrilin.Tests.Isc.Shapes")).Data.Partition.Fields.Single().Name);
        }

        [Fact]
        public void SyntaxErrorNamesTheFieldAndType()
        {
            var e = Assert.Throws<ParserException>(() => Parser.ParseText("namespace T\n message M { int a strin(5) b }"));
            Assert.Contains("strin", e.Message);
            Assert.Contains("field b", e.Message);
        }

        [Fact]
        public void GeneratedCSharpCompilesAndItsMessageRoundTrips()
        {
            var sources = new[] { Shapes, Path.Combine(Folder, "Repository", "common.isc") }
                .Select(f => Generator.Generate(f, Generator.TargetLanguage.CSharp)).ToArray();
            var references = new[] { "System.dll", "System.Core.dll", typeof(ISCContext).Assembly.Location, typeof(Lanrilin.Framework.Logging.Logger).Assembly.Location };
            var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(references) { GenerateInMemory = true }, sources);
            Assert.DoesNotContain(result.Errors.Cast<CompilerError>(), e => !e.IsWarning);

            var types = result.CompiledAssembly;
            Func<string, dynamic> create = name => Activator.CreateInstance(types.GetType("Lanrilin.Tests.Isc." + name));
            dynamic shape = create("Shape"), corner = create("Point");
            corner.x = 3;
            corner.y = -4;
            shape.name = "square";
            shape.color = (dynamic)Enum.ToObject(types.GetType("Lanrilin.Tests.Isc.Color"), 4);
            shape.corners = (dynamic)Array.CreateInstance(corner.GetType(), 2);
            shape.corners[1] = corner;
            shape.weight = 2.5;
            shape.created = new DateTime(2020, 1, 2, 3, 4, 5);
            shape.data = new byte[] { 1, 2 };
            shape.marks = (dynamic)Array.CreateInstance(shape.color.GetType(), 1);
            shape.serial = 7L;

            var offset = 0;
            var bytes = ISCContext.Serializer.Serialize<object>(shape);
            object copy = ISCContext.Serializer.Deserialize<object>(bytes, create("Shape"), ref offset);
            Assert.Equal(bytes.Length, offset);
            Assert.True(shape.Equals((dynamic)copy));
            Assert.Null(((dynamic)copy).origin);
            Assert.Equal(-4, ((dynamic)copy).corners[1].y);
        }
    }
}
