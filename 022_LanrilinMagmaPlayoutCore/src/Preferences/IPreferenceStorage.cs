// ReSharper disable once CheckNamespace
namespace Lanrilin.Magma.Playout.Core.Preferences {
	/// <summary>
	/// Specifies an object capable of saving and loading user preferences.
	/// </summary>
	public interface IPreferenceStorage {
		/// <summary>
		/// Sets the key-value of the specified module.
		/// </summary>
		/// <typeparam name="T">The Type of the key-value.</typeparam>
		/// <param name="module">The name of the module.</param>
		/// <param name="key">The preference key.</param>
		/// <param name="value">The new preference value.</param>
		void Save<T>(string module, string key, T value);

		/// <summary>
		/// Gets the key-value of the specified module. If the key-value was not found or could not be converted, 
		/// the default value for the specified type is returned.
		/// </summary>
		/// <typeparam name="T">The Type of the key-value.</typeparam>
		/// <param name="module">The name of the module.</param>
		/// <param name="key">The preference key.</param>
		/// <returns>The key-value of the specified preference key.</returns>
		T Load<T>(string module, string key);

		/// <summary>
		/// Gets the key-value of the specified module. If the key-value was not found or could not be converted,
		/// the defaultValue parameter is returned.
		/// </summary>
		/// <typeparam name="T">The Type of the key-value.</typeparam>
		/// <param name="module">The name of the module.</param>
		/// <param name="key">The preference key.</param>
		/// <param name="defaultValue">The default value to return in case the key-value was not found or could not be converted.</param>
		/// <returns>The key-value of the specified preference key or the defaultValue parameter if the value is not found or cannot be converted.</returns>
		T Load<T>(string module, string key, T defaultValue);
	}
}
