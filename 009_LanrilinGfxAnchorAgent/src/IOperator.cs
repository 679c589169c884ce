/*
 * Declares what a graphics operator offers callers: control lookup by numeric id or name, and
 * pushing data to controls through Send, Queue, ExecuteScript and SendData. It also lists controls
 * by UI path or by project, returns templates for a control and style, fetches scripts, and
 * exports to a folder. Most push methods have four overloads, taking the control as an id or a
 * GraphicControl and the data as an object or a string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Lanrilin.Common.Utilities.Configurations;
using Lanrilin.Gfx.Anchor.Data.Model;

namespace Lanrilin.Gfx.Anchor.Agent
{
    public interface IOperator
    {
        string Style { get; set; }
        string Adaptor { get; set; }
        GraphicControl GetControl(int id);
        GraphicControl GetControl(string name);
        /// <summary>
        /// Send returns a Result, while Queue and ExecuteScript return a string, all for an
        /// explicitly given engine.
        /// </summary>
        Result Send(GraphicEngineElement engine, int controlId, object data);
        Result Send(GraphicEngineElement engine, int controlId, string data);
        Result Send(GraphicEngineElement engine, GraphicControl control, object data);
        Result Send(GraphicEngineElement engine, GraphicControl control, string data);
        string Queue(GraphicEngineElement engine, int controlId, object data);
        string Queue(GraphicEngineElement engine, int controlId, string data);
        string Queue(GraphicEngineElement engine, GraphicControl control, object data);
        string Queue(GraphicEngineElement engine, GraphicControl control, string data);
        string ExecuteScript(GraphicEngineElement engine, int controlId, object data);
        string ExecuteScript(GraphicEngineElement engine, int controlId, string data);
        string ExecuteScript(GraphicEngineElement engine, GraphicControl control, object data);
        string ExecuteScript(GraphicEngineElement engine, GraphicControl control, string data);
        string CallScript(string functionName, params object[] parameters);
        /// <summary>
        /// SendData takes no engine argument and completes asynchronously with a bool, unlike the
        /// engine-bound Send overloads above.
        /// </summary>
        Task<bool> SendData(int controlId, object data);
        Task<bool> SendData(GraphicControl control, object data);
        Task<bool> SendData(int controlId, string data);
        Task<bool> SendData(GraphicControl control, string data);
        List<GraphicControl> GetControls(string uiPath);
        List<GraphicControl> GetControls(string[] uiPath);
        List<GraphicControl> GetProjectControls();
        List<Template> GetTemplates(int controlId, string style);
        /// <summary>
        /// The minimized flag defaults to true here, matching the default of the Transporter start
        /// methods.
        /// </summary>
        Task FetchScripts(bool minimized = true);
        void ExportExodus(string folderPath, params string[] uiPaths);
    }
}
