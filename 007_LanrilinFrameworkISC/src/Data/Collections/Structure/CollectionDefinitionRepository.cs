/*
 * Keeps an in-process cache of collection definitions keyed by scope and subject, serves that
 * cache to other processes through a query service, and fetches missing definitions from remote
 * query services. Construction starts the service at once, and Stop unsubscribes and disposes it.
 * A lookup asks the intra-scope service on the given publisher partitions first, then the
 * inter-scope service. Concurrent requests for the same key share one remote query, and its result
 * is cached and handed to every waiting callback. QueryClientS sends one query to every located
 * endpoint and reports the first item, or null once all endpoints have finished.
 */
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables;
using Lanrilin.Framework.ISC.Messaging.Runtime.Services;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Host;
using Lanrilin.Framework.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;


namespace Lanrilin.Framework.ISC.Data.Collections.Structure
{
    public partial class CollectionDefinitionRepository
    {
        /// <summary>
        /// Created lazily by Instance; the constructors never set it, so a repository built
        /// explicitly stays separate from the shared one.
        /// </summary>
        private static CollectionDefinitionRepository _instance = null;

        #region Collection Query
        /// <summary>
        /// Serialize writes Scope and then Subject, and Deserialize reads them back in that same
        /// order through a shared index, so the two methods must change together.
        /// </summary>
        public class CollectionDefinitionQuery : ISerializable, ICloneable
        {
            #region Serialization
            public void Deserialize(byte[] stream)
            {
                int idx = 0;
                Scope = ISCContext.Serializer.DeserializeString(stream, ref idx);
                Subject = ISCContext.Serializer.DeserializeString(stream, ref idx);
            }

            public byte[] Serialize()
            {
                List<byte> stream = new List<byte>();
                stream.AddRange(ISCContext.Serializer.Serialize(Scope));
                stream.AddRange(ISCContext.Serializer.Serialize(Subject));
                return stream.ToArray();
            }
            #endregion

            #region ICloneable Members
            public object Clone()
            {
                return new CollectionDefinitionQuery() { Scope = Scope, Subject = Subject };
            }
            #endregion

            #region Properties
            public String Scope { get; set; }
            public String Subject { get; set; }
            #endregion
        }
        #endregion

        #region Member Variables
        private QueryService<CollectionDefinitionQuery, CollectionDefinition> _queryService;
        /// <summary>
        /// Keys come from _scopeSubject2Key, and every access locks this dictionary; a key holding
        /// null is dropped and fetched again by _RetrieveCollectionDefinition.
        /// </summary>
        private Dictionary<String, CollectionDefinition> _repository = new Dictionary<String, CollectionDefinition>();
        private String RepositoryServiceScope = Locator.ScopeIntra;
        private String RepositoryServiceSubject = "ColletionDefinitionIntra_QS";
        private string[] RepositoryPartitions = null;
        /// <summary>
        /// Callbacks waiting on an in-flight remote lookup, keyed like _repository; a key exists
        /// here only while its lookup is pending.
        /// </summary>
        private Dictionary<string, List<Action<CollectionDefinition>>> queuedQuery = new Dictionary<string, List<Action<CollectionDefinition>>>();
        ILocator locator;
        Lanrilin.Framework.Logging.Logger logger = Lanrilin.Framework.Logging.Logger.Get("CD-Repo");
        #endregion

        #region Constructor
        /// <summary>
        /// Null partitions make the service use one partition per usable host address; see
        /// _CollectionDefinitionRepository.
        /// </summary>
        public CollectionDefinitionRepository(string scope, string subject, string[] partitions, ILocator locator )
        {
            RepositoryServiceScope = scope;
            RepositoryServiceSubject = subject;
            RepositoryPartitions = partitions;
            this.locator = locator;
            
            _CollectionDefinitionRepository();
        }

        /// <summary>
        /// Uses the field defaults for the service scope and subject, together with the
        /// context-wide locator.
        /// </summary>
        public CollectionDefinitionRepository()
        {
            this.locator = ISCContext.ServiceLocator;
            _CollectionDefinitionRepository();
        }

        public static CollectionDefinitionRepository Instance
        {
            get
            {
                // Locking on the type makes the null check and the creation atomic across threads,
                // so at most one shared instance is built.
                lock (typeof(CollectionDefinitionRepository))
                {
                    if (_instance == null)
                        _instance = new CollectionDefinitionRepository();
                    return _instance;
                }
            }
        }

        void _CollectionDefinitionRepository ()
        {
            // Without explicit partitions, each partition name is a host address from tcpAddresses
            // followed by '@' and the current process id, so processes on the same host get
            // distinct partitions.
            _queryService = new QueryService<CollectionDefinitionQuery, CollectionDefinition>(RepositoryServiceScope, RepositoryServiceSubject,
                (RepositoryPartitions == null) ? tcpAddresses().Select(s => s + '@' + Process.GetCurrentProcess().Id).ToArray() : RepositoryPartitions,
                ServiceBehavior.Exclusive, null, null, null, locator);
            _queryService.QueryReceived += new EventHandler<PartitionedEventArgs<QueryService<CollectionDefinitionQuery, CollectionDefinition>.Query>>(HandleQueryReceived);

            _queryService.Start();
            // Registering the service with the context lets it be disposed together with the
            // context even if Stop is never called.
            ISCContext.AddDisposable(_queryService);
        }
        #endregion

        #region Start/Stop
        /// <summary>
        /// Nothing happens here, because the constructor has already started the service.
        /// </summary>
        public void Start()
        {
        }

        public void Stop()
        {
            if (_queryService != null)
            {
                _queryService.QueryReceived -= new EventHandler<PartitionedEventArgs<QueryService<CollectionDefinitionQuery, CollectionDefinition>.Query>>(HandleQueryReceived);

                _queryService.Shutdown(100, true);
                _queryService.Dispose();
            }
        }
        #endregion

        private string[] tcpAddresses()
        {
            var ips = new List<string>();
            var svrIPs = Hosting.GetHostIpAddresses();
            for (int i=0;i< svrIPs.Length; i++)
            {
                var ip = svrIPs[i].ToString();
                if (!ip.Equals("0.0.0.0") && !ip.StartsWith("127.") && !ip.StartsWith("169.254"))
                    ips.Add(ip);
            }
            return ips.Select(s => s.Replace('.', '_')).ToArray();
        }
        /// <summary>
        /// Scope "A" with subject "B" gives "A.B"; a null scope gives ".B", which is the same key
        /// as an empty scope.
        /// </summary>
        private string _scopeSubject2Key(string scope, string subject)
        {
            return ((scope == null) ? "" : scope ) + "." + subject;
        }

        #region Query Helpers
        /// <summary>
        /// Answers remote lookups from the local cache. A found entry is cloned under the lock and
        /// sent outside it, and SendEnd follows whether or not anything was found, so the
        /// requester's query completes either way.
        /// </summary>
        private void HandleQueryReceived(object sender, PartitionedEventArgs<QueryService<CollectionDefinitionQuery, CollectionDefinition>.Query> e)
        {
            string key = _scopeSubject2Key(e.Data.RequestedQuery.Scope, e.Data.RequestedQuery.Subject);
            CollectionDefinition cd = null;
            lock (_repository)
            {
                if (_repository.TryGetValue(key, out cd))
                    cd = cd.Clone() as CollectionDefinition;
            }
            if (cd != null)
                e.Data.SendItem(cd);

            e.Data.SendEnd();
        }

        /// <summary>
        /// Stores the Clone result rather than the caller's object. The first registration for a
        /// key wins, and a key that is already present, including one filled by a remote lookup, is
        /// left unchanged.
        /// </summary>
        public void RegisterCollectionDefinitionEntry(string scope, string subject, CollectionDefinition cd)
        {
            string key = _scopeSubject2Key(scope, subject);
            lock (_repository)
            {
                if (!_repository.ContainsKey(key))
                {
                    _repository[key] = cd.Clone() as CollectionDefinition;
                }
            }
        }

        /// <summary>
        /// Goes straight to the inter-scope service across all partitions. It bypasses the
        /// pending-query queue, and caches nothing beyond what is already cached.
        /// </summary>
        public void RetrieveCollectionDefinitionFromGW(string scope, string subject, string gwName, Action<CollectionDefinition> getResult)
        {
            _RetrieveCollectionDefinition(scope, subject, Locator.Scope, "ColletionDefinitionInter_QS", new string[] { "*" }, getResult);
        }


        /// <summary>
        /// A cache-only lookup that never queries remotely; it returns the stored instance itself,
        /// not a clone, or null when the key is absent.
        /// </summary>
        public CollectionDefinition TryRetrieveCollectionDefinition(string scope, string subject) 
        {
            CollectionDefinition cd = null;
            string key = _scopeSubject2Key(scope, subject);
            lock (_repository)
            {
                _repository.TryGetValue(key, out cd);
            }
            return cd;
        }

        /// <summary>
        /// exists tells the caller whether a lookup for this key was already pending; only the
        /// first caller for a key sees false and must launch the lookup.
        /// </summary>
        private void setQueuedQuery(string scope, string subject, Action<CollectionDefinition> getResult, out bool exists)
        {
            lock (queuedQuery)
            {
                string key =_scopeSubject2Key(scope, subject);
                if ((exists = queuedQuery.TryGetValue(key, out var existing)))
                {
                    existing.Add(getResult);
                }
                else
                    queuedQuery[key] = new List<Action<CollectionDefinition>>() { getResult };
            }
        }

        /// <summary>
        /// Caches a non-null result, then takes the waiting callbacks out under the queue lock and
        /// invokes them outside it, each with the same cd, which is null when both services came
        /// back empty. A caller that queues after the removal starts a new lookup.
        /// </summary>
        private void completeQuery(string scope, string subject, CollectionDefinition cd)
        {
            List<Action<CollectionDefinition>> grlist = null;
            string key = _scopeSubject2Key(scope, subject);
            if (cd != null)
            {
                lock (_repository)
                {
                    _repository[key] = cd.Clone() as CollectionDefinition;
                }
            }
            lock (queuedQuery)
            {
                if (queuedQuery.TryGetValue(key, out grlist))
                    queuedQuery.Remove(key);
            }
            if (grlist != null)
                grlist.ForEach(gr => gr.Invoke(cd));
        }

        /// <summary>
        /// Each publisher address becomes a partition pattern ending in ".*"; when no address is
        /// given, all partitions are asked.
        /// </summary>
        public void RetrieveCollectionDefinition(string scope, string subject, EndpointAddress[] publishersAddresses, Action<CollectionDefinition> getResult)
        {
            string [] pp = new string[] { "*" };
            if (publishersAddresses != null && publishersAddresses.Length > 0)
                pp = publishersAddresses.Select(addr => _ipAddr(addr) + ".*").ToArray();
            bool exists = false;

            setQueuedQuery(scope, subject, getResult, out exists);
            if (exists)
            {
                logger.WriteDebug("Query for {0}.{1} consolidated with existing query", scope, subject);
                return;
            }
            logger.WriteDebug("Query for {0}.{1} being launched", scope, subject);

            // Intra-scope first, on the publisher partitions; on null the inter-scope service is
            // tried on all partitions, and completeQuery runs with whichever result comes back,
            // releasing every queued callback.
            _RetrieveCollectionDefinition(scope, subject, Locator.ScopeIntra, "ColletionDefinitionIntra_QS", pp, (CollectionDefinition cd) =>
            { 
                if (cd != null)
                    completeQuery(scope, subject, cd);
                else
                    _RetrieveCollectionDefinition(scope, subject, Locator.Scope, "ColletionDefinitionInter_QS", new string[] { "*" }, (CollectionDefinition cd1) => completeQuery(scope, subject, cd1));
            });
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// A cached non-null definition is handed to getResult synchronously, on the calling
        /// thread, while the _repository lock is still held; completeQuery can take that lock again
        /// because Monitor locks are reentrant. Otherwise a new QueryClientS asks the service and
        /// calls getResult later from its event handlers.
        /// </summary>
        private void _RetrieveCollectionDefinition(string scope, string subject, string svcScope, string svcSubject, string [] svcPartitions , Action<CollectionDefinition> getResult)
        {
            CollectionDefinition cd = null;
            string key = _scopeSubject2Key(scope, subject);

            lock (_repository)
            {
                if (_repository.TryGetValue(key, out cd))
                {
                    if (cd == null)
                        _repository.Remove(key);        // del  fake item
                    else
                    {
                        getResult.Invoke(cd);
                        return;
                    }
                }
            }

            QueryClientS<CollectionDefinitionQuery, CollectionDefinition> qryClient = new QueryClientS<CollectionDefinitionQuery, CollectionDefinition>(svcScope, svcSubject, new CollectionDefinition(), locator);

            qryClient.Query(new CollectionDefinitionQuery()
            {
                Scope = scope,
                Subject = subject
            }, c =>
            {
                getResult.Invoke(c);
            });
        }
        #endregion
    }

    // small version of QueryClientCollection, no collections etc etc ... tigh <---one object ---> tigh enough for most usages
    internal class QueryClientS<TQuery, T> where T : class, ISerializable where TQuery : class, ISerializable, new()
    {
        private string scope;
        private string subject;
        private T proto;
        private Action<T> action;
        /// <summary>
        /// Clients still expected to answer; a client leaves this set on its first item, end, error
        /// or failure.
        /// </summary>
        private HashSet<QueryClient<TQuery, T>> targets = new HashSet<QueryClient<TQuery, T>>();
        /// <summary>
        /// Finished clients, held until every target is done and then disconnected and disposed
        /// together.
        /// </summary>
        private HashSet<QueryClient<TQuery, T>> tocleanup = new HashSet<QueryClient<TQuery, T>>();
        /// <summary>
        /// Guarantees that action runs at most once for the instance.
        /// </summary>
        private bool responseGiven = false;
        private ILocator locator;

        public QueryClientS(string scope, string subject, T proto, ILocator locator)
        {
            this.scope = scope;
            this.subject = subject;
            this.proto = (T)proto.Clone();
            this.locator = locator;
        }

        /// <summary>
        /// Locates query endpoints, creates one QueryClient per endpoint and routes all of its
        /// events into response; the query itself is sent only from the Connected handler.
        /// </summary>
        public void Query(TQuery q, Action<T> action)
        {
            this.action = action;
            ServiceEndpoint[] svcEndpoints = locator.Locate(scope, subject, null, ServiceInterface.Query);
            if (svcEndpoints == null || svcEndpoints.Length == 0)
            {
                // With no endpoints, targets is empty, so response calls action(null) at once.
                response(null, null, "NO SERVERS");
            }
            else
            {
                for (int i = 0; i < svcEndpoints.Length; ++i)
                {
                    var qc = new QueryClient<TQuery, T>(scope, subject, svcEndpoints[i].Partitions, proto );
                    targets.Add(qc);
                    // Error, connection failure, item and end each finish that client's part; only
                    // Item passes data along.
                    qc.Error += (evsource, arg) => response(qc, null, arg.EventPartition);
                    qc.ConnectionFailed += (evsource, arg) => response(qc, null, arg.EventPartition);
                    qc.Item += (evsource, arg) => response(qc, arg.Data, arg.EventPartition);
                    qc.End += (evsource, arg) => response(qc, null, arg.EventPartition);
                    qc.Connected += (evsource, arg) =>
                    {
                        // A Query call that throws counts as that client finishing with no item.
                        try { qc.Query(arg.EventPartition, q); }
                        catch
                        {
                            response(qc, null, arg.EventPartition);
                        }
                    };
                }
                // we need to replicate the list since, if a server does respond and eventually closes the connection THEN the target list is rebuild
                // if the first server that connects respond immediately saying "no"
                // then we might end up 
                var targetsSnapshot = targets.ToArray();
                foreach (var t in targetsSnapshot)
                {
                    // A failed Connect counts as that client finishing with no item.
                    if (!t.Connect())
                        response(t, null, "NO CONNECT");
                }
            }
        }

        /// <summary>
        /// Example with two endpoints: the first ends without an item, so targets drops to 1 and
        /// nothing is reported. The second then sends an item, so action receives it, and with
        /// targets now empty both clients are disconnected and disposed. Had the second also ended
        /// empty, action would receive null instead.
        /// </summary>
        private void response(QueryClient<TQuery, T> qc, T item, string partition)
        {
            lock (this)
            {
                if (qc != null)
                {
                    targets.Remove(qc);
                    if (!tocleanup.Contains(qc))
                        tocleanup.Add(qc);
                }
                if (!responseGiven)
                {
                    // Reports on the first non-null item, or with null once no target remains; the
                    // assignment records that the report has been made.
                    if (responseGiven = (item != null || targets.Count == 0))
                        action(item);
                }
                if (targets.Count == 0 && tocleanup.Count > 0)
                {
                    // Iterates over a copy, and errors from Disconnect or Dispose are swallowed,
                    // so one failing client does not keep the others from being released.
                    foreach (var qc1 in tocleanup.ToArray())
                    {
                        try
                        {
                            qc1.Disconnect();
                            qc1.Dispose();
                        }
                        catch { }
                    }
                    tocleanup.Clear();
                }
            }
        }
    }
}
