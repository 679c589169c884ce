using Newtonsoft.Json.Serialization;

namespace Lanrilin.Gfx.Anchor.Agent
{
    /// <summary>
    /// Anchor ContractResolver.
    /// Every PropertyName starts by: UPPER
    /// </summary>
    public class AnchorContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Only the first character is raised, e.g. "controlId" becomes "ControlId"; an empty name
        /// would throw on key[0].
        /// </summary>
        protected override string ResolvePropertyName(string key) => key[0].ToString().ToUpperInvariant() + (key.Length > 1 ? key.Substring(1) : "");
    }
}
