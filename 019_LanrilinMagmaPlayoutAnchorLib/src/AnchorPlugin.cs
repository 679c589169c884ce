/*
 * Builds script commands for the Anchor graphics service, exchanges them over a WebSocket, and
 * checks local transform scripts. OnStartup has to run first: it opens the connection only when
 * AnchorLib/Enabled is "true". Until then wsClient is null and every send is skipped without
 * notice. SendCommandToAnchor finds a template's script by walking up from the
 * MagmaFootball\{engine}-{transform}\{project} folder, adds any configured extension scripts,
 * wraps the command as JSON in a GfxMessage and sends it. Incoming Execute messages go the other
 * way: their scripts are written into the JS folder of each enabled graphic server, but only to
 * paths inside that folder.
 */
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Lanrilin.OnStage.Graphics.DataPairing.Common;
using System.Windows.Input;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Lanrilin.OnStage.Graphics.Transformer;
using System.Diagnostics;
using Newtonsoft.Json;
using WebSocketSharp;
using System;

namespace Lanrilin.Magma.Playout.AnchorLib
{
    /// <summary>
    /// Anchor Plugin controller
    /// </summary>
    [Component]
    public class AnchorPlugin : IPlugin
    {
        #region internal fields
        /// <summary>
        /// Only OpenAnchorConnection sets this; it stays null when Anchor is disabled, and then
        /// SendMessageToAnchor does nothing.
        /// </summary>
        internal WebSocketClient wsClient = null;
        #endregion internal fields

        #region private fields
        private IApplicationContext m_AppContext = null;
        #endregion private fields

        #region internal const
        /// <summary>
        /// Root of every project folder path built here; it is relative, so it resolves against the
        /// process working directory.
        /// </summary>
        internal const string DIR_BASE = "MagmaFootball";
        #endregion internal const


        #region ctor 
        public AnchorPlugin(IApplicationContext appContext)
        {
            m_AppContext = appContext;
            m_AppContext.ApplicationEvent += AppContextApplicationEvent;
        }
        #endregion

        #region public methods
        public void OnStartup()
        {
            OpenAnchorConnection();
        }

        public void SendMessageToAnchor(GfxMessage gfxMessage)
        {
            wsClient?.SendMessage(gfxMessage);
        }

        // Apre la pagina web di Anchor nel browser di default impostato nel sistema operativo
        public void OpenAnchorExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Url and Workspace are joined with no separator, so the configured Url must already
            // end with whatever the address needs before the workspace.
            string url = m_AppContext.Config.Get("AnchorLib/Url").Value;
            string workspace = m_AppContext.Config.Get("AnchorLib/Workspace").Value;
            System.Diagnostics.Process.Start(url + workspace);
        }

        // Invia comando ad Anchor
        public void SendCommandToAnchor(string[] command, Graphic graphic, string lang, GraphicServer.EngineType engine, Dictionary<string, object> additionalParameters = null, TransformTypes trnType = TransformTypes.JS)
        {
            string gfxProject = m_AppContext.Config.Get("MagmaFootball/gfxProject").Value;

            // Only command[1] is sent, as the data content, so the array needs at least two
            // entries.
            GfxData content = new GfxData()
            {
                Name = "Default",
                Content = command[1]
            };

            // Calcolo filename
            string filename = graphic.TemplateId + "." + trnType.ToString().ToLower();
            // GetCommandFullPath returns null when the script is in neither the project folder nor
            // any parent below the root; File.ReadAllText then throws and no message is sent.
            string scriptContent = File.ReadAllText(GetCommandFullPath(gfxProject, engine, graphic.TemplateId, trnType));
            // Creo scripts
            GfxScript script = new GfxScript()
            {
                FileName = filename,
                Content = scriptContent
            };

            // Creo comando
            GfxCommand gfxCommand = new GfxCommand()
            {
                Id = graphic.TemplateId,
                MainScript = filename,
                Parameters = string.Join(" ", (additionalParameters ?? new Dictionary<string, object>()).Select(x => x.Key + "='" + Convert.ToString(x.Value, System.Globalization.CultureInfo.InvariantCulture) + "'").ToArray())
            };

            // Parameters was built above as space-separated key='value' pairs in invariant
            // culture: {speed=1.5, side="home"} gives speed='1.5' side='home', and a null
            // dictionary gives an empty string.
            gfxCommand.Scripts.Add(script);
            gfxCommand.Data.Add(content);

            // Controllo se ci sono delle extension
            Dictionary<string, string> extensions = m_AppContext.Config.Get("MagmaFootball/transform/engine").Value.Split(';').ToDictionary(s => s.Split('=')[0], s => s.Split('=')[1], StringComparer.InvariantCultureIgnoreCase);

            // The engine setting is read as ;-separated key=value pairs with case-insensitive
            // keys; "a=1;extensionFiles={gfxProject}\x.js,{gfxProject}\y.js" yields two extension
            // files. A pair without '=' or a repeated key makes the dictionary build throw.
            if (extensions.ContainsKey("extensionFiles"))
            {
                // Same layout as GetGfxProjectDir, so extension files are read from the same
                // project folder as the main script.
                string gfxProjectDir = DIR_BASE + "\\" + engine.ToString() + "-" + trnType.ToString() + "\\" + gfxProject;

                foreach (string file in extensions["extensionFiles"].Split(','))
                {
                    // The placeholder is dropped for the name Anchor receives and replaced by the
                    // local folder for reading: "{gfxProject}\x.js" is read from
                    // MagmaFootball\E-JS\P\x.js.
                    string filenameExt = file.Replace("{gfxProject}", "").Trim();
                    string fullPathFile = file.Replace("{gfxProject}", gfxProjectDir).Trim();

                    GfxScript extensionScript = new GfxScript()
                    {
                        FileName = filenameExt,
                        Content = File.ReadAllText(fullPathFile)
                    };
                    gfxCommand.Scripts.Add(extensionScript);
                }
            }

            // Creo messaggio
            GfxMessage gfxMessage = new GfxMessage()
            {
                Type = GfxMessageType.Command,
                Content = JsonConvert.SerializeObject(gfxCommand),
                MessageTimeUTC = DateTime.Now,
                Workspace = m_AppContext.Config.Get("AnchorLib/Workspace").Value
            };

            // Invio messaggio
            SendMessageToAnchor(gfxMessage);
        }

        // Inizializza il transform in base ai motori grafici
        // In base alla direcory e al transform la plugin valida tutti i template
        public void LoadTransform(List<GraphicServer.EngineType> engineList)
        {
            string transformType = m_AppContext.Config.Get("MagmaFootball/transform/type").Value;
            string transformEngine = m_AppContext.Config.Get("MagmaFootball/transform/engine").Value;

            // Validation runs only for non-xslt transforms and only for the first engine in the
            // list; an empty list does nothing.
            if (transformType != "xslt" && engineList.Count > 0)
            {
                string gfxProjectName = m_AppContext.Config.Get("MagmaFootball/gfxProject").Value;
                string engineName = engineList[0].ToString();
                string gfxProjectDir = DIR_BASE + "\\" + engineName + "-" + transformType + "\\" + gfxProjectName;

                //Sostituisco il placeholder con il path corretto
                transformEngine = transformEngine.Replace("{gfxProject}", gfxProjectDir);

                // Only files directly in the project folder are checked, not those in subfolders.
                string[] scripts = Directory.GetFiles(gfxProjectDir);

                GraphicsTransformerFactory factory = new GraphicsTransformerFactory(null, transformEngine);
                List<string> msg = new List<string>();
                foreach (var item in scripts)
                {

                    IGraphicsTransformer transformer = factory.CreateGraphicsTransformer(item, null);
                    // Load problems are read from TransformerException, so each file gets either
                    // an OK line or its error text in the single summary box.
                    if (transformer.TransformerException == null)
                    {
                        msg.Add(string.Format("{0} - OK", item));
                    }
                    else
                    {
                        msg.Add(string.Format("{0} - {1}\n", item, transformer.TransformerException.Message));
                    }

                }
                MessageBox.Show(msg.Aggregate((i, j) => i + "\n" + j));
                msg = null;
                // MessageBox.Show blocks, so the factory is disposed only after the user closes
                // the summary.
                factory.Dispose();
            }
        }
        #endregion public methods

        #region private methods
        // Metodo che ricevi il nome del converted-xml e il server grafico e restituisce il path del file di comando
        private static string GetCommandFullPath(string gfxProject, GraphicServer.EngineType engine, string templateName, TransformTypes trnType = TransformTypes.XSL)
        {
            // A null template yields null, which the caller passes on to File.ReadAllText.
            if (templateName == null)
                return null;

            // The extension is lower-cased while folder names keep the enum's own casing: template
            // "Score" with JS gives "Score.js" under an "E-JS" folder.
            string filename = templateName + "." + trnType.ToString().ToLower();

            return GetCommandPath(gfxProject, engine, filename, trnType);
        }

        // Metodo che ricevi il nome del file e il server grafico e restituisce il path del file di comando
        private static string GetCommandPath(string gfxProject, GraphicServer.EngineType engine, string filename, TransformTypes trnType = TransformTypes.XSL)
        {
            string startPath;
            string endPath;

            // A rooted project is searched up to its drive root; a relative one up to DIR_BASE.
            // Neither stop folder is itself checked.
            if (Path.IsPathRooted(gfxProject))
            {
                startPath = gfxProject;
                endPath = Path.GetPathRoot(startPath);
            }
            else
            {
                startPath = DIR_BASE + @"\" + engine.ToString() + "-" + trnType.ToString() + @"\" + gfxProject;
                endPath = DIR_BASE;
            }

            // Se finisce con \ lo tolgo per evitare problemi nella risalita delle cartelle
            if (startPath.EndsWith(@"\"))
            {
                // The trailing separator is removed so that the comparison with endPath matches
                // and GetDirectoryName steps up one real folder each time.
                startPath = startPath.Substring(0, startPath.Length - 1);
            }

            // Relative "P" with engine E and JS checks MagmaFootball\E-JS\P\file, then
            // MagmaFootball\E-JS\file, and stops when the path reaches MagmaFootball.
            while (startPath != endPath)
            {
                // Creo path scanfigurazione/file.erb
                string checkPath = Path.Combine(startPath, filename);

                // Controllo l'esistenza del file
                if (File.Exists(checkPath))
                {
                    return checkPath;
                }

                startPath = Path.GetDirectoryName(startPath);
            }

            // Se il file non esiste ritorno null
            return null;
        }
        
        private void AppContextApplicationEvent(object sender, ApplicationEventArgs e)
        {
            
        }

        private void MessageReceived(object sender, MessageEventArgs e)
        {
            try
            {
                // Parse failures are rethrown to whoever raised the socket's message event.
                GfxMessage message = JsonConvert.DeserializeObject<GfxMessage>(e.Data);

                string info = message.MessageTimeUTC.ToString() + " - " + message.Type.ToString();
                // Only Execute changes anything: its scripts are saved to disk. Success and Error
                // only read the session, and other message types are ignored.
                switch (message.Type)
                {
                    case GfxMessageType.Success:
                        GfxMessageContentResponse recSuccess = JsonConvert.DeserializeObject<GfxMessageContentResponse>(message.Content);
                        string successMessage = String.Format("Success \nWorkspace = {0} \nSession = {1}", message.Workspace, recSuccess.Session);
                        break;

                    case GfxMessageType.Error:
                        GfxMessageContentResponse recError = JsonConvert.DeserializeObject<GfxMessageContentResponse>(message.Content);
                        string errorMessage = String.Format("Error \nWorkspace = {0} \nSession = {1}", message.Workspace, recError.Session);
                        break;

                    case GfxMessageType.Execute:
                        GfxCommand recExe = JsonConvert.DeserializeObject<GfxCommand>(message.Content);
                        this.SaveCommandScript(recExe);
                        break;
                }

            }
            catch (Exception)
            {

                throw;
            }
        }

        private void OpenAnchorConnection()
        {
            // The comparison is exact and case-sensitive, so "True" leaves the connection closed.
            if (m_AppContext.Config.Get("AnchorLib/Enabled").Value == "true")
            {
                wsClient = new WebSocketClient();
                string anchorWs = m_AppContext.Config.Get("AnchorLib/Connection").Value;
                string workspace = m_AppContext.Config.Get("AnchorLib/Workspace").Value;

                // The handler must be attached before Connect, because WebSocketClient passes its
                // current subscribers to the socket during Connect.
                wsClient.OnMessageReceived += MessageReceived;
                wsClient.Connect(anchorWs, workspace);
            }
        }
        #endregion private methods

        #region internal methods
        public static string GetGfxProjectDir(string gfxProject, GraphicServer.EngineType engine, TransformTypes trnType = TransformTypes.XSL)
        {
            // Engine E, JS and project P give MagmaFootball\E-JS\P.
            return string.Format(@"{0}\{1}-{2}\{3}", DIR_BASE, engine.ToString(), trnType.ToString(), gfxProject);
        }

        private string ConcatFilePath(string gfxProjectDir, string fileName)
        {
            // Both parts are normalised to backslashes and joined with exactly one separator:
            // "dir" and "sub/a.js" give "dir\sub\a.js".
            gfxProjectDir = gfxProjectDir.Replace(@"/", @"\");
            if (!gfxProjectDir.EndsWith(@"\"))
            {
                gfxProjectDir += @"\";
            }
            fileName = fileName.Replace(@"/", @"\");
            return gfxProjectDir + fileName;
        }

        private static bool IsPathInsideDir(string dir, string path)
        {
            // The trailing separator stops a sibling folder with the same prefix, such as "...\P2"
            // for "...\P", from passing. GetFullPath resolves ".." first, so a name that climbs
            // out fails the check.
            string fullDir = Path.GetFullPath(dir).TrimEnd('\\') + @"\";
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullDir, StringComparison.OrdinalIgnoreCase);
        }

        private void SaveCommandScript(GfxCommand gfxCommand)
        {
            string gfxProject = m_AppContext.Config.Get("MagmaFootball/gfxProject").Value;

            // Each enabled server gets a copy in its own engine's JS folder; servers sharing an
            // engine write the same files again.
            foreach (GraphicServer gs in m_AppContext.GetGraphicServers().Where(gs => gs.Enabled))
            {
                string jsScriptsDir = GetGfxProjectDir(gfxProject, gs.Engine, TransformTypes.JS);
                jsScriptsDir = jsScriptsDir.Replace(@"/", @"\");

                foreach (GfxScript script in gfxCommand.Scripts)
                {
                    try
                    {
                        string scriptPath = ConcatFilePath(jsScriptsDir, script.FileName);
                        // A script whose name resolves outside the JS folder is skipped and not
                        // written.
                        if (!IsPathInsideDir(jsScriptsDir, scriptPath))
                        {
                            continue;
                        }
                        File.WriteAllText(scriptPath, script.Content);
                    }
                    catch (Exception)
                    {

                        // A failing write skips only that script; the rest are still saved.
                        continue;
                    }
                    
                }
            }
        }
        #endregion internal methods
    }
}
