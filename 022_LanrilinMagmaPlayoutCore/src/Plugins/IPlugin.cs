using Lanrilin.Magma.Playout.Core.ComponentModel.Factory;

namespace Lanrilin.Magma.Playout.Core.Plugins {
	/// <summary>
	/// Defines methods common to all Magma plugins.
	/// </summary>
	public interface IPlugin	{
		/// <summary>
		/// Called on application start. It should be used to initialize the plugin.
		/// </summary>
		void OnStartup();		
	}
}
