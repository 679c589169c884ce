using System;

namespace Lanrilin.Magma.Playout.Core.ComponentModel.Resolvers
{
    public interface IParameterResolver
    {
        bool Resolve(string paramName, Type type, out object resolved);
    }
}
