/*
 * Resolves plug-in factories from the application's plug-in configuration, a two-level table keyed
 * by lowercase type and name. GetFactory takes a lock, runs EnsureLoad and returns the factory
 * stored on the plug-in entry. EnsureLoad loads the assembly, finds the provider class and stores
 * the result of its static GetFactoryObject method. TryGetFactory turns any failure into false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Lanrilin.Framework.ISC.Core.Configuration;
using static Lanrilin.Framework.ISC.Core.Configuration.Application;

namespace Lanrilin.Framework.ISC.Core.Loaders
{
    /// <summary>
    /// Class in charge to load DLLs
    /// </summary>
    internal static class PluginLoader
    {
        /// <summary>
        /// Serializes all loads, so no two plug-in loads run at the same time.
        /// </summary>
        private static object syncObj = new object();

        // chiedo gli check sugli ingressi
        internal static string[] GetProvidersNames(string providerType)
        {
            List<string> names = new List<string>();
            // Lowercased because configuration keys are looked up in lower case; an unknown type
            // yields an empty array, and a null type throws.
            providerType = providerType.ToLower();
            if (ISCContext.Application.Plugins.ContainsKey(providerType))
            {
                foreach (string name in ISCContext.Application.Plugins[providerType].Keys) names.Add(name);
            }
            return names.ToArray();
        }

        private static void EnsureLoad(string providerType, string providerName)
        {
            try
            {
                // CHECK DI ARGOMENTI
                if (!ISCContext.Application.Plugins.ContainsKey(providerType.ToLower()))
                    throw new PluginLoadException("Invalid plug-in type {0}. Is it in the configuration directory or in the configuration file?", new[] { providerType });

                if (!ISCContext.Application.Plugins[providerType.ToLower()].ContainsKey(providerName.ToLower()))
                    throw new PluginLoadException("Invalid plug-in name {0}. Is it in the configuration directory or in the configuration file?", new[] { providerName });

                PluginConfiguration plugin = ISCContext.Application.Plugins[providerType.ToLower()][providerName.ToLower()];
                // Entries already loaded keep their factory and skip the reflection below.
                if (plugin.IsLoaded) return;

                // May be null when dynamic loading is off; TypeLoader then looks the class up by
                // name.
                Assembly assembly = AssemblyLoader.Load(plugin.AssemblyName);
                Type theType = TypeLoader.Load(assembly, plugin);
                if (theType == null) throw new EntryPointNotFoundException(String.Format("Class {0} not found", plugin.ProviderClass));
                MethodInfo method = theType.GetMethod("GetFactoryObject");
                if (method == null) throw new NotImplementedException(String.Format("Method {0} in class {1} not found", "GetFactoryObject", plugin.ProviderClass));

                // A null target with InvokeMethod calls the static method; type and name are
                // passed with the caller's casing, not lowercased.
                plugin.Factory = theType.InvokeMember("GetFactoryObject",
                    BindingFlags.InvokeMethod, null, null,
                    new Object[] { providerType, providerName, plugin.Configuration });
            }
            catch (Exception exs)
            {
                // Every failure, including the argument errors above, reaches the caller wrapped
                // in a PluginLoadException naming type and name.
                throw new PluginLoadException("Unable to load plug-in {0}.{1}", exs, new[] { providerType, providerName });
            }
        }

        /// <summary>
        /// Returns the former factory of the plug-in (a singleton instance)
        /// </summary>
        /// <param name="providerType">Plug-in type</param>
        /// <param name="providerName">Plug-in name</param>
        /// <returns>The factory object (singleton) or null</returns>
        public static Object GetFactory(string providerType, string providerName)
        {
            if (providerType == null) throw new ArgumentNullException("providerType");
            if (providerName == null) throw new ArgumentNullException("providerName");
            lock (syncObj)
            {
                EnsureLoad(providerType, providerName);
                // The Factory is whatever GetFactoryObject returned, so it can be null.
                return ISCContext.Application.Plugins[providerType.ToLower()][providerName.ToLower()].Factory;
            }
        }

        internal static bool TryGetFactory(string providerType, string providerName, out object provider)
        {
            try
            {
                provider = GetFactory(providerType, providerName);
                return true;
            }
            catch (Exception)
            {
                // Any failure, even a null argument, gives false with a null provider.
                provider = null;
                return false;
            }
        }
    }
}
