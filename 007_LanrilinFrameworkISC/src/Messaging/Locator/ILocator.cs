/*
 * Service locator that combines registration with lookup. It finds service endpoints by scope,
 * subject, partitions and interface flags through two variants, Locate and LocateAll, and raises
 * RegistrationUpdate on changes. It also keeps a settable address blacklist, and ILocatorProvider
 * creates locators.
 */
using System;
using System.Collections.Generic;
using Lanrilin.Framework.ISC.Messaging.Runtime;

namespace Lanrilin.Framework.ISC.Messaging.Locator
{
	public interface ILocator : IRegisterer, IDisposable
	{
		string Node { get; }

        List<string> AddressBlackList { get; set; }

		event EventHandler<RegistrationChangedEventArgs<ServiceInformation>> RegistrationUpdate;

		IEnumerable<ServiceInformation> GetRegistrations();

		IEnumerable<ServiceInformation> GetInternalRegistrations();

        ServiceEndpoint[] Locate(string scope, string subject, string[] partitions, ServiceInterface interfaces);

        ServiceEndpoint[] LocateAll(string scope, string subject, string[] partitions, ServiceInterface interfaces);
    }

	public interface ILocatorProvider
	{
		ILocator CreateLocator();
	}
}
