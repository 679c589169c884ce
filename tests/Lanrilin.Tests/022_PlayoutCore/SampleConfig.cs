using System;
using System.IO;
using System.Xml.Linq;
using Lanrilin.Magma.Playout.Core.Helpers;

namespace Lanrilin.Tests.PlayoutCore
{
    /// <summary>
    /// LayerChannelManager is process-wide and keeps its first maps, so every test that needs labels reads the same file.
    /// </summary>
    internal static class SampleConfig
    {
        public static void Apply()
        {
            LayerChannelManager.ReadFromConfig(XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "022_PlayoutCore", "app-config.xml")));
        }
    }
}
