/*
 * Looks up the named provider in the plugin loader's "Storage" category, casts it to
 * IStorageProvider and has it create a storage for T.
 */
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Loaders;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Storage.Structure;

namespace Lanrilin.Framework.ISC.Storage {
    public static class StorageFactory {

        public static IStorage<T> CreateStorage<T>(string storageType)
            where T : class, IStorable, ISerializable {
            var provider = (IStorageProvider)PluginLoader.GetFactory("Storage", storageType);
            return provider.CreateStorage<T>();
        }
    }
}
