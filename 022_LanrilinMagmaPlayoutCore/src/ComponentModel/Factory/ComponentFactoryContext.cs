/*
 * Keeps the objects built by a ComponentFactory during one construction pass, both by id and in
 * named sets, so that later parameters can refer back to them. CreateComponent asks the factory
 * for an instance and then registers it under the id and in the set, skipping whichever of the two
 * is null. As an IStringParser with prefix "component", it turns an expression's text into the
 * object registered under exactly that id. Dispose disposes each object in the id registry that
 * implements IDisposable, and never touches objects held only in sets.
 */
namespace Lanrilin.Magma.Playout.Core.ComponentModel.Factory
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Lanrilin.Magma.Playout.Core.ComponentModel.Parsers;
    using Lanrilin.Magma.Playout.Core.ComponentModel.Resolvers;

    public class ComponentFactoryContext : IStringParser, IDisposable
    {
        /// <summary>
        /// Id registry: AddObject overwrites, so a repeated id keeps only the latest object.
        /// </summary>
        private Dictionary<string, object> m_Values = new Dictionary<string, object>();
        /// <summary>
        /// Named sets: each list keeps insertion order and keeps duplicates.
        /// </summary>
        private Dictionary<string, List<object>> m_Sets = new Dictionary<string, List<object>>();
        private ComponentFactory m_Factory;

        public ComponentFactoryContext(ComponentFactory factory)
        {
            m_Factory = factory;
        }

        public void AddObjectToSet(string objectSet, object obj)
        {
            if (m_Sets.ContainsKey(objectSet))
            {
                m_Sets[objectSet].Add(obj);
            }
            else
            {
                // The first object added to a set creates that set's list.
                m_Sets.Add(objectSet, new List<object>(new[]{ obj }));
            }
        }

        public void AddObject(string id, object obj)
        {
            m_Values[id] = obj;
        }

        public IEnumerable<object> GetObjectSet(string objectSet)
        {
            if (m_Sets.ContainsKey(objectSet))
            {
                // Hands out the stored list itself rather than a copy. An unknown set gives an
                // empty list, never null.
                return this.m_Sets[objectSet];
            }
            else
            {
                return new List<object>(0);
            }
        }

        public IEnumerable<T> GetObjectSet<T>(string objectSet)
        {
            if (m_Sets.ContainsKey(objectSet))
            {
                // OfType skips elements that are not T, nulls included.
                return this.m_Sets[objectSet].OfType<T>();
            }
            else
            {
                return new List<T>(0);
            }
        }

        public bool TryGetObject(string id, out object resolved)
        {
            return this.m_Values.TryGetValue(id, out resolved);
        }

        public bool TryGetObject<T>(string id, out T resolved)
        {
            object tmp;
            bool ret = this.m_Values.TryGetValue(id, out tmp);
            // A missing id gives default(T) and false. A stored object of the wrong type makes the
            // cast throw InvalidCastException.
            resolved = ret ? (T)tmp : default(T);
            return ret;
        }

        public bool HasObject(string id)
        {
            return this.m_Values.ContainsKey(id);
        }

        public object GetObject(string id)
        {
            // The indexer throws KeyNotFoundException for an unknown id, unlike TryGetObject.
            return this.m_Values[id];
        }
        public T GetObject<T>(string id)
        {
            return (T)this.m_Values[id];
        }

        public T CreateComponent<T>(string className, string componentId, string componentSet)
        {
            return this.CreateComponent<T>(className, componentId, componentSet, new NullParameterResolver());
        }

        public object CreateComponent(string className, string componentId, string componentSet)
        {
            return this.CreateComponent(className, componentId, componentSet, new NullParameterResolver());
        }

        public T CreateComponent<T>(string className, string componentId, string componentSet, IParameterResolver resolver)
        {
            return (T)CreateComponent(className, componentId, componentSet, resolver);
        }

        public object CreateComponent(string className, string componentId, string componentSet, IParameterResolver resolver)
        {
            // The component is registered only after the factory returns it, so if creation
            // throws, nothing is added.
            object tmp = this.m_Factory.CreateComponent(className, resolver);
            if (componentId != null) this.AddObject(componentId, tmp);
            if (componentSet != null) this.AddObjectToSet(componentSet, tmp);
            return tmp;
        }

        bool IStringParser.Convert(string strvalue, Type destType, out object o)
        {
            // destType is ignored. The whole text after the prefix is the id, for example
            // "{component:Logo}" gives the object registered as "Logo".
            return this.m_Values.TryGetValue(strvalue, out o);
        }

        string IStringParser.Prefix
        {
            get { return "component"; }
        }

        public void Dispose()
        {
            // Only the id registry is walked, so a component created with a set but no id is not
            // disposed here.
            foreach (var item in this.m_Values.Values)
            {
                IDisposable item_as_IDisposable = item as IDisposable;
                if (item_as_IDisposable != null)
                    item_as_IDisposable.Dispose();
            }
        }
    }
}
