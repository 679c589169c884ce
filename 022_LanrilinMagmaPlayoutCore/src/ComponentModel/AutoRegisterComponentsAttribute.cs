using System;

namespace Lanrilin.Magma.Playout.Core.ComponentModel
{
    /// <summary>
    /// This attribute marks an assembly whose components are auto registered
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, Inherited = false, AllowMultiple = true)]
    public sealed class AutoRegisterComponentsAttribute : Attribute
    {
        /// <summary>
        /// Only assemblies that have this set to true are scanned for components.
        /// </summary>
        public bool AutoRegister { get; private set; }

        public AutoRegisterComponentsAttribute(bool shouldAutoRegister)
        {
            AutoRegister = shouldAutoRegister;
        }
    }
}
