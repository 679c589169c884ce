/*
 * Models a graphics command as script files, a main-script name, named data and parameters, and
 * joins the scripts into one code string with the main script last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lanrilin.OnStage.Graphics.DataPairing.Common
{
    public class GfxScript
    {
        public string Name {
            get {
                // Takes the text after the last '/', or after the last '\' only when no '/'
                // exists; for example "gfx\lower.js" gives "lower.js".
                var i = FileName.LastIndexOf('/');

                if (i < 0)
                {
                    i = FileName.LastIndexOf('\\');
                }

                return i < 0 ? FileName : FileName.Substring(i + 1);
            }
        }

        public string FileName { get; set; }
        public string Content { get; set; }
    }

    public class GfxCommand
    {
        public string Id { get; set; }
        public List<GfxScript> Scripts { get; set; }
        public string MainScript { get; set; }
        public List<GfxData> Data { get; set; }
        public string Parameters { get; set; }

        public GfxCommand()
        {
            // Both lists start empty, so callers can add items without null checks.
            Scripts = new List<GfxScript>();
            Data = new List<GfxData>();
        }


        public string GetScriptsCode()
        {
            StringBuilder s = new StringBuilder();

            // Other scripts come first and those whose FileName exactly equals MainScript come
            // last, each followed by a newline.
            Scripts
              .Where(f => f.FileName != MainScript)
              .Aggregate(s, (ag, n) => ag.Append(n.Content).Append("\n"));

            Scripts
                .Where(f => f.FileName == MainScript)
                .Aggregate(s, (ag, n) => ag.Append(n.Content).Append("\n"));

            return s.ToString();
        }
    }
}
