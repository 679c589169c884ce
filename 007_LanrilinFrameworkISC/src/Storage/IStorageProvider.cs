using Lanrilin.Framework.ISC.Messaging;

namespace Lanrilin.Framework.ISC.Storage
{
	namespace Structure{
		/// <summary>
		/// Interface for a storage provider
		/// </summary>
		public interface IStorageProvider
		{
			/// <summary>
			/// Create a storage according to its implementation, which might have
			/// specific initialisation and identification parameters coming from the configuration data.
			/// </summary>
			/// <returns>The created storage</returns>
			IStorage<T> CreateStorage<T>()
				where T : class, IStorable, ISerializable;
		}
	}
}
