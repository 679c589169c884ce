/*
 * Keeps a registry of classes marked with ComponentAttribute and builds instances of them on
 * request. RegisterType stores each class under a unique id and also indexes it under every
 * interface it implements and every class in its base chain, so lookups by contract use that
 * index. CreateComponent finds the registration by id, fills the constructor arguments, then sets
 * the injected properties and fields. Each injected value is taken, in order, from the resolver
 * passed to the call, then DefaultParameterResolver, then the member's declared default. One lock
 * guards both registry dictionaries.
 */
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Playout.Core.ComponentModel.Factory.Internals;
using Lanrilin.Magma.Playout.Core.ComponentModel.Resolvers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilin.Magma.Playout.Core.ComponentModel.Factory
{
    public class ComponentFactory
    {
        #region  Fields

        /// <summary>
        /// Maps each component id to its registration; an id holds at most one registration at a
        /// time.
        /// </summary>
        private Dictionary<string, ComponentData>               m_RegisteredTypes = new Dictionary<string, ComponentData>();
        /// <summary>
        /// Maps a type to every registration whose class is that type, derives from it or
        /// implements it; a registration appears in many lists at once.
        /// </summary>
        private Dictionary<Type, List<ComponentData>>           m_RegisteredTypesByType = new Dictionary<Type, List<ComponentData>>();
        private object                                          m_RegisteredTypesLock = new object();

        #endregion

        #region  Propeties

        private static Logger Log
        {
            get { return Logger.Get("Core"); }
        }

        #endregion

        #region  Public Methods

        public IEnumerable<string> GetAllComponentsImplementingType<T>()
        {
            return GetAllComponentsImplementingType(typeof(T));
        }
        /// <summary>
        /// Returns the ids indexed under t, or an empty sequence when no registered class derives
        /// from or implements t.
        /// </summary>
        public IEnumerable<string> GetAllComponentsImplementingType(Type t)
        {
            lock (m_RegisteredTypesLock)
            {
                return m_RegisteredTypesByType.ContainsKey(t) ? 
                    m_RegisteredTypesByType[t].Select(cd => cd.Id) : 
                    new string[] {};
            }
        }

        public IEnumerable<Tuple<string, Type>> GetAllComponentsTypesImplementingType<T>()
        {
            return GetAllComponentsTypesImplementingType(typeof(T));
        }
        public IEnumerable<Tuple<string, Type>> GetAllComponentsTypesImplementingType(Type t)
        {
            lock (m_RegisteredTypesLock)
            {
                return m_RegisteredTypesByType.ContainsKey(t) ?
                    m_RegisteredTypesByType[t].Select(cd => new Tuple<string, Type>(cd.Id, cd.ClassType)) :
                    new Tuple<string, Type>[] { };
            }
        }


        public IEnumerable<T> CreateAllComponentsImplementingType<T>(IParameterResolver resolver = null) {
            return CreateAllComponentsImplementingType(typeof(T), resolver).OfType<T>();
        }
        /// <summary>
        /// Lazy iterator: nothing is created until it is enumerated, and each enumeration builds
        /// new instances for every id; a null resolver is replaced by NullParameterResolver.
        /// </summary>
        public IEnumerable<object> CreateAllComponentsImplementingType(Type t, IParameterResolver resolver = null)
        {
            foreach (var tag in GetAllComponentsImplementingType(t))
            {
                var obj = CreateComponent(tag, resolver ?? new NullParameterResolver());
                if (obj != null)
                    yield return obj;
            }
        }

        public T CreateComponent<T>(string name)
        {
            return (T)CreateComponent(name, new NullParameterResolver());
        }

        public object CreateComponent(string name)
        {
            return CreateComponent(name, new NullParameterResolver());
        }

        public T CreateComponent<T>(string name, Dictionary<string, object> byName, Dictionary<Type, object> byType )
        {
            return (T)CreateComponent(name, new ConstantsParameterResolver(byName, byType));
        }

        public T CreateComponent<T>(string name, IParameterResolver resolver)
        {
            return (T)CreateComponent(name, resolver);
        }

        public object CreateComponent(string name, Dictionary<string, object> byName, Dictionary<Type, object> byType)
        {
            return CreateComponent(name, new ConstantsParameterResolver(byName, byType));
        }

        /// <summary>
        /// Throws ComponentException for an unknown id; only the lookup runs under the lock, so
        /// construction and injection run outside it.
        /// </summary>
        public object CreateComponent(string name, IParameterResolver resolver) {

            ComponentData cd;
            lock (m_RegisteredTypesLock)
            {
                if (!m_RegisteredTypes.ContainsKey(name))
                    throw new ComponentException("Component not found: " + name);
                else cd = m_RegisteredTypes[name];
            }
            
            // Arguments follow the order of the registration's constructor parameters, each filled
            // by ResolveParameter.
            object[] ctorArgs           = new object[cd.Parameters.Count];

            for (int i = 0, l = cd.Parameters.Count; i < l; ++i)
                ctorArgs[i]             = ResolveParameter(resolver, cd.Parameters[i]);

            var obj                     = cd.Ctor.Invoke(ctorArgs);

            // Properties and then fields are set only after the constructor has run, so the
            // constructor cannot see injected member values.
            foreach (var p in cd.Properties)
            {
                var val                 = ResolveParameter(resolver, p);
                p.Info.SetValue(obj, val, null);
            }

            foreach (var p in cd.Fields)
            {
                var val                 = ResolveParameter(resolver, p);
                p.Info.SetValue(obj, val);
            }

            return obj;
        }
               
        public void RegisterTypes(params Type [] types)
        {
            foreach (var t in types)
                RegisterType(t, null);
        }

        public void RegisterType<T>(string componentId = null)
        {
            RegisterType(typeof(T),componentId);
        }

        /// <summary>
        /// Throws ComponentException when t is not a class or has no ComponentAttribute; only the
        /// first ComponentAttribute found is used.
        /// </summary>
        public void RegisterType(Type t, string componentId = null)
        {
            if (t.IsClass)
            {
                var ca = t.GetCustomAttributes(false).OfType<ComponentAttribute>().FirstOrDefault();
                if (ca != null)
                {
                    lock (m_RegisteredTypesLock)
                    {
                        // The explicit componentId wins, then a non-blank attribute Id, else the
                        // class name: a class Foo marked [Component] with no Id registers as
                        // "Foo".
                        var id      = componentId ?? (string.IsNullOrWhiteSpace(ca.Id) ? t.Name : ca.Id);

                        // Registering the same type again under the same id leaves the existing
                        // registration in place.
                        if (m_RegisteredTypes.ContainsKey(id) && t != m_RegisteredTypes[id].ClassType)
                            if (ca.Override)
                            {
                                // The replaced type is removed from the type index before the new
                                // type is indexed under the same id.
                                var replaced = m_RegisteredTypes[id];
                                // The replaced registration is dropped from every index list,
                                // because it was indexed under each of its interfaces and base
                                // classes.
                                foreach (var list in m_RegisteredTypesByType.Values)
                                    list.RemoveAll(cd => cd == replaced);
                                RegisterComponentData(new ComponentData(id,t));
                                Log.WriteInfo("Type {1} unregistered as type {0} with the same id ({2}) has overriden.", t.FullName, m_RegisteredTypes[id].ClassType.FullName, id);
                            } else
                                Log.WriteInfo("Type {0} not registered as type {1} with the same id ({2}) already exists.", t.FullName, m_RegisteredTypes[id].ClassType.FullName, id);
                        else if (!m_RegisteredTypes.ContainsKey(id))
                            RegisterComponentData(new ComponentData(id, t));
                    }
                } else
                    throw new ComponentException("Type {0} not registered as it is not a Component", t.FullName );
            }
            else
                throw new ComponentException("Type {0} not registered as it is not a class", t.FullName);
        }

        /// <summary>
        /// Fallback resolver, consulted only when the per-call resolver supplies no value of the
        /// parameter's type.
        /// </summary>
        public IParameterResolver DefaultParameterResolver { get; set; }

        #endregion

        #region  Private Methods

        /// <summary>
        /// A resolved value counts only if it is an instance of the parameter type, so a null or a
        /// value of the wrong type falls through. Example: for an int parameter, a resolver
        /// returning the string "5" is skipped, then DefaultParameterResolver is tried, then
        /// Default is returned.
        /// </summary>
        private object ResolveParameter<T>(IParameterResolver resolver, ParameterData<T> parameterData) where T : class
        {
            object res;

            if (resolver.Resolve(parameterData.Id, parameterData.ParamType, out res) &&
                parameterData.ParamType.IsInstanceOfType(res))
                return res;

            if (DefaultParameterResolver != null && 
                DefaultParameterResolver.Resolve(parameterData.Id, parameterData.ParamType, out res) && 
                parameterData.ParamType.IsInstanceOfType(res))
                return res;

            return parameterData.Default;
        }

        /// <summary>
        /// Indexes under every interface, including inherited ones, and under each class from the
        /// type itself up to object: class Foo : Bar, IX is listed under IX, Foo, Bar and object.
        /// </summary>
        private void RegisterComponentData(ComponentData componentData)
        {
            m_RegisteredTypes[componentData.Id] = componentData;

            foreach (var interfaceOrParent in componentData.ClassType.GetInterfaces())
                RegisterTypeImplementation(interfaceOrParent, componentData);
            
            for (var t = componentData.ClassType; t != null; t = t.BaseType)
                RegisterTypeImplementation(t, componentData);
        }

        /// <summary>
        /// Creates the list on the first registration for t, otherwise appends to it.
        /// </summary>
        private void RegisterTypeImplementation(Type t, ComponentData componentData)
        {
            if (!m_RegisteredTypesByType.ContainsKey(t))
                m_RegisteredTypesByType.Add(t, new List<ComponentData>(new ComponentData[] { componentData }));
            else
                m_RegisteredTypesByType[t].Add(componentData);
        }
        
        #endregion
    }
}
