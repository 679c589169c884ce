/*
 * Loads the active controls of the Common project and the named project, together with their
 * script sources, from a database-backed repository when a connection string is given or from file
 * repositories otherwise. It runs those sources in a V8 engine and calls each control's function
 * with engine settings and JSON data. The result then goes one of three ways: Queue hands it to
 * Publisher, Send writes it straight to the engine over TCP, and SendData posts sample data over
 * HTTP. Controls and Scripts are filled once by the constructor and shared by every call. Engine
 * is rebuilt before each script call unless EnableJavascriptCache is set.
 */
using Lanrilin.Common.Logging;
using Lanrilin.Gfx.Anchor.Data.Model;
using Lanrilin.Gfx.Anchor.Data.Repository;
using Lanrilin.Gfx.Anchor.Data.Service;
using JavaScriptEngineSwitcher.V8;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Lanrilin.Gfx.Anchor.Agent.FileRepository;
using Lanrilin.Common.Utilities;
using Lanrilin.Common.Utilities.Configurations;
using System.Net.Http;
using Lanrilin.Common.Utilities.Extensions;

namespace Lanrilin.Gfx.Anchor.Agent
{
    /// <summary>
    /// Anchor Agent which interacts with Javascripts and manages the life cicle of a Control
    /// </summary>
    public class Operator : IOperator, IDisposable
    {
        /// <summary>
        /// Uses AnchorContractResolver, so the object overloads of Queue, Send, ExecuteScript and
        /// SendData serialize data with each property name's first letter upper-cased.
        /// </summary>
        private JsonSerializerSettings jsonSetting;

        private IFormService FormService { get; set; }
        private IScriptRepository ScriptRepository { get; set; }
        private V8JsEngine Engine { get; set; }
        /// <summary>
        /// Keyed by "project.form.control.style / uiPath"; Add in LoadScripts throws on a repeated
        /// key, which makes the constructor fail.
        /// </summary>
        private Dictionary<String, Script> Scripts { get; set; } = new Dictionary<String, Script>();
        /// <summary>
        /// Holds active controls that have a script list, from Common first and then the current
        /// project; lookups return the first match.
        /// </summary>
        private List<GraphicControl> Controls { get; set; } = new List<GraphicControl>();

        private string ProjectName { get; }
        private string ConnectionString { get; }
        private Transporter Transporter { get; set; }
        /// <summary>
        /// When false, StartEngine disposes and rebuilds the engine before every script call; when
        /// true, the first engine built is reused.
        /// </summary>
        public bool EnableJavascriptCache { get; set; }

        public string Show { get; set; }
        /// <summary>
        /// When set, this overrides the style of each control's first script when the function
        /// suffix is chosen.
        /// </summary>
        public string Style { get; set; }
        /// <summary>
        /// Lower-cased and passed to Publisher as the queue tag; an empty value falls back to
        /// "graphic".
        /// </summary>
        public string Adaptor { get; set; }

        /// <summary>
        /// Anchor Agent
        /// </summary>
        /// <param name="connectionString">Mongodb ConnectionString</param>
        /// <param name="project">Anchor Project Name</param>
        /// <param name="adaptor">Grafxengine Adaptor</param>
        public Operator(string connectionString, string project, string adaptor = "graphic", bool enableJavascriptCache = false)
        {
            // Failures while building the repositories are wrapped as "Connection Failed"; Load
            // runs outside this try, so its errors keep their own message.
            try
            {
                ProjectName = project;
                ConnectionString = connectionString;
                Adaptor = adaptor;
                EnableJavascriptCache = enableJavascriptCache;

                // A non-empty connection string selects the database repositories; otherwise forms
                // and scripts are read through file repositories keyed by the project name.
                if (!string.IsNullOrEmpty(connectionString))
                {
                    FormService = new FormService(new FormRepository(connectionString));
                    ScriptRepository = new ScriptRepository(connectionString);
                } else
                {
                    FormService = new FormService(new FormFileRepository(project));
                    ScriptRepository = new ScriptFileRepository(project);
                }

                jsonSetting = new JsonSerializerSettings { ContractResolver = new AnchorContractResolver() };
            }
            catch (Exception e)
            {
                throw new Exception("Connection Failed", e);
            }

            // Load is only called here, so controls and scripts are read once, when the operator
            // is constructed.
            Load();
        }

        /// <summary>
        /// Asynchronous Queue of a Message
        /// </summary>
        /// <param name="engine">GraphicEngine</param>
        /// <param name="controlId">ControlId in Anchor</param>
        /// <param name="data">Data to send</param>
        public string Queue(GraphicEngineElement engine, int controlId, object data) => Queue(engine, GetControl(controlId), data);

        public string Queue(GraphicEngineElement engine, int controlId, string data) => Queue(engine, GetControl(controlId), data);

        /// <summary>
        /// Object data becomes compact JSON with upper-cased first letters before the string
        /// overload runs.
        /// </summary>
        public string Queue(GraphicEngineElement engine, GraphicControl control, object data) => Queue(engine, control, JsonConvert.SerializeObject(data, Formatting.None, jsonSetting));

        public string Queue(GraphicEngineElement engine, GraphicControl control, string data)
        {
            // A null script result skips publishing, and the method returns null.
            var newMsg = ExecuteScript(engine, control, data);
            if (newMsg != null)
            {
                var adaptor = Adaptor.ToLowerInvariant();
                if (string.IsNullOrEmpty(adaptor))
                    adaptor = "graphic";
                // The routing key strips punctuation and spaces from project and form, e.g.
                // project "My Show!" and form "Lower Third" with control 7 give
                // "lanrilin.anchor.myshow.lowerthird.7".
                Publisher.Publish(
                    $"lanrilin.anchor.{ToRoute(ProjectName)}.{ToRoute(control.Form)}.{control.ControlId}",
                    control.FunctionName,
                    engine, newMsg,
                    adaptor
                );

                // Publishing happens before ToGfxMessage, so subscribers get the raw script output
                // while the caller gets the converted text.
                newMsg = newMsg.ToGfxMessage();
            }
            return newMsg?.ToString();
        }

        /// <summary>
        /// Send a graphic content to an engine
        /// </summary>
        /// <param name="engine">GraphicEngineElement</param>
        /// <param name="control">GraphicControl</param>
        /// <param name="data">data to send</param>
        public virtual Result Send(GraphicEngineElement engine, int controlId, object data) => Send(engine, GetControl(controlId), data);

        public virtual Result Send(GraphicEngineElement engine, int controlId, string data) => Send(engine, GetControl(controlId), data);

        public virtual Result Send(GraphicEngineElement engine, GraphicControl control, object data) => Send(engine, control, JsonConvert.SerializeObject(data, Formatting.None, jsonSetting));

        public virtual Result Send(GraphicEngineElement engine, GraphicControl control, string data)
        {
            var result = new Result();

            // Send never publishes; it opens a new TCP connection to engine.Host and the parsed
            // engine.Port on each call.
            string message = ExecuteScript(engine, control, data);
            if (message != null)
            {
                //SEND DIRECTLY VIA TCP
                try
                {
                    // A non-numeric port makes int.Parse throw, and the catch below reports it
                    // like a connection failure.
                    TcpClient client = new TcpClient(engine.Host, int.Parse(engine.Port));
                    var stream = client.GetStream();
                    var source = System.Text.Encoding.ASCII.GetBytes(message);

                    // Both timeouts are 10 seconds; a timeout raises an exception that ends up in
                    // EngineResponse instead of reaching the caller.
                    stream.WriteTimeout = 10000;
                    stream.ReadTimeout = 10000;

                    stream.Write(source, 0, source.Length);

                    // Only one Read is made, so the response is the first chunk received, up to
                    // ReceiveBufferSize bytes, decoded as ASCII.
                    byte[] destination = new byte[client.ReceiveBufferSize];
                    int bytes = stream.Read(destination, 0, client.ReceiveBufferSize);
                    result.EngineResponse = System.Text.Encoding.ASCII.GetString(destination, 0, bytes);
                    client.Close();
                }
                catch (Exception e)
                {
                    // Failures are not rethrown: the caller sees host, port and exception text in
                    // EngineResponse, and the error is logged.
                    var msg = "Failed to connect " + engine.Host + ":" + engine.Port + "\n";
                    result.EngineResponse = msg + e.ToString();
                    Log.Error(e, msg);
                }
            }

            // ScriptOutput is set whether or not the TCP send succeeded.
            result.ScriptOutput = message.ToGfxMessage();
            return result;
        }

        /// <summary>
        /// Execute a Script
        /// </summary>
        /// <param name="engine">GraphicEngine</param>
        /// <param name="control">GraphicControl</param>
        /// <param name="data">data to send</param>
        public string ExecuteScript(GraphicEngineElement engine, int controlId, object data) => ExecuteScript(engine, GetControl(controlId), data);

        public string ExecuteScript(GraphicEngineElement engine, int controlId, string data) => ExecuteScript(engine, GetControl(controlId), data);

        public string ExecuteScript(GraphicEngineElement engine, GraphicControl control, object data) => ExecuteScript(engine, control, JsonConvert.SerializeObject(data, Formatting.None, jsonSetting));

        public string ExecuteScript(GraphicEngineElement engine, GraphicControl control, string data)
        {
            // The operator's Style wins, otherwise the control's first script style is used; for
            // example, style "Full" with function "lowerThird" calls "lowerThird_full", and no
            // style calls "lowerThird". First throws if the control has no scripts.
            var fixStyle = Style;
            if (string.IsNullOrEmpty(fixStyle))
                fixStyle = control.Scripts.First().Style;

            if (!string.IsNullOrEmpty(fixStyle))
                fixStyle = "_" + fixStyle.ToLowerInvariant();
            else
                fixStyle = "";

            // Without the cache, this re-executes every loaded script before each call.
            StartEngine();

            String graphicSettings = "";
            // A null engine gives the function an empty string as its first argument; otherwise it
            // gets JSON holding the engine's host, port, engine, language, channel and
            // description.
            if (engine != null)
                graphicSettings = JsonConvert.SerializeObject(new
                {
                    Host = engine.Host,
                    Port = engine.Port,
                    Engine = engine.Engine,
                    Language = engine.Language,
                    Channel = engine.Channel,
                    Description = engine.Description
                });

            // The function receives two strings: the engine settings JSON and the data.
            return CallScript(control.FunctionName + fixStyle, graphicSettings, data);
        }

        /// <summary>
        /// CallJSFunction
        /// </summary>
        /// <param name="functionName">Function name</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>The JS function Result</returns>
        public string CallScript(string functionName, params object[] parameters)
        {
            try
            {
                // On failure, a new exception carries the function name and the original message
                // only; the inner exception is not attached.
                var result = Engine.CallFunction(functionName, parameters);
                return result?.ToString();
            }
            catch (Exception e)
            {
                throw new Exception("Function: " + functionName + "\n" + e.Message);
            }
        }

        /// <summary>
        /// Send a JSON sample to anchor_live to be updated
        /// </summary>
        /// <param name="controlId"></param>
        public Task<bool> SendData(int controlId, object data) => SendData(GetControl(controlId), data);

        public Task<bool> SendData(GraphicControl control, object data) => SendData(control, JsonConvert.SerializeObject(data, Formatting.Indented, jsonSetting));

        public Task<bool> SendData(int controlId, string data) => SendData(GetControl(controlId), data);

        /// <summary>
        /// Send a JSON sample to anchor_live to be updated
        /// </summary>
        /// <param name="control"></param>
        /// <param name="data"></param>
        public async Task<bool> SendData(GraphicControl control, string data)
        {
            // The data string is stored as-is as the sample content and typed as JSON.
            var sample = new Sample()
            {
                Content = data,
                Type = SampleType.Json
            };

            // The sample endpoint is under the app setting AnchorLiveUrl; project name and control id
            // are inserted without URL escaping.
            var url = string.Format(@"{2}public/sample/{0}/{1}", ProjectName, control.ControlId, AppSettings.Get("AnchorLiveUrl", "https://anchorlive.example:61111/"));
            // A new HttpClient is created and disposed for each call.
            using (var client = new HttpClient())
            {
                // The sample is serialized with default settings, not jsonSetting, so its own
                // property names are not altered.
                var stringContent = new StringContent(JsonConvert.SerializeObject(sample), Encoding.UTF8, "application/json");
                stringContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                // A success status returns true; otherwise the body is read and logged and false
                // is returned. Exceptions from PostAsync itself reach the caller.
                HttpResponseMessage response = await client.PostAsync(url, stringContent);
                if (response.IsSuccessStatusCode)
                    return true;
                var message = await response.Content.ReadAsStringAsync();
                Log.Error($"Anchor Sample Error. \n URL: {url} \n Status: {response.StatusCode} \n Content: {message}");
            }

            return false;
        }

        private byte[] ObjectToByteArray(Sample sample)
        {
            var json = JsonConvert.SerializeObject(sample);
            return System.Text.Encoding.ASCII.GetBytes(json);
        }

        /// <summary>
        /// Get a Control by id
        /// </summary>
        /// <param name="controlId">Control Id on Anchor</param>
        /// <returns>GraphicControl</returns>
        public GraphicControl GetControl(int controlId)
        {
            // Unknown ids throw, so every id-based overload fails with "Control not found". If an
            // id occurs in both Common and the project, the Common control wins because it was
            // loaded first.
            var control = Controls.FirstOrDefault(i => i.ControlId == controlId);
            if (control == null)
                throw new Exception("Control not found: " + controlId);

            return control;
        }

        /// <summary>
        /// Get a Control by name
        /// </summary>
        /// <param name="name">Control name on Anchor</param>
        /// <returns>GraphicControl</returns>
        public GraphicControl GetControl(string name)
        {
            // Matches Description case-insensitively through ToLower and returns the first match.
            var control = Controls.FirstOrDefault(i => i.Description.ToLower() == name.ToLower());
            if (control == null)
                throw new Exception("Control not found: " + name);

            return control;
        }

        /// <summary>
        /// Get Controls by UIPath (exact)
        /// </summary>
        /// <param name="uiPaths">UIPath</param>
        /// <returns>GraphicControl</returns>
        public List<GraphicControl> GetControls(string uiPath) => Controls?.Where(i => i.UIPath == uiPath).ToList();

        /// <summary>
        /// Get Controls by UIPaths (exact)
        /// </summary>
        /// <param name="uiPaths">UIPaths</param>
        /// <returns>GraphicControl</returns>
        public List<GraphicControl> GetControls(string[] uiPaths) => Controls?.Where(i => uiPaths.Contains(i.UIPath)).ToList();

        /// <summary>
        /// Reads forms fresh from the repository for the current project only; unlike Controls, it
        /// leaves out Common and keeps inactive controls.
        /// </summary>
        public List<GraphicControl> GetProjectControls() => FormService.GetActiveForms(ProjectName).SelectMany(i => i.Controls).ToList();

        /// <summary>
        /// Picks the control's script whose style equals style exactly, then the loaded script with
        /// that id; First throws if either is absent.
        /// </summary>
        public List<Template> GetTemplates(int controlId, string style)
        {
            var control = GetControl(controlId);
            var definition = control.Scripts.First(i => i.Style == style);

            var item = Scripts.Values.First(i => i.Id == definition.ScriptId);
            return item?.Templates;
        }

        /// <summary>
        /// Start the Transferer instance and download all the new scripts from the repository
        /// </summary>
        /// <param name="minimized">Minimized, no multilanguage, no templates</param>
        public Task FetchScripts(bool minimized = true)
        {
            // The Transporter is created on first use and reused; each call starts it again with
            // the given minimized flag.
            if (Transporter == null)
            {
                Transporter = new Transporter(ConnectionString, ProjectName);
            }

            return Transporter.Start(minimized);
        }

        /// <summary>
        /// Export all the scripts in an unique Exodus file
        /// </summary>
        /// <param name="folderPath">Path where to save the script.js file</param>
        /// <param name="uiPaths">Filters for the GraphicControls</param>
        public void ExportExodus(string folderPath, params string[] uiPaths)
        {
            // All loaded script sources are joined with CRLF into anchor_helper.js before the
            // per-control files are written.
            File.WriteAllText(Path.Combine(folderPath, "anchor_helper.js"), string.Join("\r\n", Scripts.Values.Select(i => i.Content)));

            // "(.|\n)*" is greedy and crosses lines, so a match runs from "//exodus start" to the
            // last "exodus end" in the script, with both markers included.
            var re = new Regex(@"\/\/exodus start((.|\n)*)exodus end"); //Find
            var scripts = new Dictionary<String, String>();
            // Only controls whose UIPath exactly equals one of uiPaths are exported.
            foreach (var control in GetControls(uiPaths))
            {
                foreach (var controlScript in control.Scripts.Where(i => i.ScriptId != null))
                {
                    var script = Scripts.Values.First(i => i.Id == controlScript.ScriptId);
                    var match = re.Match(script.Content);
                    if (match.Success && !string.IsNullOrEmpty(match.Value))
                    {
                        // The key becomes the file name, so two entries with the same description
                        // and script name throw on Add before any per-control file is written.
                        scripts.Add(control.Description + "-" + controlScript.Name, match.Value);
                    }
                }
            }

            foreach (var script in scripts)
            {
                File.WriteAllText(Path.Combine(folderPath, script.Key + ".js"), script.Value);
            }
        }

        /// <summary>
        /// Load all Controls Scripts
        /// </summary>
        private void Load()
        {
            try
            {
                Controls.Clear();
                Scripts.Clear();

                // Common is loaded before the project, so its controls come first in Controls and
                // are found first by lookups.
                LoadScripts("Common");
                // A project named "Common" is loaded only once, which avoids repeating every key
                // on Scripts.Add.
                if (ProjectName != "Common")
                {
                    LoadScripts(ProjectName);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Loading scripts operation failed", e);
            }
        }

        /// <summary>
        /// Load all Controls Scripts based on project
        /// </summary>
        /// <param name="project">projectName</param>
        private void LoadScripts(string project)
        {
            // Only active forms are read; within them, only active controls with a script list are
            // kept, and scripts without a ScriptId are skipped.
            foreach (var form in FormService.GetActiveForms(project))
            {
                if (form.Controls != null)
                {
                    foreach (var control in form.Controls.Where(i => i.IsActive && i.Scripts != null))
                    {
                        Controls.Add(control);
                        foreach (var script in control.Scripts.Where(i => i.ScriptId != null))
                        {
                            // For example, project "News", form "Main", control "Clock", style "A"
                            // and UIPath "x/y" give "News.Main.Clock.A / x/y".
                            var key = project + "." + form.Name + "." + control.Description + "." + script.Style + " / " + control.UIPath;
                            // A missing script stops the load with this key in the message; Load
                            // then wraps it, and the constructor fails.
                            var item = ScriptRepository.Get(script.ScriptId);
                            if (item == null)
                            {
                                throw new Exception("Missing script for " + key);
                            }

                            Scripts.Add(key, item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Start Javascript Engine
        /// </summary>
        private void StartEngine()
        {
            try
            {
                // The engine is rebuilt when none exists yet or when caching is off.
                if (Engine == null || !EnableJavascriptCache)
                {
                    Engine?.Dispose();
                    Engine = new V8JsEngine();
                    // With no scripts, the new engine stays empty and only a warning is logged;
                    // the later function call then fails in CallScript with the function name.
                    if (Scripts == null || !Scripts.Any())
                    {
                        Log.Warning("No scripts to load engine");
                        return;
                    }

                    // All sources run in one shared engine, so a function defined by any script
                    // can be called by name.
                    foreach (var script in Scripts)
                    {
                        try
                        {
                            Engine.Execute(script.Value.Content);
                        }
                        catch (Exception e)
                        {
                            // The dictionary key is put in the message to identify the failing
                            // script; the outer catch then wraps it as "Javascript Engine load
                            // failed".
                            throw new Exception(script.Key + "\n" + e.Message, e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Javascript Engine load failed", e);
            }
        }

        /// <summary>
        /// Dispose the engine
        /// </summary>
        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool isDispose)
        {
            if (isDispose)
            {
                // Drops the script dictionary and disposes the engine; with no finalizer, the
                // false branch does nothing.
                this.Scripts = null;
                this.Engine?.Dispose();
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Keeps letters, digits, spaces and hyphens, then removes spaces and lower-cases; for
        /// example, "Lower-Third 2" becomes "lower-third2".
        /// </summary>
        public static String ToRoute(string value)
        {
            Regex rgx = new Regex("[^a-zA-Z0-9 -]");
            return rgx.Replace(value, "").Replace(" ", string.Empty).ToLower();
        }
    }

    //CLASSES
    public class Result
    {
        /// <summary>
        /// Holds the text read back from the engine or the connection failure text; it stays null
        /// when the script returned null.
        /// </summary>
        public string EngineResponse { get; set; }

        /// <summary>
        /// Holds the script output after ToGfxMessage, whether or not the send succeeded.
        /// </summary>
        public string ScriptOutput { get; set; }
    }
}
