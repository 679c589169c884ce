using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime;

namespace ISC.Locator
{
    /// <summary>
    /// The registrations of every node, by node and registration identifier. This node's own
    /// are shared with the others through a MultiSourceDictionary, which brings theirs: Changed
    /// tells of each registration another node adds, changes or removes (all of a node's when it
    /// leaves).
    /// </summary>
    internal class DistributedServiceMap : IServiceMap
    {
        private readonly string _node;
        private readonly MultiSourceDictionary<Registration> _dictionary;
        private readonly Dictionary<string, Dictionary<int, IRegistration>> _entries = new Dictionary<string, Dictionary<int, IRegistration>>();

        public event Action<ServiceInformation> Changed;

        internal DistributedServiceMap(string node, MultiPointConnectionBase connection)
        {
            _node = node;
            _entries[node] = new Dictionary<int, IRegistration>();
            _dictionary = new MultiSourceDictionary<Registration>(node, "ServiceMap", null, "0", new Registration(), connection);
            _dictionary.ItemActionEvent += HandleItemAction;
        }

        internal void Start()
        {
            _dictionary.Start();
        }

        public string[] Nodes
        {
            get { lock (_entries) return _entries.Keys.ToArray(); }
        }

        public void Add(string node, IRegistration registration)
        {
            Set(node, registration);
        }

        public void Set(string node, IRegistration registration)
        {
            lock (_entries)
            {
                Dictionary<int, IRegistration> registrations;
                if (!_entries.TryGetValue(node, out registrations))
                    _entries[node] = registrations = new Dictionary<int, IRegistration>();
                registrations[registration.Identifier] = registration;
            }
            if (node == _node)
                _dictionary.Set(Key(registration.Identifier), (Registration)registration);
        }

        public bool Remove(string node, IRegistration registration)
        {
            bool removed;
            lock (_entries)
            {
                Dictionary<int, IRegistration> registrations;
                removed = _entries.TryGetValue(node, out registrations) && registrations.Remove(registration.Identifier);
            }
            if (removed && node == _node)
                _dictionary.Unset(Key(registration.Identifier));
            return removed;
        }

        public List<IRegistrationEntry> Get(string node)
        {
            return Select(n => n == node, s => true);
        }

        public List<IRegistrationEntry> Get(string scope, string subject)
        {
            return Select(n => true, s => s.Scope == scope && s.Subject == subject);
        }

        public List<IRegistrationEntry> Get(string node, string scope, string subject)
        {
            return Select(n => n == node, s => s.Scope == scope && s.Subject == subject);
        }

        public void Dispose()
        {
            _dictionary.Dispose();
        }

        private List<IRegistrationEntry> Select(Func<string, bool> node, Func<ServiceInformation, bool> service)
        {
            lock (_entries)
            {
                return _entries.Where(n => node(n.Key))
                    .SelectMany(n => n.Value.Values.Where(r => service(r.Service)).Select(r => (IRegistrationEntry)new RegistrationEntry(n.Key, r)))
                    .ToList();
            }
        }

        /// <summary>
        /// Another node's change (a Delete carries no value, but the one it removes is known).
        /// </summary>
        private void HandleItemAction(MultiSourceDictionary<Registration>.ItemActionType actionType, string node, string k, Registration v)
        {
            IRegistration changed;
            lock (_entries)
            {
                Dictionary<int, IRegistration> registrations;
                if (!_entries.TryGetValue(node, out registrations))
                    _entries[node] = registrations = new Dictionary<int, IRegistration>();
                var id = int.Parse(k, CultureInfo.InvariantCulture);
                registrations.TryGetValue(id, out changed);
                if (actionType == MultiSourceDictionary<Registration>.ItemActionType.Delete)
                {
                    registrations.Remove(id);
                    if (registrations.Count == 0 && node != _node)
                        _entries.Remove(node);
                }
                else
                    registrations[id] = changed = v;
            }
            var handler = Changed;
            if (changed != null && changed.Service != null && handler != null)
                handler(changed.Service);
        }

        private static string Key(int identifier)
        {
            return identifier.ToString(CultureInfo.InvariantCulture);
        }

        private class RegistrationEntry : IRegistrationEntry
        {
            public IRegistration Registration { get; private set; }
            public string Node { get; private set; }

            public RegistrationEntry(string node, IRegistration registration)
            {
                Node = node;
                Registration = registration;
            }
        }
    }
}
