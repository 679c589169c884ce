#region Using directives

using System.Runtime.Remoting;
using Lanrilin.Framework.ISC.Core.Loaders;

#endregion

namespace Lanrilin.Framework.ISC.Messaging.Locator {
  /// <summary>
  /// Factory class for the Locator service. Please see ILocator
  /// interface documentation for details on the Locator service.
  /// </summary>
  public class LocatorFactory {
    /// <summary>
    /// Resolves the plugin registered under "Locator"/"locator" and asks it for a new locator on
    /// each call.
    /// </summary>
    public static ILocator CreateLocator() {
        var locatorProvider = (ILocatorProvider)PluginLoader.GetFactory("Locator", "locator");
        return locatorProvider.CreateLocator();
    }
  }
}
