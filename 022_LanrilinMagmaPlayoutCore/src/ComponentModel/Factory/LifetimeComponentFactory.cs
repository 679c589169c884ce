/*
 * Extends the component factory with assembly scanning and a per-type singleton cache.
 * RegisterAssembly scans an assembly once, and only if the assembly opts in with
 * AutoRegisterComponentsAttribute; it registers marked classes that don't ask for explicit
 * registration. It can be fed already-loaded assemblies, assemblies loaded by name, or every later
 * load through the AppDomain event. DiscoverSingletons creates one instance per component type
 * implementing a contract and caches it under all of its interfaces and base classes, so
 * RegisterSingleton and discovery share one store. Dispose unhooks the load event and disposes the
 * cached singletons that implement IDisposable.
 */
using Lanrilin.Framework.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Lanrilin.Magma.Playout.Core.ComponentModel.Factory
{
    public class LifetimeComponentFactory : ComponentFactory, IDisposable
    {
        #region  Fields

        /// <summary>
        /// Full names of assemblies already handled; an assembly without the opt-in attribute is
        /// recorded too, so it is never scanned again.
        /// </summary>
        private HashSet<string> m_AllRegisteredAssembly = new HashSet<string>();
        private object m_AllRegisteredAssembly_Lock = new object();

        /// <summary>
        /// Concrete types already cached, so each type gets at most one instance.
        /// </summary>
        private HashSet<Type> m_RegisteredSingletons = new HashSet<Type>();
        /// <summary>
        /// Contract types for which discovery has already run.
        /// </summary>
        private HashSet<Type> m_DiscoveredSingletonSets = new HashSet<Type>();
        /// <summary>
        /// Every cached instance, listed under each of its interfaces and each class of its base
        /// chain.
        /// </summary>
        private Dictionary<Type, List<object>> m_Singletons = new Dictionary<Type, List<object>>();
        private object m_DiscoveredComponentsLock = new object();

        #endregion

        #region  C-Tor

        public LifetimeComponentFactory()
        {

        }

        #endregion

        #region  Propeties

        private static Logger Log
        {
            get { return Logger.Get("Core"); }
        }

        #endregion

        #region  Public Methods

        /// <summary>
        /// GetCallingAssembly gives the assembly of the code that called this method.
        /// </summary>
        public void RegisterThisAssembly()
        {
            RegisterAssembly(Assembly.GetCallingAssembly());
        }

        public void RegisterAssembly(Assembly asm)
        {
            lock (m_AllRegisteredAssembly_Lock)
                if (!m_AllRegisteredAssembly.Add(asm.FullName))
                    return;

            // Without the attribute, or with it set to false, none of the assembly's types are
            // registered.
            var arc = asm.GetCustomAttributes(typeof(AutoRegisterComponentsAttribute), false).OfType<AutoRegisterComponentsAttribute>().FirstOrDefault();
            if (arc != null && arc.AutoRegister)
            {
                Type[] types = null;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException rtle)
                {
                    // When some types fail to load, the ones that did load are still scanned; the
                    // failed entries are null and are filtered out below.
                    types = rtle.Types;
                }
                var loadedTypes = types.Where(t => t != null);
                foreach (var t in loadedTypes)
                    try
                    {
                        var ca = t.GetCustomAttributes(typeof(ComponentAttribute), false).OfType<ComponentAttribute>().FirstOrDefault();
                        if (ca != null && !ca.ExplicitRegistration)
                        {
                            Log.WriteDebug("Registering component {0} on {1}", ca.Id ?? t.Name, t.FullName);
                            RegisterType(t);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing type is logged and skipped so the rest of the assembly still
                        // registers.
                        Log.WriteWarning("RegisterAssembly [{0}], exception:\n{1}", asm.FullName, e);
                    }
            }
        }


        /// <summary>
        /// Every assembly loaded into the AppDomain after this call is passed to RegisterAssembly;
        /// Dispose removes the handler.
        /// </summary>
        public void RegisterFutureAssemblies()
        {
            AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
        }


        public void RegisterAllAssemblies()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                RegisterAssembly(asm);
        }

        public void LoadAssembly(string dllFileName)
        {
            try
            {
                var asm = System.Reflection.Assembly.Load(dllFileName);
                Log.WriteDebug("LoadAssembly loading [{0}]", asm.FullName);
                this.RegisterAssembly(asm);
            }
            catch (Exception e)
            {
                string msg = $"LoadAssembly [{dllFileName}] exception:\n{e}";
                Log.WriteWarning(msg);

                // A load failure is logged and shown in a modal dialog but not rethrown, so
                // startup continues without that assembly.
                MessageBox.Show(
                    $"ERROR: Plugin {dllFileName} is NOT loaded. Magma Playout will start without it, please check the below error." + Environment.NewLine + msg,
                    "Error loading plugin " + dllFileName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void LoadAssemblies(IEnumerable<string> assemblies)
        {
            foreach (var asm in assemblies)
                LoadAssembly(asm);
        }

        public void RegisterSingleton<T>(T o) where T : class
        {
            lock (m_DiscoveredComponentsLock)
            {
                // Cached under the object's runtime type, so it is also returned by
                // DiscoverSingletons for any of its interfaces or base classes.
                RegisterSingleton(o.GetType(), () => o);
            }
        }

        /// <summary>
        /// On the first call for T, each registered component type implementing T is created with
        /// no resolver and cached; later calls only return the cache. A type already cached, for
        /// example through RegisterSingleton, is not created again.
        /// </summary>
        public IEnumerable<T> DiscoverSingletons<T>() where T : class
        {
            lock (m_DiscoveredComponentsLock)
            {
                var key = typeof(T);
                
                // discover singletons implementing T and register them
                if (m_DiscoveredSingletonSets.Add(key))
                    foreach (var singleton in GetAllComponentsTypesImplementingType<T>())
                        RegisterSingleton(singleton.Item2, () => CreateComponent(singleton.Item1));

                // return requested
                List<object> objs;
                if (!m_Singletons.TryGetValue(key, out objs))
                    objs = new List<object>();
                return objs.OfType<T>();
            }
        }

        #endregion
        #region  IDisposable Implementation

        public void Dispose()
        {
            AppDomain.CurrentDomain.AssemblyLoad -= CurrentDomain_AssemblyLoad;
            if (m_Singletons.Count > 0)
            {
                List<object> disposables = null;
                try
                {
                    // Singletons are disposed in the order they were cached; an exception is
                    // logged and not rethrown.
                    disposables = m_Singletons[typeof(IDisposable)];
                    foreach (var disposable in disposables)
                        (disposable as IDisposable).Dispose();
                    disposables.Clear();
                }
                catch (Exception e)
                {
                    Log.WriteWarning("LifetimeComponentFactory.Dispose exception:\n{0}", e);
                }
            }
        }

        #endregion

        #region  Private Methods

        private void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            RegisterAssembly(args.LoadedAssembly);
        }

        private void RegisterSingleton(Type objType, Func<object> objGetter)
        {
            // The getter runs only for a type not yet cached, so a discovery never builds a second
            // instance.
            if (m_RegisteredSingletons.Add(objType))
            {
                var obj = objGetter();
                foreach (var interfaceType in objType.GetInterfaces())
                    RegisterSingletonType(interfaceType, obj);
                for (var type = objType; type != null; type = type.BaseType)
                    RegisterSingletonType(type, obj);
            }
        }

        private void RegisterSingletonType(Type t, object o)
        {
            if (!m_Singletons.ContainsKey(t))
                m_Singletons.Add(t, new List<object> { o });
            else
                m_Singletons[t].Add(o);
        }
        #endregion
    }
}
