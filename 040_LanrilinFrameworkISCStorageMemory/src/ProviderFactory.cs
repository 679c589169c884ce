using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.ISC.Storage.Structure;

namespace ISC.Storage.Memory
{
    /// <summary>
    /// The "Storage"/"memory" plug-in: each collection keeps its items in a MemoryStorage.
    /// </summary>
    public class ProviderFactory : IStorageProvider
    {
        /// <summary>
        /// Called by the plug-in loader with the plug-in's configuration element (may be null).
        /// </summary>
        public static object GetFactoryObject(string type, string name, GenericConfiguration configuration)
        {
            return new ProviderFactory();
        }

        public IStorage<T> CreateStorage<T>() where T : class, IStorable, ISerializable
        {
            return new MemoryStorage<T>();
        }
    }
}
