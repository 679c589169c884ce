/*
 * Holds the loaded application configuration: plugin definitions, parameters, services,
 * threadings, collections and shared sockets, alongside static XML sources and static
 * configuration objects. An instance starts with empty collections. Initialize passes it and the
 * two XML strings to Initializer.Load to fill it, marks Settings as loaded, and asks Initializer
 * to set up dependencies; Release unloads it and clears the flag. Lookups then go through
 * GetServiceConfiguration, which matches regex keys against scope and subject, and
 * GetSharedSocketId, which matches subjects by substring. Settings.IsLoaded is the shared state
 * that ties construction, loading and the Settings setters together.
 */
namespace Lanrilin.Framework.ISC.Core.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Lanrilin.Framework.Configuration;
    using Lanrilin.Framework.ISC.Data.Collections;
    using Lanrilin.Framework.ISC.Messaging;
    using Lanrilin.Framework.ISC.Messaging.Runtime;
    using Lanrilin.Framework.ISC.Core.Threading;

    public class Application
    {
        /// <summary>
        /// Describes one plugin. Create resolves its assembly path, and Factory stays null until
        /// something assigns it, which is what IsLoaded reports.
        /// </summary>
        public class PluginConfiguration
        {
            internal string Type;
            internal string Name;
            internal string AssemblyName;
            internal string ProviderClass;
            internal object Factory;
            internal bool IsLoaded { get { return Factory != null; } }
            internal GenericConfiguration Configuration { get; set; }

            /// <summary>
            /// Relative assembly names are placed under Settings.Directory, while rooted paths are
            /// kept as given. For example, with Directory "/opt/app" on a platform whose separator
            /// is '/', "Plugin.dll" becomes "/opt/app/Plugin.dll" and "/lib/Plugin.dll" stays
            /// unchanged.
            /// </summary>
            public static PluginConfiguration Create(string type, string name, string assembly, string providerClass, GenericConfiguration configuration)
            {
                return new PluginConfiguration()
                {
                    Name = name,
                    Type = type,
                    AssemblyName = System.IO.Path.IsPathRooted(assembly) ? assembly : Settings.Directory + System.IO.Path.DirectorySeparatorChar + assembly,
                    ProviderClass = providerClass,
                    Configuration = configuration
                };
            }
        }

        /// <summary>
        /// These XML texts are read only when Initialize hands them to Initializer.Load, so they
        /// need to be assigned before that call. Being static, they are shared by every Application
        /// instance.
        /// </summary>
        public static string libConfigXML;
        public static string appConfigXML;

        [Obsolete("To be removed", true)]
        public static XMLReader LibConfig { get; internal set; }

        [Obsolete("To be removed", true)]
        public static XMLReader AppConfig { get; internal set; }
        
        public Dictionary<string, Dictionary<string, PluginConfiguration>> Plugins { get; internal set; }
        public Dictionary<string, string> Parameters { get; internal set; }
        public List<string> Definitions { get; internal set; }
        public Dictionary<string, int> ThreadingModel { get; internal set; }
        public List<string> Monitors { get; internal set; }
        public List<string> NoDiscardServices { get; internal set; }
        
        public static GenericConfiguration ApplicationConfiguration { get; internal set; }

        public static GenericConfiguration FrameworkConfiguration { get; internal set; }


        public Dictionary<string, CollectionInformation> Collections { get; internal set; }
        public Dictionary<string, ServiceInformation> Services { get; internal set; }
        
        /// <summary>
        /// Keyed by regular-expression patterns, which GetServiceConfiguration matches against
        /// "scope/subject".
        /// </summary>
        public Dictionary<string, ServiceConfiguration> InnerServices { get; internal set; }
        
        public Dictionary<string, ThreadingInformation> Threadings { get; internal set; }
        public List<SharedSocket> SharedSockets { get; internal set; }

        public class ServiceConfiguration
        {
            public string Family { get; set; }
            public EndpointAddress[] Endpoints { get; set; }
        }

        public class SharedSocket {

            public string Subject { get; set; }
            public string ShareId { get; set; }
        }

        private object syncObj = new object();

        /// <summary>
        /// Collections are created only while Settings.IsLoaded is false; if an application is
        /// already loaded, every collection property of the new instance stays null.
        /// </summary>
        internal Application()
        {
            lock (syncObj)
            {
                if (!Settings.IsLoaded)
                {
                    Plugins = new Dictionary<string, Dictionary<string, PluginConfiguration>>();
                    Parameters = new Dictionary<string, string>();
                    Definitions = new List<string>();
                    ThreadingModel = new Dictionary<string, int>();
                    Monitors = new List<string>();
                    NoDiscardServices = new List<string>();
                    Collections = new Dictionary<string, CollectionInformation>();
                    Services = new Dictionary<string, ServiceInformation>();
                    InnerServices = new Dictionary<string, ServiceConfiguration>();
                    Threadings = new Dictionary<string, ThreadingInformation>();
                    SharedSockets = new List<SharedSocket>();
                }
            }
        }

        /// <summary>
        /// Order matters here. Load fills this instance, IsLoaded is then set so the Settings
        /// setters reject further changes, and only after that are dependencies initialized. The
        /// lock is on this instance's syncObj, so it serializes Initialize and Release on the same
        /// instance.
        /// </summary>
        public void Initialize()
        {
            lock (syncObj)
            {
                // Load the application
                Initializer.Load(this, libConfigXML, appConfigXML);

                Settings.IsLoaded = true;

                // Initialize all dependencies
                Initializer.Initialize(this);
            }
        }

        /// <summary>
        /// Clearing IsLoaded after unloading makes the Settings setters writable again and lets a
        /// newly constructed Application create its collections.
        /// </summary>
        internal void Release()
        {
            lock (syncObj)
            {
                Initializer.Unload(this);
                Settings.IsLoaded = false;
            }
        }

        /// <summary>
        /// Returns a fresh object on each call. The first InnerServices entry, in dictionary order,
        /// whose key pattern matches "scope/subject" supplies Family and Endpoints; with no match,
        /// both start null. Given overrideEndpoints replace the endpoints, null endpoints fall back
        /// to MessagingFactory.DefaultEndpoints, and a non-empty overrideFamily replaces Family.
        /// For example, scope "Orders" and subject "Create" give "Orders/Create". A key "^Orders/"
        /// matches that, and because IsMatch is unanchored, so would a key "Create".
        /// </summary>
        public ServiceConfiguration GetServiceConfiguration(string scope, string subject, string overrideFamily, EndpointAddress[] overrideEndpoints)
        {
            var result = default(ServiceConfiguration);

            var configs = 
                from kvp in InnerServices 
                where System.Text.RegularExpressions.Regex.IsMatch(scope + "/" + subject, kvp.Key) 
                select kvp.Value;

            if(configs.ToArray().Length>0)
                result = new ServiceConfiguration { Family = configs.First().Family, Endpoints = configs.First().Endpoints };

            if (result == null)
                result = new ServiceConfiguration();

            // Overrides are applied to a copy of the matching entry, so later calls that match
            // the same entry are not affected.
            if (overrideEndpoints != null)
                result.Endpoints = overrideEndpoints;

            if (result.Endpoints == null)
                result.Endpoints = MessagingFactory.DefaultEndpoints;

            if (!string.IsNullOrEmpty(overrideFamily))
                result.Family = overrideFamily;

            return result;
        }

        /// <summary>
        /// Returns the ShareId of the first SharedSockets entry whose Subject occurs anywhere in
        /// serviceData, or an empty string when none does. For example, serviceData "svc.Orders.v1"
        /// matches Subject "Orders".
        /// </summary>
        public string GetSharedSocketId(string serviceData)
        {
            var sockets =
                from el in SharedSockets where serviceData.Contains(el.Subject) select el;
            var id = sockets.FirstOrDefault();
            if (id == null)
                return "";
            return id.ShareId;
        }
    }
}
