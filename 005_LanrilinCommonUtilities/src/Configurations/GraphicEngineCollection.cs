/*
 * Defines a configuration collection that creates a graphic engine element for each entry and
 * identifies entries by their Description value.
 */
using System.Configuration;

namespace Lanrilin.Common.Utilities.Configurations
{
    public sealed class GraphicEngineCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new GraphicEngineElement();
        }
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((GraphicEngineElement)element).Description;
        }
    }
}
