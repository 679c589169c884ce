using System;

namespace Lanrilin.Magma.Playout.Core.ComponentModel
{
    /// <summary>
    /// This attribute marks a component to be auto registered by
    /// a <see cref="ComponentFactory"/>
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]	//classes
    public sealed class ComponentAttribute : Attribute
    {
        /// <summary>
        /// Component classes may carry this attribute more than once; the factory reads only the
        /// first instance.
        /// </summary>
        public ComponentAttribute()
        { }

        /// <summary>
        /// When empty or whitespace, the class name is used as the id.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// When true, this type replaces a different type already registered under the same id.
        /// </summary>
        public bool Override { get; set; }

        /// <summary>
        /// When true, assembly scanning skips the type, so it must be registered by an explicit
        /// call.
        /// </summary>
        public bool ExplicitRegistration { get; set; }
    }

    /// <summary>
    /// This attrubte marks a field, a property or a method's parameter
    /// to be auto injected by a <see cref="ComponentFactory"/>;
    /// use it in conjunction with <see cref="ComponentAttribute"/>
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = true, AllowMultiple = false)]	//fields, properties, parameters
    public sealed class ComponentParamAttribute : Attribute
    {
        public ComponentParamAttribute()
        { }

        /// <summary>
        /// The factory resolves by the member's or parameter's own name, not by this value.
        /// </summary>
        public string Name { get; set; }
        public object Default { get; set; }
    }

    /// <summary>
    /// This attribute is an own the constructor tag,
    /// when available a <see cref="ComponentFactory"/> will use it
    /// instead of the default constructor
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor, Inherited = false, AllowMultiple = false)]	//construcotr
    public sealed class ComponentConstructorAttribute : Attribute
    {
        public ComponentConstructorAttribute()
        { }
    }
}
