using System;
using System.Collections.Generic;
using Lanrilin.Framework.ISC.Messaging.Runtime;

namespace Lanrilin.Framework.ISC.Messaging.Locator
{
	/// <summary>
	/// Index of service registrations per node. Lookups may be done by node, by scope and subject,
	/// or by all three. Every Get returns a list, so several registrations can match one query. Set
	/// adds or replaces a registration, while Add only inserts one. Remove reports whether anything
	/// was actually removed.
	/// </summary>
	public interface IServiceMap : IDisposable
	{
		/// <summary>
		/// Returns the nodes that are known in the actual service map
		/// </summary>
		string[] Nodes { get; } 


		/// <summary>
		/// Adds a service registration in the service map to a specific node
		/// </summary>
		/// <param name="node">The node</param>
		/// <param name="registration">The service registration</param>
		void Add(string node, IRegistration registration);


		/// <summary>
		/// Finds a node in the service map
		/// </summary>
		/// <param name="node">The node</param>
		/// <returns>The service registration</returns>
		List<IRegistrationEntry> Get(string node);


		/// <summary>
		/// Finds a service registration in the service map for those subscribed to a certain scope/subject
		/// </summary>
		/// <param name="scope">The scope</param>
		/// <param name="subject">The subject</param>
		/// <returns>A list of service registrations</returns>
		List<IRegistrationEntry> Get(string scope, string subject);


		/// <summary>
		/// Finds a service registration in the service map for those subscribed to a certain scope/subject in a certain node
		/// </summary>
		/// <param name="node">The node</param>
		/// <param name="scope">The scope</param>
		/// <param name="subject">The subject</param>
		/// <returns>A list of service registrations</returns>
		List<IRegistrationEntry> Get(string node, string scope, string subject);


		/// <summary>
		/// Removes a service registration from the service map
		/// </summary>
		/// <param name="node">The node containing the service registration</param>
		/// <param name="registration">The service registration to remove</param>
		/// <returns>Whether it was removed or not</returns>
		bool Remove(string node, IRegistration registration);


		/// <summary>
		/// Set or replace a service registration
		/// </summary>
		/// <param name="node">The node</param>
		/// <param name="registration">The service registration</param>
		void Set(string node, IRegistration registration);
	}
}
