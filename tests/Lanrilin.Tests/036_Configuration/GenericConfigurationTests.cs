using System.Linq;
using System.Xml.Linq;
using Lanrilin.Framework.Configuration;
using Xunit;

namespace Lanrilin.Tests.Configuration
{
    public class GenericConfigurationTests
    {
        private const string Xml =
            "<application><plugins><plugin>First</plugin><plugin> Second </plugin></plugins>" +
            "<services><service><scope>a</scope></service><service><scope>b</scope><endpoints><endpoint><address>x</address></endpoint></endpoints></service></services></application>";

        [Fact]
        public void ReadsPathsIndexesListsAndDefaults()
        {
            var config = new GenericConfiguration(XElement.Parse(Xml));
            Assert.Equal("First", config.Get("plugins/plugin").Value);
            Assert.Equal(new[] { "First", "Second" }, config.GetList("plugins/plugin").Select(p => p.Value));
            Assert.Equal("b", config.Get("services/service[1]/scope").Value);
            Assert.Equal("x", config.GetList("services/service[1]/endpoints/endpoint").Single().Get("address").Value);
            Assert.Empty(config.GetList("services/service[0]/endpoints/endpoint"));
            Assert.Equal("service", config.GetList("services/service")[1].Name);

            var missing = config.Get("services/service[5]/scope");
            Assert.NotNull(missing);
            Assert.Null(missing.Value);
            Assert.Null(config.Get("nothing/below").Get("deeper").Value);
            Assert.Equal("3000", config.Get("logging/flush", "3000").Value);
            Assert.Equal("a", config.Get("services/service/scope", "z").Value);
        }

        [Fact]
        public void CreatesNodesAndKeepsOrDropsTheRoot()
        {
            var config = new GenericConfiguration();
            config.Get("logging/level", true).Value = "Warning";
            Assert.Equal("Warning", config.Get("logging/level").Value);

            var kept = new GenericConfiguration();
            kept.LoadFromXml(XElement.Parse(Xml), true);
            Assert.Null(kept.Get("plugins/plugin").Value);
            Assert.Equal("a", kept.Get("application").Get("services/service/scope").Value);

            var dropped = new GenericConfiguration();
            dropped.LoadFromXml(XElement.Parse(Xml), false);
            Assert.Equal("a", dropped.Get("services/service/scope").Value);
        }
    }
}
