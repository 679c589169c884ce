/*
 * Chains resolvers in the order given, dropping null ones at construction. Resolve returns the
 * value from the first resolver that reports success, and false when none does. Resolve is
 * virtual, so subclasses can change this order or how a value is accepted.
 */
using Lanrilin.Magma.Playout.Core.ComponentModel.Resolvers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilin.Magma.Playout.Core.ComponentModel.Resolvers
{
    public class CompositeParameterResolver : IParameterResolver
    {
        private List<IParameterResolver> m_Resolvers;

        public CompositeParameterResolver(params IParameterResolver[] resolvers)
            : this(resolvers as IEnumerable<IParameterResolver>)
        { }
        public CompositeParameterResolver(IEnumerable<IParameterResolver> resolvers)
        {
            m_Resolvers = resolvers.Where(r => r != null).ToList();
        }

        public void Add(IParameterResolver resolver)
        {
            m_Resolvers.Add(resolver);
        }

        public virtual bool Resolve(string paramName, Type type, out object resolved)
        {
            resolved = null;

            foreach (var r in m_Resolvers)
                if (r.Resolve(paramName, type, out resolved))
                    return true;

            return false;
        }
    }
}
