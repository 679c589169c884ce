/*
 * Plain data shapes for messages between the web UI and the plugin. A UIRequest is parsed from the
 * JSON text handed to FootballScriptingExtension.UIRequest, and its fields are copied onto a new
 * graphic and its FootballNavigationData. A RundownUpdate reads those fields back out of a
 * graphic.
 */
namespace Lanrilin.Magma.Football.Navigation.Commands
{
    public class PluginRequest
    {
        public string Action { get; set; }
        public object Data { get; set; }
    }

    public class UIRequest
    {
        public bool AddToRundown { get; set; }
        public bool OnAir { get; set; }
        public bool IsSample { get; set; }
        public string Command { get; set; }
        public int ControlId { get; set; }
        /// <summary>
        /// Serialized into the graphic's FrozenData and passed to the Anchor script run that
        /// detects the layer.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject Data { get; set; }
        public object[] DataParameters { get; set; }
        public string Name { get; set; }
        public string PathData { get; set; }
        public string DataPosition { get; set; }
        public string RundownId { get; set; }
    }

    public class RundownUpdate
    {
        public RundownUpdate()
        {
        }

        /// <summary>
        /// Expects NavigationData to be a FootballNavigationData: for any other type the cast gives
        /// null and reading ControlId throws NullReferenceException.
        /// </summary>
        public RundownUpdate(Playout.Core.Graphic graphic)
        {
            var data = graphic.NavigationData as FootballNavigationData;

            // Once a graphic has been added to the rundown, its TemplateId is a fresh GUID string
            // rather than the scene name, so Key gets that GUID.
            Key = graphic.TemplateId;
            ControlId = data.ControlId;
            DataPath = data.DataPath;
            DataParameters = data.DataParameters;
            RundownId = graphic.Id;
        }

        public string Key { get; private set; }

        public int ControlId { get; private set; }

        public string DataPath { get; private set; }

        public object[] DataParameters { get; private set; }

        public string RundownId { get; private set; }

        public System.Collections.Generic.List<GraphicCommand> GfxCommands { get; private set; }
    }
}
