using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Lanrilin.Common.Utilities;
using Lanrilin.Gfx.Anchor.Agent.FileRepository;
using Lanrilin.Gfx.Anchor.Data.Model;
using Lanrilin.Gfx.Anchor.Data.Repository;
using Newtonsoft.Json;

namespace Lanrilin.Gfx.Anchor.Agent
{
    /// <summary>
    /// Copies the active shared and project forms, plus the scripts their active controls
    /// reference, from the remote service into a local store, replacing whatever that store held.
    /// </summary>
    public class Transporter
    {
        IFormRepository destinationForm;
        IScriptRepository destinationScript;

        string project;
        string imageFolder;

        public Transporter(string connectionString, string projectName) : this(connectionString, projectName, null)
        {

        }

        /// <summary>
        /// A non-empty connection string selects the database repositories; null or empty selects
        /// JSON files under the user's application data folder, keyed by project name.
        /// </summary>
        public Transporter(string connectionString, string projectName, string imageFolderPath)
        {
            this.project = projectName;
            this.imageFolder = imageFolderPath;

            if (!String.IsNullOrEmpty(connectionString))
            {
                this.destinationForm = new FormRepository(connectionString);
                this.destinationScript = new ScriptRepository(connectionString);
            }
            else
            {
                this.destinationForm = new FormFileRepository(projectName);
                this.destinationScript = new ScriptFileRepository(projectName);
            }
        }


        /// <summary>
        /// Inizializza i dati indicati in TransporterCOnfig
        /// </summary>
        public async Task Start(bool minimized = true)
        {
            // Collects only the forms that were written, so scripts are fetched just for active
            // forms from both lists.
            List<Form> forms = new List<Form>();
            //Recupero le forms
            var newForms = await WebGet<List<Form>>("public/form/Common");

            //pulisco la destinazione
            await destinationForm.DeleteAllAsync();

            //scrivo le forms
            foreach (var form in newForms)
            {
                // Inactive forms are dropped here, so they are neither stored nor used to pick
                // scripts.
                if (form.IsActive)
                {
                    forms.Add(form);
                    // Forms are inserted one at a time after the delete, so a failure midway
                    // leaves the store partly filled.
                    await destinationForm.InsertAsync(form);
                }
            }

            //Recupero le forms del progetto
            var projectForm = await WebGet<List<Form>>("public/form/" + project);

            //scrivo le forms
            foreach (var form in projectForm)
            {
                if (form.IsActive)
                {
                    // Project forms go into the same store and list as the shared ones; a project
                    // form with the same Id overwrites the shared file in the file store.
                    forms.Add(form);
                    await destinationForm.InsertAsync(form);
                }
            }

            //pulisco la destinazione
            await destinationScript.DeleteAllAsync();


            //per ogni form
            //scarico gli script per ogni controllo
            foreach (var form in forms)
            {
                if (form.Controls != null)
                {
                    //il form ha rappresentazioni grafiche
                    foreach (var control in form.Controls.Where(i => i.IsActive && i.Scripts != null))
                    {
                        //il form è attivo e ha definiti degli script
                        foreach (var script in control.Scripts)
                        {
                            //scarico lo script
                            if (script.ScriptId == null) { continue; }
                            // The minimized flag only switches the route segment between "script"
                            // and "clearscript"; the same ScriptId is used either way.
                            var scriptImage = await WebGet<Script>("public/" + (minimized ? "script" : "clearscript") + "/" + script.ScriptId);

                            // A script shared by several controls is fetched and inserted once per
                            // reference; in the file store each later write overwrites the same Id
                            // file.
                            await destinationScript.InsertAsync(scriptImage);
                        }
                    }
                }
            }

            // The folder is created only when the path is non-empty, passes the URI check and does
            // not exist yet; a path that fails the URI check is silently skipped.
            if (!String.IsNullOrEmpty(imageFolder) && Uri.IsWellFormedUriString(imageFolder, UriKind.RelativeOrAbsolute) && !Directory.Exists(imageFolder))
            {
                Directory.CreateDirectory(imageFolder);
            }
        }

        /// <summary>
        /// Inizializza i dati indicati in TransporterCOnfig
        /// </summary>
        public async Task StartWithStagingOrProd(bool isStaging, bool minimized = true)
        {
            // Selects the route prefix for every request in this run: "staging" when isStaging is
            // true, otherwise "public".
            string controller_val = "public";
            if (isStaging)
            {
                controller_val = "staging";
            }
            else
            {
                controller_val = "public";
            }

            // Same sequence as Start, except every form and script request uses the chosen prefix.
            List<Form> forms = new List<Form>();
            //Recupero le forms
            var newForms = await WebGet<List<Form>>(controller_val + "/form/Common");

            //pulisco la destinazione
            await destinationForm.DeleteAllAsync();

            //scrivo le forms
            foreach (var form in newForms)
            {
                if (form.IsActive)
                {
                    forms.Add(form);
                    await destinationForm.InsertAsync(form);
                }
            }

            //Recupero le forms del progetto
            var projectForm = await WebGet<List<Form>>(controller_val + "/form/" + project);

            //scrivo le forms
            foreach (var form in projectForm)
            {
                if (form.IsActive)
                {
                    forms.Add(form);
                    await destinationForm.InsertAsync(form);
                }
            }

            //pulisco la destinazione
            await destinationScript.DeleteAllAsync();


            //per ogni form
            //scarico gli script per ogni controllo
            foreach (var form in forms)
            {
                if (form.Controls != null)
                {
                    //il form ha rappresentazioni grafiche
                    foreach (var control in form.Controls.Where(i => i.IsActive && i.Scripts != null))
                    {
                        //il form è attivo e ha definiti degli script
                        foreach (var script in control.Scripts)
                        {
                            //scarico lo script
                            if (script.ScriptId == null) { continue; }
                            // Both branches differ only in the prefix, matching controller_val.
                            if (isStaging)
                            {
                                var scriptImage = await WebGet<Script>("staging/" + (minimized ? "script" : "clearscript") + "/" + script.ScriptId);
                                await destinationScript.InsertAsync(scriptImage);
                            }
                            else
                            {
                                var scriptImage = await WebGet<Script>("public/" + (minimized ? "script" : "clearscript") + "/" + script.ScriptId);
                                await destinationScript.InsertAsync(scriptImage);
                            }
                        }
                    }
                }
            }

            if (!String.IsNullOrEmpty(imageFolder) && Uri.IsWellFormedUriString(imageFolder, UriKind.RelativeOrAbsolute) && !Directory.Exists(imageFolder))
            {
                Directory.CreateDirectory(imageFolder);
            }
        }


        /// <summary>
        /// Builds a fresh client per call and prefixes the service base address (app setting
        /// AnchorServiceUrl), so url must be a relative route without a leading slash.
        /// </summary>
        private async Task<T> WebGet<T>(string url)
        {
            url = AppSettings.Get("AnchorServiceUrl", "https://graphics-service.example:61111/") + url;
            using (var httpClient = new HttpClient())
            {
                // A non-success status code throws before the body is read.
                var response = await httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();
                var stream = await response.Content.ReadAsStreamAsync();
                var streamText = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                // An empty or "null" body yields default(T), which is rejected with an exception.
                var result = JsonConvert.DeserializeObject<T>(streamText);
                if (result == null)
                {
                    throw new InvalidDataException("Empty response from " + url);
                }
                return result;
            }
        }
    }
}
