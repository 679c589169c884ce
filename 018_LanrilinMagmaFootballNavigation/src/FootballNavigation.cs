/*
 * Plugs a football navigation component into the playout host: it replaces graphic-server commands
 * and on-air commands with the output of scripts run through Anchor.Run, relays rundown and menu
 * requests to the hosted page, and adds a menu. Play, Continue, Stop and Clear/ClearAll are mapped
 * to configured control names looked up in a commands form. GetOnAir parses a graphic's frozen
 * JSON data, can first ask the page to refresh it and poll for the result, then merges form values
 * before running the graphic's control. The constructor sets the static ApplicationContext, and it
 * must be set before any config-backed Lazy value is first read. Init sets the static Controller,
 * and two menu-toggled static flags are shared by all instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Football.Navigation.Commands;
using Lanrilin.Magma.Playout.Controls;
using Lanrilin.Magma.Playout.Controls.Plugin;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Lanrilin.Magma.Playout.Core.Plugins;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


// ReSharper disable once CheckNamespace
namespace Lanrilin.Magma.Football.Navigation {
    [Component]
    internal class FootballNavigation : IGraphicServerOverride, IFeedProvider, IOnAirProvider, IWpfMenuHandler, IWpfNavigation, IDisposable  {

        #region members
        /// <summary>
        /// Looks up the "Football" logger on every access instead of caching it.
        /// </summary>
        internal static Lanrilin.Framework.Logging.Logger Log {
            get {
                return Lanrilin.Framework.Logging.Logger.Get("Football");
            }
        }
        const string theAnchorCommandsFormDefaultName = "Commands";
        const string theAnchorCommandsFormNameConfigKey = "Football/anchor-commands-form";
        /// <summary>
        /// The config lookup runs once, on first use, and its result is then cached for the
        /// process, so a later config change is not seen. The default name is passed to Config.Get
        /// together with the key.
        /// </summary>
        static readonly Lazy<string> s_CommandsForm = new Lazy<string>(() => ApplicationContext.Config.Get(theAnchorCommandsFormNameConfigKey, theAnchorCommandsFormDefaultName).Value);

        const string theAnchorCommandPlayDefaultName = "Play";
        const string theAnchorCommandPlayNameConfigKey = "Football/anchor-command-play";
        static readonly Lazy<string> s_CommandPlay = new Lazy<string>(() => ApplicationContext.Config.Get(theAnchorCommandPlayNameConfigKey, theAnchorCommandPlayDefaultName).Value);

        const string theAnchorCommandNextDefaultName = "Next";
        const string theAnchorCommandNextNameConfigKey = "Football/anchor-command-next";
        static readonly Lazy<string> s_CommandNext = new Lazy<string>(() => ApplicationContext.Config.Get(theAnchorCommandNextNameConfigKey, theAnchorCommandNextDefaultName).Value);

        const string theAnchorCommandOutDefaultName = "Out";
        const string theAnchorCommandOutNameConfigKey = "Football/anchor-command-out";
        static readonly Lazy<string> s_CommandOut = new Lazy<string>(() => ApplicationContext.Config.Get(theAnchorCommandOutNameConfigKey, theAnchorCommandOutDefaultName).Value);

        const string theAnchorCommandClearDefaultName = "Clear";
        const string theAnchorCommandClearNameConfigKey = "Football/anchor-command-clear";
        static readonly Lazy<string> s_CommandClear = new Lazy<string>(() => ApplicationContext.Config.Get(theAnchorCommandClearNameConfigKey, theAnchorCommandClearDefaultName).Value);

        /// <summary>
        /// Maps a menu command name to its async handler. Built on the first Click; names not in
        /// the map fall through to DefaultMenuCommandHandler.
        /// </summary>
        static readonly Lazy<Dictionary<string, Func<RoutedUICommand, Task>>> s_menuHandlers = new Lazy<Dictionary<string, Func<RoutedUICommand, Task>>>(MenuCommandHandlersFactory);
        /// <summary>
        /// Each tuple holds a command id, its menu path segments, a key gesture and two booleans.
        /// Only the two toggle entries set the first boolean to true.
        /// </summary>
        static readonly Lazy<Tuple<string, string[], KeyGesture, bool, bool>[]> s_menuPaths = new Lazy<Tuple<string, string[], KeyGesture, bool, bool>[]>(MenuPathsFactory);

        /// <summary>
        /// Unlike the command names, these keys are read without a default value.
        /// </summary>
        static readonly Lazy<string> s_anchorUrl = new Lazy<string>(() => ApplicationContext.Config.Get(theAnchorUrlConfigKey).Value);
        static readonly Lazy<string> s_anchorProject = new Lazy<string>(() => ApplicationContext.Config.Get(theAnchorProjectConfigKey).Value);


        /// <summary>
        /// Created in Init and returned by GetHome. NavigateTo compares graphics against it by
        /// reference.
        /// </summary>
        Graphic _home;

        /// <summary>
        /// Static and replaced by each constructor call, so the most recently constructed instance
        /// provides the context for all static helpers.
        /// </summary>
        internal static IApplicationContext ApplicationContext { get; private set; }
        internal static WpfNavigationController Controller { get; private set; }
        const string theFormJsonField = "Form";
        const string theMenuName = "Magma _Football";
        const string theAnchorMenuCommandId = "Anchor";
        const string theAnchorMenuText = "_Open Anchor";
        const string theLoadScriptsMenuCommandId = "LoadScripts";
        const string theLoadScriptsMenuText = "_Fetch All Anchor Scripts";
        const string theAnchorUrlConfigKey = "Football/anchor-url";
        const string theAnchorProjectConfigKey = "Football/anchor-project";
        const string thePushDataToAnchorCommandId = "PushDataToAnchor";
        const string thePushDataToAnchorMenuText = "_Push Data to Anchor";
        const string theLogCommandsCommandId = "LogFootballCommands";
        const string theLogCommandsMenuText = "_Enable Logging Commands";
        const string theUrlConfigKey = "Football/url";
        /// <summary>
        /// Flipped by the "Push Data to Anchor" menu item and passed to every Anchor.Run call.
        /// </summary>
        static bool PushDataToAnchor { get; set; }
        /// <summary>
        /// Flipped by the logging menu item. When true, WriteSendOnAirCommandToDisk writes the data
        /// and the command to files.
        /// </summary>
        static bool LogDataAndTransformedCommands { get; set; }
        #endregion

        #region graphics
        /// <summary>
        /// Returns true only when a configured script control exists and its run succeeds;
        /// serializedCommand then holds the script output. A null server or any other command type
        /// returns false with a null output. A failed script throws from RunScriptCommand instead
        /// of returning false.
        /// </summary>
        public bool OverrideGraphicCommand(GraphicServer server, ref GraphicCommandDesc graphicCommandDesc, out string serializedCommand) {
            serializedCommand = null;
            var commandWasOverridden = false;
            if(server == null) return commandWasOverridden;

            switch(graphicCommandDesc.Command) {
                case GraphicServerCommand.Play:
                    commandWasOverridden = RunScriptCommand(server, s_CommandPlay.Value, ref graphicCommandDesc, out serializedCommand);
                    break;
                case GraphicServerCommand.Continue:
                    commandWasOverridden = RunScriptCommand(server, s_CommandNext.Value, ref graphicCommandDesc, out serializedCommand);
                    break;
                case GraphicServerCommand.Stop:
                    commandWasOverridden = RunScriptCommand(server, s_CommandOut.Value, ref graphicCommandDesc, out serializedCommand);
                    break;
                case GraphicServerCommand.Clear:
                // Clear and ClearAll both map to the single configured clear script.
                case GraphicServerCommand.ClearAll:
                    commandWasOverridden = RunScriptCommand(server, s_CommandClear.Value, ref graphicCommandDesc, out serializedCommand);
                    break;
            }

            return commandWasOverridden;
        }

        /// <summary>
        /// Order matters here: the data is built, the script is run, and the result is written to
        /// disk before the success check. This way a failed run still leaves its error message in
        /// Command.txt before the exception is rethrown.
        /// </summary>
        private bool RunScriptCommand(GraphicServer server, string scriptName, ref GraphicCommandDesc graphicCommandDesc, out string serializedCommand) {
            serializedCommand = null;
            var graphicControl = GetScriptControlIfExist(scriptName);
            if(graphicControl == null) return false;

            // Null when there is no on-air reader or no layer matches. The null is still passed to
            // Anchor.Run, and the ?. below then yields a null string, so no Data.json is written.
            var dataToTransform = BuildScriptData(server, ref graphicCommandDesc);
            var scriptResult = Anchor.Run(server, graphicControl, dataToTransform, PushDataToAnchor);
            WriteSendOnAirCommandToDisk(server, dataToTransform?.ToJsonString(), scriptResult);
            if (!scriptResult.IsSuccess)
                throw scriptResult.Exception;

            serializedCommand = scriptResult.Result;
            return true;
        }

        /// <summary>
        /// Any exception from the lookup is logged and turned into null, which RunScriptCommand
        /// treats as "no override".
        /// </summary>
        static Lanrilin.Gfx.Anchor.Data.Model.GraphicControl GetScriptControlIfExist(string controlName) {

            Lanrilin.Gfx.Anchor.Data.Model.GraphicControl graphicControl;
            try {
                graphicControl = Anchor.GetControlByName(s_CommandsForm.Value, controlName);
            }
            catch (Exception ex) {
                graphicControl = null;
                Log.WriteError("Exception caught while getting anchor control {0}. {1}", controlName ?? string.Empty, ex.ToString());
            }

            return graphicControl;
        }
        /// <summary>
        /// Describes the command's layer: the engine type, the layer name, and what is in its
        /// Preview channel (pending) and its Program channel (showing).
        /// </summary>
        ScriptData BuildScriptData(GraphicServer server, ref GraphicCommandDesc graphicCommandDesc) {
            if(server == null) return null;
            
            var aLayer = GetGraphicsLayer(graphicCommandDesc.Layer);
            if(aLayer == null) return null;

            return new ScriptData {
                Engine = server.GetAnchorEngineType(),
                Layer = aLayer.Name,
                GraphicPending = GetChannelGraphicsName(aLayer.Preview),
                GraphicShowing = GetChannelGraphicsName(aLayer.Program),
            };
        }
        /// <summary>
        /// Prefers the scene name from football navigation data and falls back to the graphic's
        /// Description for other graphics. An empty channel gives null.
        /// </summary>
        string GetChannelGraphicsName(GraphicsChannel aChannel) {
            if(aChannel == null || aChannel.Graphic == null) return null;

            var navData = aChannel.Graphic.NavigationData as FootballNavigationData;
            if(navData == null) return aChannel.Graphic.Description;
            
            return navData.SceneName;
        }
        /// <summary>
        /// Returns the first non-null layer whose Label equals the requested name. InvariantCulture
        /// comparison is case-sensitive, so "Main" does not match "main". Returns null when there
        /// is no reader or no match.
        /// </summary>
        static GraphicsLayer GetGraphicsLayer(string aLayer) {
            var onAirGraphicsReader = ApplicationContext.GetOnAirGraphicsReader();
            if(onAirGraphicsReader == null) return null;

            var layers = onAirGraphicsReader.GetLayers();
            GraphicsLayer theLayer = null;
            foreach(var layer in layers) {
                if(layer == null)
                    continue;

                if(string.Equals(layer.Label, aLayer, StringComparison.InvariantCulture)) {
                    theLayer = layer;
                    break;
                }
            }
            return theLayer;
        }
        /// <summary>
        /// Its four properties become the fields of the JSON object handed to the script.
        /// </summary>
        private sealed class ScriptData {
            public string Engine { get; set; }
            public string Layer { get; set; }
            public string GraphicPending { get; set; }
            public string GraphicShowing { get; set; }

            /// <summary>
            /// A serialization failure yields an empty string instead of an exception.
            /// </summary>
            public string ToJsonString() {
                var commands = string.Empty;
                try {
                    commands = JsonConvert.SerializeObject(this, Formatting.Indented);
                }
                catch {
                    commands = string.Empty;
                }
                return commands;
            }
        }

        /// <summary>
        /// URL-based feeds are not supported, so the result is always null.
        /// </summary>
        public string GetFeed(string url) {
            return null;
        }

        /// <summary>
        /// Asks the page to update the graphic's rundown data and refreshes its icon. It then
        /// returns whatever FrozenData holds at that moment, or null when the graphic or its data
        /// is null.
        /// </summary>
        public string GetFeed(Graphic graphic) {
            InvokeScript("rundownupdatedata", new RundownUpdate(graphic));
            UpdateGraphicIcon(graphic);

            return (graphic?.FrozenData)?.ToString();
        }

        /// <summary>
        /// Always returns a two-element array. The first slot holds the generated command and the
        /// second is always null. A failure, or a refresh that produced no data, returns both slots
        /// null. A refresh is attempted only for a frozen graphic that is set to refresh before
        /// on-air and is found in the bucket.
        /// </summary>
        public string[] GetOnAir(Graphic graphic, GraphicServer server, Dictionary<string, object> additionalParameters = null) {
            var navData = graphic.NavigationData as FootballNavigationData;
            
            Log.WriteInfo($"GetOnAir RefreshDataBeforeOnAir={graphic.RefreshDataBeforeOnAir}, "
                      + $"FrozenData!=null ? {graphic.FrozenData != null}, "
                      + $"PathData!=null ? {navData.DataPath != null}, " 
                      + $"DataPosition!=null ? {navData.DataPosition != null}, " 
                      + $"AreFrozendDataStale={graphic.AreFrozendDataStale}");

            // in rundown
            if(ApplicationContext.GetBucket(null).FirstOrDefault(g => g.Id == graphic.Id) != null &&
               graphic.IsFrozen && graphic.RefreshDataBeforeOnAir) {
                // try to update the data
                graphic.FrozenData = null;
                // FrozenData was cleared just before this call, so a non-null value afterwards
                // signals that a client pushed fresh data.
                InvokeScript("rundownupdatedata", new RundownUpdate(graphic));

                // wait for possible update
                // data will become not null when updated in any of the clients
                var waitRundownUpdate = 5000;   // wait for up to 5 second
                // Polls every 50 ms for at most 5000 ms, which is up to 100 checks, and blocks the
                // calling thread meanwhile.
                while(graphic.FrozenData == null && waitRundownUpdate>0) {
                    waitRundownUpdate -= 50;
                    Thread.Sleep(50);
                }
                UpdateGraphicIcon(graphic);

                if(graphic.FrozenData == null)
                    return new string[2];
            }

            // change the data if needed, before send it to anchor 
            object dataForAnchor = PrepareDataForAnchorScript(graphic, graphic.FormDataKeys);

            // transform the data
            var scriptResult = Anchor.Run(server, navData.ControlId, dataForAnchor, PushDataToAnchor);
            // Always writes to the debug log. The disk copy is written only when the logging
            // toggle is on.
            LogSendOnAirCommand(server, dataForAnchor, scriptResult);

            if (!scriptResult.IsSuccess) {
                // Shows a popup to the operator and then returns the pair of nulls instead of
                // throwing.
                ShowScriptError(scriptResult);
                return new string[2];
            }

            return new[] { scriptResult.Result, null };
        }

        /// <summary>
        /// Does nothing when there is no exception. If showing the popup fails, the failure is
        /// logged and not rethrown.
        /// </summary>
        internal static void ShowScriptError(Anchor.ScriptResult scriptResult) {
            
            if (scriptResult == null || scriptResult.Exception == null)
                return;

            try {
                ApplicationContext.ShowErrorMessage(scriptResult.GetErrorMessage(), "Data Mapping Error");
            }
            catch (Exception ex) {
                Log.WriteError("Exception caught while requesting to show error popup\n{0}", ex);
            }
        }

        /// <summary>
        /// Frozen data must be a JSON object string. Example: frozen {"a":1} with key "title" set
        /// to "X" gives {"a":1,"Form":{"title":"X"}}. Keys without a value are added as null. A
        /// repeated key, or a frozen object that already has "Form", makes JObject.Add throw.
        /// </summary>
        private static object PrepareDataForAnchorScript(Graphic graphic, List<string> formDataKeys) {
            if (graphic == null || graphic.FrozenData == null)
                return null;

            var dataForAnchor = JObject.Parse(graphic.FrozenData as string);
            if (graphic.Form == null)
                return dataForAnchor;

            if (formDataKeys == null || formDataKeys.Count == 0)
                return dataForAnchor;

            var formData = new JObject();
            foreach (var formKey in formDataKeys) {
                var formDataValue = graphic.GetFormData(formKey);
                var formToken = formDataValue == null ? null : JToken.FromObject(formDataValue);
                formData.Add(formKey, formToken);
            }
            dataForAnchor.Add(theFormJsonField, JToken.FromObject(formData));

            return dataForAnchor;
        }

        /// <summary>
        /// On success the generated command is logged at debug level; on failure the script's error
        /// message is logged at error level.
        /// </summary>
        void WriteSendOnAirCommandToLog(GraphicServer server, string data, Anchor.ScriptResult scriptResult) {
            Log.WriteDebug("GetOnAir serialized data for server {0}:\n{1}", server.Name, data);

            if (scriptResult.IsSuccess)
                Log.WriteDebug("GetOnAir serialized command for server {0}:\n{1}", server.Name, scriptResult.Result);
            else
                Log.WriteError("GetOnAir error while generating command for server {0}:\n{1}", server.Name, scriptResult.GetErrorMessage());
        }

        /// <summary>
        /// Writes to a Magma.OnAir folder under the user's Personal folder. The files are named
        /// after the server, for example "S1.Data.json" and "S1.Command.txt", and each call
        /// overwrites them, so only the latest pair per server is kept. IO errors are logged, not
        /// thrown.
        /// </summary>
        void WriteSendOnAirCommandToDisk(GraphicServer server, string dataToTransform, Anchor.ScriptResult scriptResult) {
            if (!LogDataAndTransformedCommands)
                return;

            try {
                var basePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Magma.OnAir\";
                if (!Directory.Exists(basePath))
                    Directory.CreateDirectory(basePath);

                basePath = basePath + server.Name + ".";
                // Data.json is written only when data exists, so a file from an earlier call can
                // remain next to a newer Command.txt.
                if (dataToTransform != null)
                    File.WriteAllText(basePath + "Data.json", dataToTransform ?? "");

                if (scriptResult.IsSuccess)
                    File.WriteAllText(basePath + "Command.txt", ConvertCommandInPrintableForm(server.Engine, scriptResult.Result) ?? "");
                else
                    File.WriteAllText(basePath + "Command.txt", scriptResult.GetErrorMessage() ?? "");
            }
            catch (Exception ex) {
                Log.WriteError("Unable to write log file: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// For the VIZ_ENGINE type, NUL separators become newlines so each command reads on its own
        /// line; for example "A\0B" becomes "A\nB". Other engines, and blank commands, are returned
        /// unchanged.
        /// </summary>
        static string ConvertCommandInPrintableForm(GraphicServer.EngineType engine, string command) {
            if (string.IsNullOrWhiteSpace(command))
                return command;

            if (engine == GraphicServer.EngineType.VIZ_ENGINE)
                return ConvertForVizEngine();

            return command;

            string ConvertForVizEngine() {
                return command.Replace('\0', '\n');
            }
        }

        /// <summary>
        /// A JObject is rendered indented, any other object through ToString, and null becomes an
        /// empty string for both outputs.
        /// </summary>
        void LogSendOnAirCommand(GraphicServer server, object dataForAnchor, Anchor.ScriptResult scriptResult) {
            string sDataForAnchor = dataForAnchor is JObject ? (dataForAnchor as JObject).ToString(Formatting.Indented) : dataForAnchor?.ToString();
            WriteSendOnAirCommandToLog(server, sDataForAnchor ?? string.Empty, scriptResult);
            WriteSendOnAirCommandToDisk(server, sDataForAnchor ?? string.Empty, scriptResult);
        }

        #endregion

        #region menu

        /// <summary>
        /// Because this is async void, every exception is caught here and sent to the page as a
        /// "requestFailed" request; nothing reaches the WPF caller.
        /// </summary>
        public async void Click(object sender, ExecutedRoutedEventArgs e) {

            try {
                var aCommand = e.Command as RoutedUICommand;

                if (!s_menuHandlers.Value.TryGetValue(aCommand.Name, out var handler))
                    handler = DefaultMenuCommandHandler;

                await (handler?.Invoke(aCommand));
            }
            catch (Exception ex) {
                InvokeScript("requestFailed", ex.ToString());
            }
        }

        public Tuple<string, string[], KeyGesture, bool, bool>[] GetMenuPaths() {
            return s_menuPaths.Value;
        }

        /// <summary>
        /// "Anchor" opens the configured URL and "LoadScripts" fetches the scripts. The two toggles
        /// flip their static flag on a thread-pool task, so the new value may land after Click has
        /// returned.
        /// </summary>
        static Dictionary<string, Func<RoutedUICommand, Task>> MenuCommandHandlersFactory() {
            return new Dictionary<string, Func<RoutedUICommand, Task>> {
                { theAnchorMenuCommandId, async (aCommand) => await AsyncActionWrapper(aCommand, HandleAnchorMenuCommand) },
                { theLoadScriptsMenuCommandId, async (aCommand) => await HandleLoadScriptsMenuCommand() },
                { thePushDataToAnchorCommandId, aCommand => Task.Run(() => { PushDataToAnchor = !PushDataToAnchor; }) },
                { theLogCommandsCommandId, aCommand => Task.Run(() => { LogDataAndTransformedCommands = !LogDataAndTransformedCommands; }) }                
            };
        }

        /// <summary>
        /// Shortcuts: Alt+C fetches scripts, Alt+A opens Anchor, Alt+L toggles command logging and
        /// Alt+P toggles pushing data.
        /// </summary>
        static Tuple<string, string[], KeyGesture, bool, bool>[] MenuPathsFactory() {
            return new[] {
                new Tuple<string, string[], KeyGesture, bool, bool>(theLoadScriptsMenuCommandId, new[] { theMenuName, theLoadScriptsMenuText }, new KeyGesture(Key.C, ModifierKeys.Alt), false, false),
                new Tuple<string, string[], KeyGesture, bool, bool>(theAnchorMenuCommandId, new[] { theMenuName, theAnchorMenuText }, new KeyGesture(Key.A, ModifierKeys.Alt), false, false),
                new Tuple<string, string[], KeyGesture, bool, bool>(theLogCommandsCommandId, new[] { theMenuName, theLogCommandsMenuText }, new KeyGesture(Key.L, ModifierKeys.Alt), true, false),
                new Tuple<string, string[], KeyGesture, bool, bool>(thePushDataToAnchorCommandId, new[] { theMenuName, thePushDataToAnchorMenuText }, new KeyGesture(Key.P, ModifierKeys.Alt), true, false),
            };
        }

        /// <summary>
        /// Forwards the command name to the host's "MenuCommand" script for page-defined menu
        /// items.
        /// </summary>
        static async Task DefaultMenuCommandHandler(RoutedUICommand aCommand) {
            ApplicationContext.InvokeScript("MenuCommand", new object[] { aCommand.Name });
            await Task.CompletedTask;
        }

        /// <summary>
        /// Runs a synchronous action and logs any exception instead of propagating it. The returned
        /// task is already complete.
        /// </summary>
        static async Task AsyncActionWrapper(RoutedUICommand command, Action<RoutedUICommand> action) {
            try {
                action.Invoke(command);
            }
            catch (Exception ex) {
                Log.WriteError("Exception caught while handling routedui command: {0}. {1}", command?.Name ?? string.Empty, ex.ToString());
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Joins the base URL and the project with '/', so "base" and "proj" give "base/proj".
        /// Launch failures are ignored.
        /// </summary>
        static void HandleAnchorMenuCommand(RoutedUICommand aCommand) {
            try {
                var _ = Process.Start(s_anchorUrl.Value + Path.AltDirectorySeparatorChar + s_anchorProject.Value);
            }
            catch {
            }
        }

        /// <summary>
        /// Fetches the scripts and then sends the control list to the page as "graphicControls".
        /// Exceptions propagate to Click, which reports them to the page.
        /// </summary>
        static async Task HandleLoadScriptsMenuCommand() {
            await Anchor.FetchScripts();
            InvokeScript("graphicControls", Anchor.GetControls());
        }

        #endregion

        #region IWpfNavigation

        /// <summary>
        /// Attaching another navigation to this home is not supported and always throws.
        /// </summary>
        public void AttachNavigationToHome(IWpfNavigation navigation) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Graphics from this navigation are never merged in history.
        /// </summary>
        public bool CanClusterInHistory(Graphic oldGraphic, Graphic newGraphic) => false;

        /// <summary>
        /// Claims only graphics whose navigation data is FootballNavigationData.
        /// </summary>
        public bool CanHandle(Graphic graphic) {
            return (graphic.NavigationData is FootballNavigationData);
        }

        static readonly Lazy<string> navigationUrl = new Lazy<string>(() => ApplicationContext.Config.Get(theUrlConfigKey).Value);

        /// <summary>
        /// A prefix match against the configured URL using the culture-sensitive, case-sensitive
        /// StartsWith overload.
        /// </summary>
        public bool CanHandle(System.Uri path) {
            return path.AbsoluteUri.StartsWith(navigationUrl.Value);
        }

        public Graphic GetHome() {
            return _home;
        }

        /// <summary>
        /// Stores the controller statically and builds the home graphic, which points at the
        /// configured navigation URL.
        /// </summary>
        public void Init(WpfNavigationController wpfNavigationController) {
            Controller = wpfNavigationController;
            _home = new Graphic {
                NavigationData = new FootballNavigationData() { PathHtml = navigationUrl.Value },
                Name = "Home",
                Description = "(navigation)",
            };
        }

        public bool NavigatedTo(string sUrl, string sHtml) {
            return false;
        }

        /// <summary>
        /// A forced refresh, or the home graphic itself, goes through full HTML navigation. Any
        /// other graphic is sent to the page to be shown in the rundown.
        /// </summary>
        public void NavigateTo(Graphic graphic, bool forceRefresh) {
            var navData = graphic.NavigationData as FootballNavigationData;

            if (forceRefresh || graphic == _home) {       // start an OnAir, refresh frozen data
                Controller.CompleteHtmlNavigation(navData.PathHtml, graphic, null, forceRefresh);
            }
            else {
                InvokeScript("rundown", new RundownUpdate(graphic));
            }
        }

        public bool NavigateTo(System.Uri path) {
            return false;
        }

        #endregion

        #region messages

        /// <summary>
        /// Wraps the action and data in a PluginRequest, serializes it to JSON, and passes it as
        /// the single argument of the host's "pluginRequest" script.
        /// </summary>
        public static void InvokeScript(string action, object data) {
            ApplicationContext.InvokeScript("pluginRequest", new object[]{ JsonConvert.SerializeObject(new PluginRequest { Action = action, Data = data }) });
        }

        /// <summary>
        /// Resets the icon, then marks a frozen graphic without data as "Icon-TabHide" and a frozen
        /// graphic with data that will not be refreshed as "Icon-BrowserRefresh". Every other
        /// graphic ends with no icon.
        /// </summary>
        public static void UpdateGraphicIcon(Graphic graphic) {
            graphic.Icon = null;
            if(graphic.FrozenData == null && graphic.IsFrozen) graphic.Icon = "Icon-TabHide";
            if(graphic.FrozenData != null && graphic.IsFrozen && !graphic.RefreshDataBeforeOnAir) graphic.Icon = "Icon-BrowserRefresh";
        }
        #endregion

        /// <summary>
        /// Passes every server through unchanged.
        /// </summary>
        public IEnumerable<string> FilterServers(IEnumerable<string> servers) {
            return servers;
        }

        /// <summary>
        /// Forwards the new UI mode name to the page.
        /// </summary>
        public void OnUIModeChanged(string uiModeName) {
            InvokeScript("changeUIMode", uiModeName);
        }

        #region ctor, dtor
        /// <summary>
        /// The host supplies the context, which is stored in the static property used by every
        /// other member.
        /// </summary>
        [ComponentConstructor]
        public FootballNavigation(Lanrilin.Magma.Playout.Core.Plugins.IApplicationContext appContext) {
            Log.WriteInfo("FootballNavigation constructor");
            ApplicationContext = appContext;
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only logs. The disposedValue flag makes repeated calls no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if(!disposedValue) {
                if(disposing) {
                    Log.WriteInfo("FootballNavigation.Dispose");
                }
                disposedValue = true;
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        #endregion
    }
}
