/*
 * Handles the control channel to a running service. ProbeReq and ProbeRsp are time-stamped probe
 * messages, each serialized into a ControlCommand payload. Controller subscribes to the service's
 * control endpoint on the local host and turns connect, disconnect and error events into Status
 * changes and Available or Unavailable events. It sends probe, activate, deactivate and shutdown
 * commands only when the subscriber implements IControllable. Probe and HandleControlCommand share
 * _probeStatus under a lock on the subscriber, so the probe counter tracks consecutive probes that
 * got no response.
 */
using System.Collections.Generic;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using System;
using Message = Lanrilin.Framework.ISC.Data.Message;
using Lanrilin.Framework.Logging;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Configuration;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables;


namespace Lanrilin.Framework.ISC.Messaging.Control
{
    #region ProbeReq
    /// <summary>
    /// Each new instance gets a fresh GUID string as id, and the time stamps come from the
    /// inherited list.
    /// </summary>
    public class ProbeReq : TimeStampList, ISerializable, ICloneable
    {
        public string id;

        public List<TimeStampItem> Stamps
        {
            get { return stamps; }
        }

        public ProbeReq()
        {
            id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// The new instance's own GUID is overwritten by the id read from the payload.
        /// </summary>
        public static ProbeReq FromControlCommand( ControlCommand msg )
        {
            ProbeReq probe = new ProbeReq();
            probe.Deserialize(msg.Content);
            return probe;
        }

        public ControlCommand ToControlCommand()
        {
            return new ControlCommand(ControlCommandOperations.ProbeRequest, Serialize());
        }

        /// <summary>
        /// Layout: the id string, then a byte array holding the base list's serialized stamps; this
        /// order must mirror Serialize.
        /// </summary>
        private void Deserialize( byte[] stream )
        {
            int index = 0;
            id = ISCContext.Serializer.DeserializeString(stream, ref index);
            base.Deserialize(ISCContext.Serializer.DeserializeArray<byte>(stream, 0, ref index));
        }

        private byte[] Serialize()
        {
            List<byte> lst = new List<byte>();

            lst.AddRange(ISCContext.Serializer.Serialize(id));
            lst.AddRange(ISCContext.Serializer.SerializeArray<byte>(base.Serialize()));

            return lst.ToArray();
        }

        /// <summary>
        /// MemberwiseClone is shallow, so the clone shares the inherited stamps list with the
        /// original.
        /// </summary>
        Object ICloneable.Clone()
        {
            return MemberwiseClone();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("{ID=");
            sb.Append(id);
            sb.Append(",TS=");
            sb.Append( base.ToString());
            sb.Append("}");

            return sb.ToString();
        }
    }
    #endregion

    #region ProbeRsp
    /// <summary>
    /// Carries the service runtime information back together with the request it answers, plus its
    /// own time stamps.
    /// </summary>
    public class ProbeRsp : TimeStampList, ISerializable, ICloneable
    {
        public ServiceRuntimeInformation Runtime { get; set; }
        public ProbeReq Req { get; private set; }

        public List<TimeStampItem> Stamps
        {
            get { return stamps; }
        }

        /// <summary>
        /// Used only for deserialization; Req and Runtime stay null until Deserialize fills them.
        /// </summary>
        internal ProbeRsp()
        {
        }

        public ProbeRsp( ProbeReq req, ServiceRuntimeInformation runtime )
        {
            Req = req;
            Runtime = runtime;
        }

        public static ProbeRsp FromControlCommand( ControlCommand msg )
        {
            ProbeRsp probe = new ProbeRsp();
            probe.Deserialize(msg.Content);
            return probe;
        }

        public ControlCommand ToControlMessage()
        {
            return new ControlCommand(ControlCommandOperations.ProbeResponse, Serialize());
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("{WLoad=");
            sb.Append(Runtime);
            sb.Append(",REQ=");
            sb.Append(Req.ToString());
            sb.Append(",TS=");
            sb.Append(base.ToString());
            sb.Append('}');

            return sb.ToString();
        }

        /// <summary>
        /// Runtime and Req are read in sequence, and the base stamps take all remaining bytes with
        /// no length prefix, so they must stay last in the layout.
        /// </summary>
        private void Deserialize(byte[] stream)
        {
            int index = 0;

            Runtime = ISCContext.Serializer.Deserialize<ServiceRuntimeInformation>(stream, new ServiceRuntimeInformation(), ref index);
            Req = ISCContext.Serializer.Deserialize<ProbeReq>(stream, new ProbeReq(), ref index);
            base.Deserialize(ISCContext.Serializer.Slice(stream, index));
        }

        /// <summary>
        /// Writes in the same order Deserialize reads: Runtime, Req, then the base stamps.
        /// </summary>
        private byte[] Serialize()
        {
            List<byte> lst = new List<byte>();

            lst.AddRange(ISCContext.Serializer.Serialize(Runtime));
            lst.AddRange(ISCContext.Serializer.Serialize(Req));
            lst.AddRange(base.Serialize());

            return lst.ToArray();
        }

        Object ICloneable.Clone()
        {
            return MemberwiseClone();
        }
    }
    #endregion

    #region Controller
    public class Controller : IDisposable
    {
        // for logging
        protected Logger _logger;

        // dispatching context used by the subscriber
        IDispatchingContext _context;

        // subscriber for control messages
        IClient _controlled;

        public IRegistration Registration { get; private set; }

        /// <summary>
        /// Answered starts true so the first Probe call resets Failures to zero instead of counting
        /// a missed response.
        /// </summary>
        private struct ProbeStatus
        {
            public bool Answered;
            public int Failures;
        }

        private ProbeStatus _probeStatus = new ProbeStatus() { Answered = true, Failures = 0 };

        public Controller(ILocator locator, IRegistration registration ,ServiceEndpoint[] se )
        {
            Registration = registration;

            _context = ISCContext.Threading
                .GetInternal(Settings.ThreadingDefaltFamily);

            var endpoint = se[0].Endpoint;
            endpoint.Address = "127.0.0.1:" + endpoint.Address.Substring(endpoint.Address.IndexOf(":") + 1);
            if (endpoint.Identifier == null)
            {
                // With no identifier, one is built from the registration, for example scope s,
                // subject x and partitions a and b give "s/x.a.b/" followed by the interfaces.
                endpoint.Identifier =
                    registration.Service.Partitions.Length == 0 ?
                    String.Format("{0}/{1}/{2}", registration.Service.Scope, registration.Service.Subject, registration.Service.Interfaces) :
                    String.Format("{0}/{1}.{2}/{3}", registration.Service.Scope, registration.Service.Subject, String.Join(".",registration.Service.Partitions), registration.Service.Interfaces);
            }

            // creates a subscriber with the appropriate controll endpoint
            _controlled = MessagingFactory.CreateSubscriber(
                new Message(),
                endpoint, _context);

            // A passive role needs commands such as Activate to reach the service, so it is
            // refused when the subscriber cannot take control commands.
            IsControllable = _controlled is IControllable;

            // otherwise is an a/p that cannot be managed.
            if (!IsControllable && registration.Role == RegistrationRole.Passive)
                throw new ISCException("Cannot have Active/Passive management on a non-controllable service");

            // register to get events
            _controlled.Connected += HandleConnected;
            _controlled.ConnectionFailed += HandleDisconnected;
            _controlled.Disconnected += HandleDisconnected;
            _controlled.Error += HandleError;

            if (IsControllable)
                ((IControllable)_controlled).ControlCommand += HandleControlCommand;

            Status = new Status<ConnectableStatus>();
            // The status starts as Disconnected until the subscriber raises Connected.
            Status.ChangeStatus(ConnectableStatus.Disconnected, new string[] { "*" }, null);

            _logger = Logger.Get(String.Format("Controller [{0}]", se[0].Endpoint), this);
        }

        public void Connect()
        {
            _controlled.Connect();
        }

        public void Disconnect()
        {
            _controlled.Disconnect();
        }

        /// <summary>
        /// Each call counts one more failure when the previous probe got no response, and resets
        /// the count when it did. With tollerance 2 and no responses, calls one to three send
        /// probes with counts 0, 1 and 2, and the fourth returns false. Non-controllable services
        /// always report true and are never probed.
        /// </summary>
        public bool Probe( int tollerance )
        {
            if (!IsControllable) return true;

            lock (_controlled)
            {
                _probeStatus.Failures = _probeStatus.Answered ? 0 : Interlocked.Increment(ref _probeStatus .Failures);
                _probeStatus.Answered = false;

                // Greater-or-equal: further calls after the limit count past it and keep failing
                // without sending probes.
                if (_probeStatus.Failures >= tollerance + 1)
                {
                    _logger.WriteDebug("Too many failures ({0}) while probing service {1}", _probeStatus.Failures, Registration.Service.Subject);
                    return false;
                }
            }

            ((IControllable)_controlled).SendCommand(new ProbeReq().ToControlCommand());
            return true;
        }

        /// <summary>
        /// Activate, Deactivate and Shutdown send an empty payload and do nothing for
        /// non-controllable services.
        /// </summary>
        public void Activate()
        {
            if (!IsControllable) return;

            ((IControllable)_controlled).SendCommand(new ControlCommand(ControlCommandOperations.Activate, new byte[0]));
        }

        public void Deactivate()
        {
            if (!IsControllable) return;

            ((IControllable)_controlled).SendCommand(new ControlCommand(ControlCommandOperations.Deactivate, new byte[0]));
        }

        public void Shutdown()
        {
            if (!IsControllable) return;

            ((IControllable)_controlled).SendCommand(new ControlCommand(ControlCommandOperations.Shutdown, new byte[0]));
        }

        public bool IsControllable { get; private set; }

        public Status<ConnectableStatus> Status { get; private set; }

        // event raised when the connection with the service is established
        public event EventHandler<ControllableEventArgs<Controller>> Available;

        // event raised when the connection with the service is lost, fails or reports an error
        public event EventHandler<ControllableEventArgs<Controller>> Unavailable;

        #region Events management

        /// <summary>
        /// The status is updated before Available fires, so handlers already see Connected.
        /// </summary>
        private void HandleConnected(object sender, EventArgs e)
        {
            _logger.WriteDebug("Controller Received Connected Event");
            Status.Current = ConnectableStatus.Connected;
            EventForwarder.Fire<ControllableEventArgs<Controller>>(Available, this, new ControllableEventArgs<Controller>(null, this));
        }

        /// <summary>
        /// Failed connection attempts and disconnects both end here.
        /// </summary>
        private void HandleDisconnected(object sender, MessagingEventArgs<Exception> e)
        {
			_logger.WriteDebug("Controller Received Disconnected Event");
            Status.Current = ConnectableStatus.Disconnected;
			EventForwarder.Fire<ControllableEventArgs<Controller>>(Unavailable, this, new ControllableEventArgs<Controller>(null, this));
        }

        /// <summary>
        /// Errors raise Unavailable but leave Status unchanged.
        /// </summary>
        private void HandleError(object sender, MessagingEventArgs<Exception> e)
        {
            EventForwarder.Fire<ControllableEventArgs<Controller>>(Unavailable, this, new ControllableEventArgs<Controller>(null, this));
        }

        /// <summary>
        /// Any ProbeResponse, whatever request id it carries, marks the last probe as answered
        /// under the same lock Probe uses. Its runtime information then replaces the
        /// registration's.
        /// </summary>
        private void HandleControlCommand(object sender, ControllableEventArgs<ControlCommand> e)
        {
            _logger.WriteDebug("Controller Received ControlCommand Event for {0} operation", e.Data.Operation);

            if (e.Data.Operation != ControlCommandOperations.ProbeResponse) return;

            lock (_controlled)
            {
                _probeStatus.Answered = true;
            }

            var runtime = ProbeRsp.FromControlCommand(e.Data);

            Registration.Service.Runtime = runtime.Runtime;
        }

        #endregion

        /// <summary>
        /// The null check makes a second Dispose call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_controlled != null)
                _controlled.Dispose();

            _controlled = null;
            _context = null;
        }
    }
    #endregion
}
