/*
 * Resolves parameters from fixed values, trying the parameter name first and then its exact type.
 * With byName {"port": 5} and byType {string: "x"}, "port" as int gives 5 and "host" as string
 * gives "x". Base types aren't matched, and no type check is done here. The dictionaries passed in
 * are kept, not copied, so Set writes into them, and Set replaces any earlier value.
 */
using System;
using System.Collections.Generic;

namespace Lanrilin.Magma.Playout.Core.ComponentModel.Resolvers
{
    public class ConstantsParameterResolver : IParameterResolver
    {
        private Dictionary<string, object> _byName;
        private Dictionary<Type, object> _byType;

        public ConstantsParameterResolver(Dictionary<string, object> byName = null, Dictionary<Type, object> byType = null)
        {
            _byName = byName ?? new Dictionary<string, object>();
            _byType = byType ?? new Dictionary<Type, object>();
        }

        public void Set(string name, object o)
        {
            _byName[name] = o;
        }

        public void Set(Type t, object o)
        {
            _byType[t] = o;
        }

        public void Set<T>(object o)
        {
            this.Set(typeof(T), o);
        }

        public void Set(string name, Type t, object o)
        {
            _byName[name] = o;
            _byType[t] = o;
        }

        public void Set<T>(string name, object o)
        {
            this.Set(name, typeof(T), o);
        }

        public bool Resolve(string paramName, Type type, out object resolved)
        {
            return _byName.TryGetValue(paramName, out resolved) ||
                   _byType.TryGetValue(type, out resolved);
        }
    }

}
