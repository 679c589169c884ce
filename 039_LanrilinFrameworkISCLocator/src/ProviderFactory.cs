using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.ISC.Messaging.Locator;

namespace ISC.Locator
{
    /// <summary>
    /// The "Locator"/"locator" plug-in: a TcpLocator per ISC context.
    /// </summary>
    public class ProviderFactory : ILocatorProvider
    {
        private readonly GenericConfiguration _configuration;

        /// <summary>
        /// Called by the plug-in loader with the plug-in's configuration element (may be null).
        /// </summary>
        public static object GetFactoryObject(string type, string name, GenericConfiguration configuration)
        {
            return new ProviderFactory(configuration);
        }

        public ProviderFactory(GenericConfiguration configuration)
        {
            _configuration = configuration ?? new GenericConfiguration();
        }

        public ILocator CreateLocator()
        {
            return new TcpLocator(_configuration);
        }
    }
}
