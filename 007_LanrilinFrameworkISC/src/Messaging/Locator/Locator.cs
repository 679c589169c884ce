#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;

using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.ISC.Messaging.Runtime;

using Logger = Lanrilin.Framework.Logging.Logger;

#endregion

namespace Lanrilin.Framework.ISC.Messaging.Locator
{
	/// <summary>
	/// Base class to implement a service locator
	/// </summary>
	public abstract class Locator: ILocator, IRegisterer, IDisposable
	{
        /// <summary>
        /// Shared by every locator in the process; always access it under its own lock.
        /// </summary>
        protected static List<Controller> Controllers = new List<Controller>();

        // Controllers added by this locator; accessed under the Controllers lock.
        private readonly List<Controller> _ownControllers = new List<Controller>();

        #region Static
        public static string InternalScope = "Lanrilin.Framework.Internals";
        public static string Scope = "$System$";
        public static string ScopeIntra = "$System.Intra$";
        public static string ScopeNode = "$System.Node$";
        public static string ScopeProcess = "$System.Process$";

        /// <summary>
        /// Evaluates if the specified service belongs to the same intra network scope of the specified one
        /// </summary>
        /// <param name="scope">The service to test</param>
        /// <returns>True if the specified service has service belongs to the same intra network scope</returns>
        public static bool IsLocalNetworkScope(string scope)
        {
            // Scopes nest: a process scope counts as node-local and a node scope counts as
            // network-local, by prefix match.
            return (scope != null) && (scope.StartsWith(ScopeIntra) || IsLocalNodeScope(scope));
        }

        /// <summary>
        /// Evaluates if the specified service belongs to the same node scope of the specified one
        /// </summary>
        /// <param name="scope">The service to test</param>
        /// <returns>True if the specified service has service belongs to the same node scope</returns>
        public static bool IsLocalNodeScope(string scope)
        {
            return (scope != null) && (scope.StartsWith(ScopeNode) || IsLocalProcessScope(scope));
        }

        /// <summary>
        /// Evaluates if the specified service belongs to the same process scope of the specified one
        /// </summary>
        /// <param name="scope">The service to test</param>
        /// <returns>True if the specified service has service belongs to the same process scope</returns>
        public static bool IsLocalProcessScope(string scope)
        {
            return (scope != null) && (scope.StartsWith(ScopeProcess));
        }


        #endregion

        protected IServiceMap       ServiceMap { get; set; }

        public              string  Node        { get; protected set; }

        /// <summary>
        /// Blacklisted address prefixes for service 
        /// (during Register() all endpoints whose address begin with one of the items in this list are removed from the service registration) 
        /// </summary>
        public List<string>         AddressBlackList { get; set; }

        protected Logger            _logger = Logger.Get("Lanrilin.Framework Locator");

        /// <summary>
        /// This event is called when registrations on the registry are modifid. It is a resource consuming operation, so avoid to implement any costy inside this method.
        /// </summary>
        public event EventHandler<RegistrationChangedEventArgs<ServiceInformation>> RegistrationUpdate;

        internal void HandleUnavailable(object sender, ControllableEventArgs<Controller> e)
        {
            _logger.WriteDebug("Service {0} has been declared unavailable", e.Data.Registration.Service.Subject);
            Deregister(e.Data.Registration);
        }

		/// <summary>
		/// Called when registry state is updated
		/// </summary>
        protected void OnRegistrationUpdate(ServiceInformation si)
		{
			// With no subscribers the map lookup and event building are skipped.
			if(RegistrationUpdate == null)
				return;

            RegistrationChangedEventArgs<ServiceInformation> ev = new RegistrationChangedEventArgs<ServiceInformation>();
			ev.Registration = new ServiceInformation();
			ev.Registration.Scope = si.Scope;
            ev.Registration.Subject = si.Subject;
			ev.Registration.Hops = si.Hops.ToList();
			ev.Registration.Behavior = si.Behavior;
			ev.Registration.Interfaces = si.Interfaces;

			// The event reflects the current map state for the subject, not the service passed in,
			// except when nothing is left registered.
			List<IRegistrationEntry> entryList = ServiceMap.Get(si.Scope, si.Subject);
			if(entryList == null || entryList.Count == 0)
			{
				ev.Status = RegistrationStatus.Deregistered;
				if (si.Partitions != null)
					ev.Registration.Partitions = si.Partitions.ToArray();
                else
                {
                    if (_logger != null)
                        _logger.WriteDebug("Locator.OnRegistrationUpdate - Service {0} / {1} has NULL partitions.", si.Scope, si.Subject);
                }
			}
			else
			{
                // Keeps one entry per partition set, where entries count as the same when they
                // have the same partition count and the same first partition; for example,
                // ActiveActive duplicates of {"A","B"} collapse to one entry.
                List<IRegistrationEntry> newlist = new List<IRegistrationEntry>();

                entryList.ForEach(e =>
                    {
                        if (newlist.Where(e1 => e1.Registration.Service.Partitions.Length == e.Registration.Service.Partitions.Length && e1.Registration.Service.Partitions[0] == e.Registration.Service.Partitions[0]).Count() <= 0)
                            newlist.Add(e);
                    });
                
				entryList = newlist;
                // Interfaces come from the first surviving entry; the compatibility checks require
                // every entry for a subject to share interfaces.
                ev.Registration.Interfaces = entryList[0].Registration.Service.Interfaces;
				List<string> parts = new List<string>();
				foreach (IRegistrationEntry e in entryList)
					parts.AddRange(e.Registration.Service.Partitions);
				ev.Registration.Partitions = parts.ToArray();
				ev.Status = RegistrationStatus.Registered;
			}

			_logger.WriteDebug("Locator.OnRegistrationUpdate firing RegistrationUpdate for service {0}", ev.Registration);

            EventForwarder.Fire(RegistrationUpdate, this, ev);
		}
        
        #region Locate

        /// <summary>
        /// The map is locked only while entries are copied out, so callers can enumerate the result
        /// without holding the lock.
        /// </summary>
        private IEnumerable<ServiceInformation> GetRegistrations(Func<IRegistrationEntry, bool> predicate)
        {
            List<ServiceInformation> list = new List<ServiceInformation>();
            lock (ServiceMap)
            {
                foreach (string k in ServiceMap.Nodes)
                {
                    foreach (IRegistrationEntry entry in ServiceMap.Get(k).Where(predicate))
                        list.Add(entry.Registration.Service);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns a list of compatible services list from informations provided
        /// </summary>
        /// <param name="scope">The scope to apply</param>
        /// <param name="subject">The subject to locate</param>
        /// <param name="partitions">Partitions to evaluate</param>
        /// <returns>The compatible services</returns>
        private static List<IRegistrationEntry> SelectCompatibleEntries(string scope, string subject, string[] partitions, ServiceInterface interfaces, RegistrationRole role, IServiceMap map)
        {
            List<IRegistrationEntry> eList = map.Get(scope, subject);

            if (eList == null)
                return new List<IRegistrationEntry>();

            // An entry matches when it shares at least one interface flag with the request, has
            // overlapping partitions, and holds exactly the requested role.
            eList = eList.FindAll(s => (s.Registration.Service.Interfaces & interfaces) != 0 && s.Registration.Service.Partitions.Intersection(partitions) != null && s.Registration.Role == role);
            return eList;
        }

        /// <summary>
        /// Selects the best services from a list of entries or returns null
        /// </summary>
        /// <param name="entries">The entries to choose from</param>
        /// <returns>The best service entry, or null</returns>
        private static List<IRegistrationEntry> SelectBestEntries(List<IRegistrationEntry> entries)
        {
            List<IRegistrationEntry> result = new List<IRegistrationEntry>();
            result.AddRange(entries);
            // Ordered by Runtime so the first entry of each equivalent partition set is the one
            // kept, and later duplicates are dropped.
            result = result.OrderBy(item => item.Registration.Service.Runtime).ToList();
            
            for (int i = 0; i < result.Count - 1; i++)
            {
                int j = i + 1;
                while (j < result.Count)
                {
                    if (PartitionHelper.AreEquivalent(result[i].Registration.Service.Partitions, result[j].Registration.Service.Partitions))
                        result.RemoveAt(j);
                    else
                        j++;
                }
            }

            return result;
        }

        /// <summary>
        /// Selects the list of better endpoints given an interface specification
        /// </summary>
        /// <param name="entries">The location entri</param>
        /// <param name="interfaces">The interface specification</param>
        /// <returns>The service endpoint</returns>
        private static ServiceEndpoint[] SelectBestEndpoints(List<IRegistrationEntry> entries, ServiceInterface interfaces)
        {
            List<ServiceEndpoint> endpointsList = new List<ServiceEndpoint>();
            foreach (IRegistrationEntry e in entries)
            {
                ServiceEndpoint[] endpoints = SelectServiceBestEndpoints(e.Registration.Service, interfaces);
                if (endpoints != null)
                {
                    endpointsList.AddRange(endpoints);
                }
            }
            if (endpointsList.Count == 0)
                return null;
            return endpointsList.ToArray();
        }
        
        /// <summary>
        /// Selects the best endpoints of a service valid for any of the interface flags specified
        /// </summary>
        /// <param name="service">The service onto search for endpoints</param>
        /// <param name="interfaces">The flagged interfaces</param>
        /// <returns>The best endpoints</returns>
        private static ServiceEndpoint[] SelectServiceBestEndpoints(ServiceInformation service, ServiceInterface interfaces)
        {
            List<ServiceEndpoint> endpointsList = new List<ServiceEndpoint>();

            foreach (ServiceInterface i in service.Endpoints.Keys)
            {
                EndpointAddress endpoint = null;

                // The starting score is 0xfffffff. Endpoints scored with a lesser value are preferred
                int score = 0xfffffff;

                if ((interfaces & i) != 0)
                {
                    for (int m = 0; m < service.Endpoints[i].Length; m++)
                    {
                        EndpointAddress e = service.Endpoints[i][m];
                        if (!e.IsValid)
                            continue;
                        int adj = e.Metric;
                        switch (e.Scope)
                        {
                            case EndpointScope.IntraProcess: break;
                            case EndpointScope.IntraNode: adj += 0x00010000; break;
                            case EndpointScope.IntraNetwork: adj += 0x00040000; break;
                            case EndpointScope.InterNetwork: adj += 0x00080000; break;
                            // Unknown scope makes the endpoint ineligible, whatever its metric.
                            case EndpointScope.Unknown: adj = -1; break;
                            default: adj += 0x00100000; break;
                        }
                        if (adj != -1 && (adj < score))
                        {
                            score = adj;
                            endpoint = e;
                        }
                    }

                    // Add the best endpoint whose score is better than others
                    if ( endpoint != null )
                        endpointsList.Add(new ServiceEndpoint(service.Partitions, i, endpoint, service.Hops, service.Behavior));
                    
                }
            }
            if (endpointsList.Count == 0)
                return null;
            return endpointsList.ToArray();
        }
        #endregion

        #region Controllers

        private Registration CheckEntryCompatbility(ServiceInformation entry, IServiceMap map)
        {
            Registration result = null;
            
            // A wildcard is allowed only as the last character of a partition, for example "EU*";
            // "E*U" is rejected.
            if (entry.Partitions.Any(e => e.Contains('*') && e.IndexOf('*') != e.Length - 1))
                throw new ISCException("Registration on node {0} subject {1} have non top level wildcards on partitions {2}", Node, entry.Subject, string.Join("|", entry.Partitions));

            foreach (IRegistrationEntry sri in map.Get(entry.Scope, entry.Subject))
            {
                // first: check if different service() are declared with the same subject
                if (entry.Interfaces != sri.Registration.Service.Interfaces)
                    throw new RegistrationClashException(entry, sri.Registration.Service, "Registration on node {0} clashes with registration on node {1} on service interfaces", Node, sri.Node);

                bool sameTopics, partitionCompatible;
                sameTopics = entry.Partitions.AreEquivalent(sri.Registration.Service.Partitions);
                partitionCompatible = entry.Partitions.Intersection(sri.Registration.Service.Partitions) != null;

                // second: check if we are registering Exclusive services on the same network of the same 'subject'
                if (entry.Behavior == ServiceBehavior.Exclusive && partitionCompatible)
                {
                    _logger.WriteWarning("Exclusive registration on node {0} overlaps with registration on node {1} on service partitions. Entry: {2}", Node, sri.Node, entry.ToString());
                    // An Exclusive overlap with this node's own entry is treated as a
                    // re-registration: the old entry is returned for replacement instead of
                    // throwing.
                    if (sri.Node == Node)
                    {
                        result = (Registration)sri.Registration;
                        break;
                    }
                    throw new RegistrationClashException(entry, sri.Registration.Service, "Exclusive registration on node {0} overlaps with registration on node {1} on service partitions. Entry:{2}", Node, sri.Node, entry.ToString());
                }

                // third: check if we are registering ActiveActive services on the same network of the same 'subject' on different partitions
                if (entry.Behavior == ServiceBehavior.ActiveActive && partitionCompatible && !sameTopics)
                    throw new RegistrationClashException(entry, sri.Registration.Service, "Active/Active registration on node {0} serves different partitions then registration on node {1}", Node, sri.Node);

                // fourth: check if we are registering ActivePassive services on the same network of the same 'subject' on different partitions
                if (entry.Behavior == ServiceBehavior.ActivePassive && partitionCompatible && !sameTopics)
                    throw new RegistrationClashException(entry, sri.Registration.Service, "Active/Passive registration on node {0} serves different partitions then registration on node {1}", Node, sri.Node);
            }

            // A replacement skips the endpoint clash check, since the old endpoints on this node
            // are about to be removed.
            if (result != null)
                return result;

            // fifth: check if we are registering services on the same address in the same node
            foreach (IRegistrationEntry r in map.Get(Node))
            {
                foreach (ServiceInterface i1 in entry.Endpoints.Keys)
                    for (int m = 0; m < entry.Endpoints[i1].Length; m++)
                    {
                        foreach (ServiceInterface i2 in r.Registration.Service.Endpoints.Keys)
                            for (int n = 0; n < r.Registration.Service.Endpoints[i2].Length; n++)
                                if (entry.Endpoints[i1][m].Clash(r.Registration.Service.Endpoints[i2][n]))
                                    throw new RegistrationClashException(entry, r.Registration.Service, "Registration on node {0} clashes with registration on node {1} on service endpoint {2}", Node, r.Node, entry.Endpoints[i1][m].ToString());

                    }
            }

            return result;
        }

        /// <summary>
        /// Called when a service is deregistered or deactivated and there's a backup service available
        /// </summary>
        /// <param name="registration">The registration that has been deactivated or deregistered</param>
        protected void ActivateBackup(IRegistration registration)
        {
            List<IRegistrationEntry> passiveList = SelectCompatibleEntries(registration.Service.Scope, registration.Service.Subject, registration.Service.Partitions, registration.Service.Interfaces, RegistrationRole.Passive, this.ServiceMap);
            // Of course, must prevent looping calling deactivate on itself
            passiveList.RemoveAll(items => { return (items.Registration.Identifier == registration.Identifier); });

            List<IRegistrationEntry> entries = SelectBestEntries(passiveList);
            if (entries.Count == 0)
                return;

            // Only the best passive candidate is tried; if it cannot be controlled, no other
            // backup is attempted.
            Controller backupController = new Controller(this, entries[0].Registration, SelectServiceBestEndpoints(entries[0].Registration.Service, entries[0].Registration.Service.Interfaces));
            if (!backupController.IsControllable)
                return;
            
            // The backup is promoted once its controller reports it reachable, and the controller
            // is released after that one use.
            backupController.Available += (sender, args) =>
                {
                    backupController.Activate();
                    backupController.Dispose();
                };
            backupController.Connect();
        }
        #endregion

        #region Locator

        private IRegistration ChangeRegistrationRole(IRegistration registration, RegistrationRole role)
        {
            RegistrationRole oldState = registration.Role;

            registration.Role = role;
            // The map is updated before listeners and controllers, so the event sees the new role.
            ServiceMap.Set(Node, registration);

            _logger.WriteDebug("Registration role set to {0} for {1}", role, registration.Service);

            Controller controller = null;
            lock (Controllers)
            {
                controller = Controllers.FirstOrDefault(s => s.Registration.Equals(registration));
            }

            if (controller != null)
                controller.Registration.Role = role;

            // Active is always announced, even when unchanged, so listeners learn of
            // re-activations; Passive is announced only on an actual change.
            if (oldState != role || role == RegistrationRole.Active)            
                OnRegistrationUpdate(registration.Service);

            // Only an Active-to-Passive demotion hands over to a backup.
            if (oldState == RegistrationRole.Active && role == RegistrationRole.Passive)
                ActivateBackup(registration);
            
            return registration;
        }

        public virtual IRegistration Activate(IRegistration registration)
        {
            return ChangeRegistrationRole(registration, RegistrationRole.Active);
        }

        public virtual IRegistration Deactivate(IRegistration registration)
        {
            return ChangeRegistrationRole(registration, RegistrationRole.Passive);
        }

        public virtual void Deregister(IRegistration registration)
        {
            // The controller is removed and disconnected even if the map had no entry, so a stale
            // controller is not left behind.
            bool change = ServiceMap.Remove(Node, registration);
            Controller controller = null;
            lock (Controllers)
            {
                controller = Controllers.FirstOrDefault(s => s.Registration.Equals(registration));
                if (controller != null)
                {
                    Controllers.Remove(controller);
                    _ownControllers.Remove(controller);
                }
            }

            if (controller != null)
            {
                controller.Disconnect();
                controller.Dispose();
            }

            if (change == true)
            {
                _logger.WriteDebug("Removed registration for service {0} role {1}", registration.Service, registration.Role);

                OnRegistrationUpdate(registration.Service);

                // The removed registration's role decides whether a standby must take over.
                if (registration.Role == RegistrationRole.Active)
                    ActivateBackup(registration);
            }
        }

        public virtual IRegistration Register(ServiceInformation service)
        {
            // remove address blacklisted address  and abort if no valid addresses for registration were found 
            RemoveBlackListAddresses(service);
            if (service.Endpoints == null || service.Endpoints.Count == 0)
                throw new RegistrationException(service, "Cannot register a service on node {0}: no endpoint specified", null, Node);

            // Throws on conflicts; a non-null result is this node's earlier Exclusive
            // registration, which the new one replaces.
            IRegistration old = CheckEntryCompatbility(service, ServiceMap);
            if (old != null)
            {
                ServiceMap.Remove(Node, old);
            }

            Registration newReg = new Registration(this, service);
            // The role chosen by the constructor depends on whether an active endpoint already
            // exists, so it is saved before the temporary Passive.
            RegistrationRole newEntryRole = newReg.Role;

            // remains passive by declaration when added
            // change role here to avoid waiting for an acknowledge

            newReg.Role = RegistrationRole.Passive;

            // Added as Passive so that Locate does not return the new entry before it is confirmed
            // active.
            ServiceMap.Add(Node, newReg);
            _logger.WriteDebug("Added registration for {0}", service);

            // now Set the selected role
            newReg.Role = newEntryRole;
            // Gateway services are activated at once; others wait for their controller to report
            // them.
            if (service.IsThroughGateway())
                Activate(newReg);
            else
            {
                Controller controller = new Controller(this, newReg, SelectServiceBestEndpoints(service, service.Interfaces));

                // Bind this controller to self to checkout when service is unavailable
                controller.Unavailable += HandleUnavailable;

                lock (Controllers)
                {
                    Controllers.Add(controller);
                    _ownControllers.Add(controller);
                }
                controller.Connect();
            }

            return newReg;
        }

        private void RemoveBlackListAddresses(ServiceInformation service)
        {
            if (service.Endpoints == null)
                return;

            // if no blacklist no more work to do
            if (AddressBlackList == null || AddressBlackList.Count == 0)
                return;

            // Keys are copied because the dictionary is changed inside the loop.
            ServiceInterface[] keys = service.Endpoints.Keys.ToArray();

            foreach (ServiceInterface interfaceEp in keys)
            {
                List<EndpointAddress> epList = service.Endpoints[interfaceEp].ToList();
                
                // find ep whose address is blacklisted and removes them
                epList.RemoveAll(ep => AddressBlackList.Exists(addr => ep.Address.StartsWith(addr)));

                // remove interfaces with no remaining endpoints
                if (epList.Count == 0)
                    service.Endpoints.Remove(interfaceEp);
                else
                    service.Endpoints[interfaceEp] = epList.ToArray();
            }
        }

        #endregion

        #region IRegisterer
        /// <summary>
        /// Gets the list of all registrations in the registry.
        /// </summary>
        /// <returns>The list of registrations</returns>
        public IEnumerable<ServiceInformation> GetRegistrations()
        {
            // Scopes that are null or empty count as public, not internal.
            return GetRegistrations(e => (string.IsNullOrEmpty(e.Registration.Service.Scope) || !e.Registration.Service.Scope.StartsWith(InternalScope)));
        }

        /// <summary>
        /// Gets the list of internal services (eg: forwarders, gateways, locators)
        /// </summary>
        /// <returns>The internal services list</returns>
        public IEnumerable<ServiceInformation> GetInternalRegistrations()
        {
            return GetRegistrations(e => !string.IsNullOrEmpty(e.Registration.Service.Scope) && e.Registration.Service.Scope.StartsWith(InternalScope));
        }

        /// <summary>
        /// Locates the best endpoint for the service which best fits the specification supplied
        /// </summary>
        /// <param name="scope">The name of the service to locate the endpoint for</param>
        /// <param name="subject">The subject of the service to locate the endpoint for</param>
        /// <param name="partitions">The partitions of the service to locate the endpoint for</param>
        /// <param name="interfaces">The interface the endpoint must support</param>
        /// <returns>The best endpoint, or null if no suitable endpoint was found</returns>
        public virtual ServiceEndpoint[] Locate(string scope, string subject, string[] partitions, ServiceInterface interfaces)
        {
            // A null partition list means the wildcard "*".
            if (partitions == null)
                partitions = new string[] { "*" };

            List<IRegistrationEntry> selectedBySubject = SelectCompatibleEntries(scope, subject, partitions, interfaces, RegistrationRole.Active, this.ServiceMap);
            // Unlike LocateAll, keeps one entry per equivalent partition set.
            List<IRegistrationEntry> bestEntries = SelectBestEntries(selectedBySubject);
            return SelectBestEndpoints(bestEntries, interfaces);
        }

        /// <summary>
        /// Locates a collection of endpoints with the same service and with compatible endpoints for this registrations
        /// </summary>
        /// <param name="scope">The name of the service to locate the endpoint for</param>
        /// <param name="subject">The topic to locate</param>
        /// <param name="partitions">Partitions to evaluate</param>
        /// <param name="interfaces">The interfaces this service supports</param>
        /// <returns>The best endpoints array</returns>
        public virtual ServiceEndpoint[] LocateAll(string scope, string subject, string[] partitions, ServiceInterface interfaces)
        {
            if (partitions == null)
                partitions = new string[] { "*" };

            List<IRegistrationEntry> selectedBySubject = SelectCompatibleEntries(scope, subject, partitions, interfaces, RegistrationRole.Active, this.ServiceMap);
            // Every compatible active entry contributes endpoints, including duplicates that serve
            // the same partitions.
            return SelectBestEndpoints(selectedBySubject, interfaces);
        }
        #endregion
        #region IDisposable Members

        public virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (ServiceMap != null)
                    ServiceMap.Dispose();
                ServiceMap = null;

                List<Controller> list = null;
                // Controllers are disposed outside the lock, so controller callbacks that take the
                // lock cannot deadlock.
                lock (Controllers)
                {
                    // The controller list is shared across locators, so only the controllers
                    // registered by this locator are removed and disposed.
                    list = _ownControllers.ToList();
                    Controllers.RemoveAll(c => list.Contains(c));
                    _ownControllers.Clear();
                }
                foreach (Controller ctrl in list)
                    ctrl.Dispose();

                list.Clear();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Locator()
        {
            // Finalization does nothing, since managed resources are released only on explicit
            // disposal.
            Dispose(false);
        }
        #endregion
    }
}
