/*
 * Bridges the Football web UI and the playout host. The UI posts JSON to UIRequest. On "startup"
 * it reads a flag, loads Anchor scripts if none are loaded, and sends back the UI configuration
 * and graphics controls through FootballNavigation.InvokeScript. On "gfx" it either refreshes the
 * frozen data of an existing bucket graphic or builds a new frozen graphic, detects its layer, and
 * may add it to the bucket and send it on air. Failures are logged and reported to the UI as
 * "requestFailed". The refresh flag set at startup is copied into each new graphic, so graphics
 * created before startup get false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrilin.Framework.Logging;
using Lanrilin.Gfx.Anchor.Agent;
using Lanrilin.Magma.Football.Navigation.Core;
using Lanrilin.Magma.Football.Navigation.Models;
using Lanrilin.Magma.Football.Navigation.Commands;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Magma.Playout.Core.Scripting;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Anchor = Lanrilin.Magma.Football.Navigation.Anchor;

namespace Lanrilin.Magma.Football.Navigation
{
    [global::System.Runtime.InteropServices.ComVisible(true)]
    [Component]
    public class FootballScriptingExtension : IScriptingExtension
    {
        /// <summary>
        /// Delay in milliseconds before each script call made from a background task.
        /// </summary>
        private const int theSleepMillisecsForAsyncResponse = 20;
        
        /// <summary>
        /// Written by Startup and copied into every new graphic by GfxRequest.
        /// </summary>
        private bool _refreshDataBeforeOnAir = false;
        
        private const string theFormConfigKey = "Football/forms-folder";
        private const string theProxyConfigKey = "Football/proxy";
        private const string theApiConfigKey = "Football/api";
        private const string theUsernameConfigKey = "Football/username";
        private const string thePasswordConfigKey = "Football/password";
        private const string theUiLanguageConfigKey = "Football/ui-language";
        private const string theDataLanguageConfigKey = "Football/data-language";
        private const string theAnchorProjectConfigKey = "Football/anchor-project";
        private const string theDataProjectCodeConfigKey = "Football/project-code";
        private const string theDataSeasonIdsConfigKey = "Football/seasonIds";
        private const string theRefreshTimeMillisecondsConfigKey = "Football/refreshTimeMilliseconds";
        /// <summary>
        /// Used when the refresh key is missing or not an integer: 20000 ms, that is 20 seconds.
        /// </summary>
        private const int theDefaultRefreshTimeMillisecondsValue = 20000;

        private const string theUIModeConfigKey = "UIMode";
        private const string theUIModeDefaultValue = "Light";

        private const string theNumberOfPlayersInPitchConfigKey = "Football/numberOfPlayersInPitch";
        private const string theNumberOfPlayersInBenchConfigKey = "Football/numberOfPlayersInBench";

        private const int theDefaultNumberOfPlayersInPitchValue = 11;
        private const int theDefaultNumberOfPlayersInBenchValue = 7;

        [ComponentParam]
        private IApplicationContext m_appContext = null;

        private FormsRepository m_formsRepository;

        [ComponentConstructor]
        internal FootballScriptingExtension(IApplicationContext appContext)
        {
            this.m_appContext = appContext;
            // Get(...).Value has no null check here, so a missing forms-folder key makes
            // construction throw.
            var forms = this.m_appContext.Config.Get(theFormConfigKey).Value;
            m_formsRepository = new FormsRepository(forms, Log);
        }

        public string ScriptingExtensionId { get { return "Football"; } }
        private async Task Startup()
        {
            try
            {
                // Only the text "True", in any letter case, enables the flag; "1" or "yes" leave
                // it false.
                _refreshDataBeforeOnAir = string.Equals(GetConfigValue("Football/refreshDataBeforeOnAir"), "True", StringComparison.InvariantCultureIgnoreCase);
                // Scripts are fetched only when Anchor has no controls loaded yet, so repeated
                // startups do not refetch them.
                if (!Anchor.HasControls())
                    await Anchor.FetchScripts();
                
                SendGraphicsControls();
            }
            catch (Exception ex)
            {
                AlertError("Startup error\n" + ex.ToString());
            }
        }
        
        /// <summary>
        /// Runs in the background. The config call and the controls call each have their own try
        /// block, so a failed config call still lets the controls be sent.
        /// </summary>
        private void SendGraphicsControls()
        {
            Task.Run(() =>
            {
                try
                {
                    System.Threading.Thread.Sleep(theSleepMillisecsForAsyncResponse);
                    FootballNavigation.InvokeScript("config", GetUIConfig());
                }
                catch (Exception ex)
                {
                    SendRequestFailed(ex);
                    Log.WriteError("Error while processing the UI Startup get config. exception {0}", ex.ToString());
                }
               
                try
                {
                    var controls = Anchor.GetControls();
                    System.Threading.Thread.Sleep(theSleepMillisecsForAsyncResponse);
                    FootballNavigation.InvokeScript("graphicControls", controls);
                }
                catch (Exception ex)
                {
                    SendRequestFailed(ex);
                    Log.WriteError("Error while processing the UI Startup get controls. exception {0}", ex.ToString());
                }
            });
        }

        /// <summary>
        /// Bad JSON, a null message or a null parsed request throws inside the task and is caught
        /// below. A command other than "startup" or "gfx" is ignored without a reply.
        /// </summary>
        public async void UIRequest(string message)
        {
            await Task.Run(async () =>
            {
                try
                {
                    UIRequest request = JsonConvert.DeserializeObject<UIRequest>(message);

                    switch (request.Command)
                    {
                        case "startup":
                            await this.Startup();
                            break;

                        case "gfx":
                            this.GfxRequest(request);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    SendRequestFailed(ex);
                    Log.WriteError("Error while processing the UI Request message {0} exception {1}", message, ex.ToString());
                }
            });
        }

        /// <summary>
        /// Sends the exception text to the UI from a background task; a null exception is skipped.
        /// </summary>
        private void SendRequestFailed(Exception ex)
        {
            if (ex == null)
                return;
            
            Task.Run(() =>
            {
                FootballNavigation.InvokeScript("requestFailed", ex.ToString());
            });
        }

        private void GfxRequest(UIRequest request)
        {
            var name = request.Name;
            Graphic graphic = null;
            // When the request names a graphic already in the bucket, only its frozen data and
            // icon are updated before an early return. No layer detection, rundown add, on-air or
            // "mapping" call follows. An id that matches nothing falls through and builds a new
            // graphic.
            if (request.RundownId != null)
            {
                graphic = this.m_appContext.GetBucket().FirstOrDefault(g => g.Id == request.RundownId);
                if (graphic != null)
                {
                    graphic.FrozenData = JsonConvert.SerializeObject(request.Data);
                    FootballNavigation.UpdateGraphicIcon(graphic);
                    return;
                }
            }

            
            if (graphic == null)
            {
                // A new graphic starts frozen with the request data and the scene name as
                // TemplateId. A missing "Football/url" key throws here, outside the try below, and
                // is reported by UIRequest's handler.
                graphic = new Graphic
                {
                    Name = name,
                    Description = name,
                    Duration = 0,
                    Destination = new List<string> {"All"},
                    Thumbnail = null,
                    PreviewFrame = 0,
                    RefreshDataBeforeOnAir = this._refreshDataBeforeOnAir,
                    IsFrozen = true,
                    FrozenData = JsonConvert.SerializeObject(request.Data),
                    AreFrozendDataStale = false,
                    Group = "Default Group",
                    IsExpanded = true,
                    TemplateId = name,
                    IsComplete = true,
                    LastModifiedTime = DateTime.Now,
                    Layer = null,
                    NavigationData = new FootballNavigationData
                    {
                        PathHtml = m_appContext.Config.Get("Football/url").Value,
                        DataPath = request.PathData,
                        DataPosition = request.DataPosition,
                        DataParameters = request.DataParameters,
                        ControlId = request.ControlId,
                        SceneName = request.Name
                    }
                };
            }

            try
            {
                // If DetectLayer throws, the icon update, rundown add and on-air steps are
                // skipped. The "mapping" call at the end still runs.
                DetectLayer(graphic, request);

                FootballNavigation.UpdateGraphicIcon(graphic);

                if (request.AddToRundown)
                {
                    // The GUID replaces the scene name as TemplateId, and the form is looked up by
                    // the control id stored in the navigation data.
                    graphic.TemplateId = Guid.NewGuid().ToString();
                    graphic.Form = m_formsRepository.Get(((FootballNavigationData)graphic.NavigationData).ControlId);
                    AddToRundown(graphic);
                }

                // Independent of AddToRundown, so one request can both add the graphic and send it
                // on air.
                if (request.OnAir)
                {
                    SendGfxOnAir(graphic);
                }

            }
            catch (Exception ex)
            {
                Log.WriteError("Error while processing a GfxRequest. SendOnAir: {0}, AddToRundown: {1}.\nexception: {2}", request.OnAir, request.AddToRundown, ex.ToString());
                SendRequestFailed(ex);
            }

            // Always sent once the new-graphic path completes, even after a failure in the try
            // block, so the UI receives the graphic as built.
            Task.Run(() =>
            {
                System.Threading.Thread.Sleep(theSleepMillisecsForAsyncResponse);
                FootballNavigation.InvokeScript("mapping", graphic);
            });
        }

        /// <summary>
        /// Runs the control's Anchor script with the request data against a Viz Engine or Exodus
        /// server. It then interprets the resulting script with that server's interpreter and
        /// stores the interpreter's layer label. A failed script run is shown to the user and
        /// rethrown with its message and inner exception.
        /// </summary>
        private void DetectLayer(Graphic graphic, UIRequest request)
        {
            if (graphic == null || request == null)
                return;

            // New graphics start with a null Layer, so detection runs for them. A graphic that
            // already has a layer is left as it is.
            if (graphic.Layer != null)
                return;

            var server = GetServerForLayerDetection();
            // With no suitable server the layer simply stays null, and no error is raised.
            if (server == null)
                return;

            var ret = Anchor.Run(server, request.ControlId, request.Data, false);
            if (!ret.IsSuccess)
            {
                FootballNavigation.ShowScriptError(ret);
                throw new Exception(ret.Exception.Message, ret.Exception.InnerException);
            }

            var script = ret.Result;

            var interpreter = server.InstantiateInterpreter();
            interpreter.Interpret(script);

            graphic.Layer = interpreter.GetLayerLabel();
        }

        /// <summary>
        /// Only Viz Engine or Exodus servers are used for layer detection. The first match in list order
        /// is returned.
        /// </summary>
        private GraphicServer GetServerForLayerDetection()
        {
            foreach (var s in this.m_appContext.GetGraphicServers())
            {
                // Null entries in the server list are skipped.
                if (s != null && (s.Engine == GraphicServer.EngineType.VIZ_ENGINE || s.Engine == GraphicServer.EngineType.Exodus))
                {
                    return s;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the "config" payload from configuration, with defaults. Int32.TryParse sets its
        /// out value to 0 on failure, so each default is reassigned afterwards. For example, a
        /// refresh text of "abc" gives 0, which is then reset to 20000.
        /// </summary>
        private UiConfiguration GetUIConfig()
        {
            var uiMode = GetConfigValue(theUIModeConfigKey);
            if (string.IsNullOrEmpty(uiMode))
                uiMode = theUIModeDefaultValue;

            var refreshText = GetConfigValue(theRefreshTimeMillisecondsConfigKey);
            var refreshTimeMilliseconds = theDefaultRefreshTimeMillisecondsValue;
            if (!Int32.TryParse(refreshText, out refreshTimeMilliseconds))
                refreshTimeMilliseconds = theDefaultRefreshTimeMillisecondsValue;

            var numberOfPlayersInPitchText = GetConfigValue(theNumberOfPlayersInPitchConfigKey);
            var numberOfPlayersInPitch = theDefaultNumberOfPlayersInPitchValue;
            if (!Int32.TryParse(numberOfPlayersInPitchText, out numberOfPlayersInPitch))
                numberOfPlayersInPitch = theDefaultNumberOfPlayersInPitchValue;

            var numberOfPlayersInBenchText = GetConfigValue(theNumberOfPlayersInBenchConfigKey);
            var numberOfPlayersInBench = theDefaultNumberOfPlayersInBenchValue;
            if (!Int32.TryParse(numberOfPlayersInBenchText, out numberOfPlayersInBench))
                numberOfPlayersInBench = theDefaultNumberOfPlayersInBenchValue;


            // SeasonIds splits on semicolons, so "12;15" becomes ["12","15"]; a missing key leaves
            // the field null.
            return new UiConfiguration
            {
                Proxy = GetConfigValue(theProxyConfigKey),
                Api = GetConfigValue(theApiConfigKey),
                Username = GetConfigValue(theUsernameConfigKey),
                Password = GetConfigValue(thePasswordConfigKey),
                UILanguage = GetConfigValue(theUiLanguageConfigKey),
                DataLanguage = GetConfigValue(theDataLanguageConfigKey),
                Project = GetConfigValue(theAnchorProjectConfigKey),
                ProjectCode = GetConfigValue(theDataProjectCodeConfigKey),
                SeasonIds = GetConfigValue(theDataSeasonIdsConfigKey)?.Split(';'),
                ApiPollingInteval = refreshTimeMilliseconds,
                NumberOfPlayersInPitch = numberOfPlayersInPitch,
                NumberOfPlayersInBench = numberOfPlayersInBench,
                UIMode = uiMode,
                Version = GetVersion()
            };
        }

        private string GetVersion()
        {
            // Falls back to "v.Dev" when the assembly version cannot be read.
            var version = "v.Dev";
            try
            {
                version = System.Reflection.Assembly.GetAssembly(this.GetType()).GetName().Version.ToString();
            }
            catch { }
            return version;
        }
        
        /// <summary>
        /// Makes the name unique in the bucket by appending a counter to the original name. With
        /// "Score" and "Score (2)" already present, the graphic becomes "Score (3)". Returns the
        /// graphic's Id after adding it.
        /// </summary>
        public string AddToRundown(Graphic graphic)
        {
            var name = graphic.Name;

            var bucket = m_appContext.GetBucket();
            var i = 2;
            while (bucket.Any(g => g.Name == graphic.Name))
            {
                graphic.Name = $"{name} ({i})";
                i++;
            }
            
            m_appContext.AddToBucket(graphic);
            return graphic.Id;
        }

        /// <summary>
        /// Hands the graphic to the host for playout and returns its Id.
        /// </summary>
        public string SendGfxOnAir(Graphic graphic)
        {
            m_appContext.SendOnAir(graphic);
            return graphic.Id;
        }

        public void AlertInfo(string msg)
        {
            FootballNavigation.InvokeScript("alertInfo", msg);
        }

        public void AlertError(string msg)
        {
            FootballNavigation.InvokeScript("alertError", msg);
        }

        /// <summary>
        /// Shares the static logger owned by FootballNavigation.
        /// </summary>
        internal static Logger Log
        {
            get { return FootballNavigation.Log; }
        }

        /// <summary>
        /// Returns null when the key is absent instead of throwing.
        /// </summary>
        private string GetConfigValue(string key)
        {
            return m_appContext.Config.Get(key)?.Value;
        }
    }
}
