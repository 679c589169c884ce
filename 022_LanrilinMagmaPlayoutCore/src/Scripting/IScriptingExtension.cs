// ReSharper disable once CheckNamespace
namespace Lanrilin.Magma.Playout.Core.Scripting {
    /// <summary>
    /// Defines content for the runtime of scripting extensions.
    /// </summary>
    public interface IScriptingExtension
    {
        /// <summary>
        /// An identifier for the object to push into the script as defined in the configuration
        /// </summary>
        /// <value>A string identifier</value>
        string ScriptingExtensionId { get; }
    }
}
