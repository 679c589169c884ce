using System.IO;
using System.Xml.Linq;
using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Tests
{
    /// <summary>
    /// Parts that log need the process-wide logger; this creates it once, writing to a temporary folder.
    /// </summary>
    internal static class LoggingFixture
    {
        public static void Ensure()
        {
            try
            {
                Logger.Get("Tests");
            }
            catch (LoggerException)
            {
                var dir = Path.Combine(Path.GetTempPath(), "lanrilin-tests-trace") + "/";
                Logger.Create(new GenericConfiguration(XElement.Parse(
                    "<application><logging><listeners><listener><name>D3XmlTraceListener</name><configuration><init><filespath>" + dir +
                    "</filespath></init></configuration></listener></listeners></logging></application>")));
                // Create counts as done once a logger exists: without one, a later Create (ISC's)
                // would add the same listener again and fail
                Logger.Get("Tests");
            }
        }
    }
}
