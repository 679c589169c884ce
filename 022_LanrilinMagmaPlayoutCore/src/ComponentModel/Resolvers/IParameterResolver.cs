/*
 * Contract for supplying a value for a named, typed parameter.
 */
namespace Lanrilin.Magma.Playout.Core.ComponentModel.Resolvers
{
    using System;

    public interface IParameterResolver
    {
        bool Resolve(string paramName, Type type, out object resolved);
    }
}
