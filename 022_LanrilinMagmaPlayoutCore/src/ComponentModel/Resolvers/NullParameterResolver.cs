/*
 * Resolver that never supplies a value, so the caller falls back to its other sources or defaults.
 */
using System;

namespace Lanrilin.Magma.Playout.Core.ComponentModel.Resolvers
{
    public class NullParameterResolver : IParameterResolver
    {
        public bool Resolve(string paramName, Type type, out object resolved)
        {
            resolved = null;
            return false;
        }

    }
}
