using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.Logging;

namespace ISC.Locator
{
    /// <summary>
    /// Links the nodes that share one meeting address over TCP, as a star: the first node to
    /// listen on the address is the hub, every other node connects to it and says who it is
    /// (Hello). The hub tells each node which others are there (Join), tells the others of a node
    /// that comes (Join) or goes (Leave), and relays messages: to one node or to all. When the hub
    /// goes, each node sees all the others leave and links again, one of them becoming the hub.
    /// </summary>
    public class TcpMultiPointConnection : MultiPointConnectionBase
    {
        private enum FrameKind : byte { Hello = 1, Join = 2, Leave = 3, Data = 4 }

        private readonly string _node;
        private readonly string _address;
        private readonly int _retry;
        private readonly int _backlog;
        private readonly IDispatchingContext _dispctx;
        private readonly Logger _logger;
        private readonly object _sync = new object();
        private readonly Random _random = new Random();
        private readonly ManualResetEvent _linked = new ManualResetEvent(false);

        // hub side: the node behind each connection
        private readonly Dictionary<string, IConnectedEndpoint> _links = new Dictionary<string, IConnectedEndpoint>();
        private IServerConnectionManager _server;

        // node side: the connection to the hub and the nodes it announced
        private readonly HashSet<string> _known = new HashSet<string>();
        private IClientConnectionManager _client;
        private IConnectedEndpoint _hub;

        private Timer _timer;
        private bool _running;

        public override event nodeNotify joinEvent;
        public override event nodeNotify leaveEvent;
        public override event messageNotify messageEvent;

        /// <summary>
        /// Reads address (the meeting address, ip:port), retry (ms between attempts to link) and
        /// backlog.
        /// </summary>
        public TcpMultiPointConnection(GenericConfiguration config, string node, IDispatchingContext dispctx)
            : base(config)
        {
            _node = node;
            _dispctx = dispctx;
            _address = config.Get("address", "127.0.0.1:7400").Value;
            _retry = int.Parse(config.Get("retry", "1000").Value);
            _backlog = int.Parse(config.Get("backlog", "20").Value);
            _logger = Logger.Get(string.Format("Locator link [{0}]", node), this);
        }

        public bool IsHub
        {
            get { lock (_sync) return _server != null; }
        }

        /// <summary>
        /// Starts linking and waits for the first link (at most a few retry periods).
        /// </summary>
        public override void Start()
        {
            lock (_sync)
                _running = true;
            Link();
            _linked.WaitOne(3 * _retry + 3000);
        }

        public override void Stop()
        {
            IServerConnectionManager server;
            IClientConnectionManager client;
            IConnectedEndpoint[] connections;
            lock (_sync)
            {
                _running = false;
                if (_timer != null)
                    _timer.Dispose();
                server = _server;
                client = _client;
                connections = _links.Values.Concat(_hub == null ? new IConnectedEndpoint[0] : new[] { _hub }).ToArray();
                _server = null;
                _client = null;
                _hub = null;
                _links.Clear();
                _known.Clear();
            }
            foreach (var connection in connections)
                connection.Close();
            if (server != null)
                server.Close();
            if (client != null)
                client.Close();
        }

        public override void Dispose()
        {
            Stop();
        }

        public override void Send(byte[] msg, int n)
        {
            var frame = Frame(FrameKind.Data, _node, null, msg, n);
            foreach (var connection in Route(null, null))
                connection.Send(frame);
        }

        public override void SendTo(string node, byte[] msg, int n)
        {
            var frame = Frame(FrameKind.Data, _node, node, msg, n);
            foreach (var connection in Route(node, null))
                connection.Send(frame);
        }

        /// <summary>
        /// Where a frame for the node (null: all) goes from here: the hub's links to it, or, on a
        /// node, the hub. The connection it came from is left out.
        /// </summary>
        private IConnectedEndpoint[] Route(string node, IConnectedEndpoint from)
        {
            lock (_sync)
            {
                if (_server == null)
                    return _hub == null || from != null ? new IConnectedEndpoint[0] : new[] { _hub };
                if (node == null)
                    return _links.Values.Where(l => l != from).ToArray();
                IConnectedEndpoint link;
                return _links.TryGetValue(node, out link) ? new[] { link } : new IConnectedEndpoint[0];
            }
        }

        private void Link()
        {
            IClientConnectionManager client;
            lock (_sync)
            {
                if (!_running || _server != null || _client != null)
                    return;
                _client = client = ConnectionFactory.CreateClient(_address, _dispctx, HandleHubConnected, HandleHubLost, HandleRead);
            }
            client.Start(false);
        }

        private void Retry()
        {
            lock (_sync)
            {
                if (!_running)
                    return;
                if (_timer != null)
                    _timer.Dispose();
                _timer = new Timer(state => Link(), null, _random.Next(_retry / 2, _retry), Timeout.Infinite);
            }
        }

        /// <summary>
        /// With no hub to link to, this node tries to become it; when another node took the address
        /// first, it links again later.
        /// </summary>
        private void BecomeHub()
        {
            IServerConnectionManager server = null;
            try
            {
                server = ConnectionFactory.CreateServer(_address, _backlog, _dispctx, connection => { }, HandleLinkLost, HandleRead);
                server.Start();
            }
            catch (Exception e)
            {
                _logger.WriteDebug("Cannot listen on {0}: {1}", _address, e.Message);
                if (server != null)
                    server.Close();
                Retry();
                return;
            }
            lock (_sync)
            {
                if (_running && _client == null)
                    _server = server;
            }
            if (!IsHub)
            {
                server.Close();
                return;
            }
            _logger.WriteInfo("Node {0} is the hub on {1}", _node, _address);
            _linked.Set();
        }

        private void HandleHubConnected(IConnectedEndpoint connection)
        {
            IClientConnectionManager failed = null;
            bool running;
            lock (_sync)
            {
                running = _running;
                if (connection == null || !running)
                {
                    failed = _client;
                    _client = null;
                }
                else
                    _hub = connection;
            }
            if (failed != null)
                failed.Close();
            if (connection != null && !running)
                connection.Close();
            if (connection == null && running)
                // binding may wait on retries: not on the transport's threads
                Task.Factory.StartNew(BecomeHub);
            if (connection == null || !running)
                return;
            connection.Send(Frame(FrameKind.Hello, _node, null, null, 0));
            _logger.WriteInfo("Node {0} linked to the hub on {1}", _node, _address);
            _linked.Set();
        }

        private void HandleHubLost(IConnectedEndpoint connection)
        {
            IClientConnectionManager client;
            string[] gone;
            lock (_sync)
            {
                if (_hub != connection)
                    return;
                _hub = null;
                client = _client;
                _client = null;
                gone = _known.ToArray();
                _known.Clear();
                _linked.Reset();
            }
            if (client != null)
                client.Close();
            _logger.WriteInfo("Node {0} lost the hub on {1}", _node, _address);
            foreach (var node in gone)
                Notify(leaveEvent, "leave", node);
            Retry();
        }

        private void HandleLinkLost(IConnectedEndpoint connection)
        {
            string node;
            lock (_sync)
            {
                node = _links.FirstOrDefault(l => l.Value == connection).Key;
                if (node == null)
                    return;
                _links.Remove(node);
            }
            var leave = Frame(FrameKind.Leave, node, null, null, 0);
            foreach (var link in Route(null, null))
                link.Send(leave);
            Notify(leaveEvent, "leave", node);
        }

        private void HandleRead(IConnectedEndpoint connection, byte[] frame)
        {
            try
            {
                var index = 1;
                var from = ISCContext.Serializer.DeserializeString(frame, ref index);
                var to = ISCContext.Serializer.DeserializeString(frame, ref index);
                switch ((FrameKind)frame[0])
                {
                    case FrameKind.Hello:
                        Welcome(connection, from);
                        break;
                    case FrameKind.Join:
                        bool joined;
                        lock (_sync)
                            joined = from != _node && _known.Add(from);
                        if (joined)
                            Notify(joinEvent, "join", from);
                        break;
                    case FrameKind.Leave:
                        bool left;
                        lock (_sync)
                            left = _known.Remove(from);
                        if (left)
                            Notify(leaveEvent, "leave", from);
                        break;
                    case FrameKind.Data:
                        if (to != _node)
                            foreach (var link in Route(to, connection))
                                link.Send(frame);
                        if (to == null || to == _node)
                        {
                            var handler = messageEvent;
                            if (handler != null)
                                handler(from, ISCContext.Serializer.Slice(frame, index));
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                _logger.WriteError("Frame from the link dropped: {0}", e);
            }
        }

        /// <summary>
        /// On the hub: a node said Hello; it learns of the hub and the other nodes, and they of it.
        /// </summary>
        private void Welcome(IConnectedEndpoint connection, string node)
        {
            string[] others;
            lock (_sync)
            {
                if (_server == null)
                    return;
                others = _links.Keys.Where(k => k != node).ToArray();
                _links[node] = connection;
            }
            connection.Send(Frame(FrameKind.Join, _node, null, null, 0));
            foreach (var other in others)
                connection.Send(Frame(FrameKind.Join, other, null, null, 0));
            var join = Frame(FrameKind.Join, node, null, null, 0);
            foreach (var link in Route(null, connection))
                link.Send(join);
            Notify(joinEvent, "join", node);
        }

        private void Notify(nodeNotify handler, string what, string node)
        {
            _logger.WriteDebug("Node {0} sees {1} {2}", _node, node, what);
            if (handler != null)
                handler(node);
        }

        private static byte[] Frame(FrameKind kind, string from, string to, byte[] msg, int n)
        {
            var frame = new List<byte> { (byte)kind };
            frame.AddRange(ISCContext.Serializer.Serialize(from));
            frame.AddRange(ISCContext.Serializer.Serialize(to));
            if (msg != null)
                frame.AddRange(msg.Take(n));
            return frame.ToArray();
        }
    }
}
