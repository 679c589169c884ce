/*
 * Sessions are multiplexed over shared direct connected endpoints. SmartLink keeps three shared,
 * lock-guarded tables: managers by path, direct endpoints by connected endpoint, and sessions.
 * HandleMessageReceived turns each incoming message into a SmartProtocolBlock and routes it by
 * type to open, close, data or control handlers. CloseAndRemoveSession moves a session through its
 * close states, notifies remote side, manager and endpoint, then drops it from the collection.
 * Connection managers share one link per socket key through a static table and register there by
 * Path in Initialize, so Initialize must run before Start.
 */
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.Logging;
using Lanrilin.Framework.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
public abstract class SmartLink : IDisposable
{
/// <summary>
/// Passed to each endpoint's Shutdown in CloseDirectEndpoints, before Close is called on it.
/// </summary>
private const int DIRECT_ENDPOINT_SHUTDOWN_TIMEOUT = 5000;  // milliseconds
protected string    name;
protected Logger    logger;
// dispatching context
protected IDispatchingContext	dispctx;
/// <summary>
/// Implemented by subclasses and called from HandleMessageReceived when a SessionOpenRequest block
/// arrives.
/// </summary>
protected abstract void HandleSessionOpenRequest (IConnectedEndpoint connectedEndpoint, SmartProtocolBlock block);
/// <summary>
/// Implemented by subclasses and called from HandleMessageReceived when a SessionOpenResponse block
/// arrives.
/// </summary>
protected abstract void HandleSessionOpenResponse(IConnectedEndpoint connectedEndpoint, SmartProtocolBlock block);
/// <summary>
/// The list of all addresses we mapped
/// </summary>
protected Dictionary<string, SmartConnectionManager> connectionManagers   = new Dictionary<string, SmartConnectionManager>();
/// <summary>
/// Direct connected endpoints per IConnectedEndpoint (a pubsub manager or a router)
/// </summary>
protected Dictionary<IConnectedEndpoint, Direct.DirectConnectedEndpoint> directConnectedEndpoints = new Dictionary<IConnectedEndpoint, Direct.DirectConnectedEndpoint>();
// updated by routing/pubsub clients, on each event:
//  - connection
//  - disconnect
//  - received message
//  - refused connection
//  - disconnect
// consumed by:
//  - publishers, requesters, subscribers
protected SmartSessionCollection    sessions        = new SmartSessionCollection();
/// <summary>
/// The logger is looked up by the link name, so every message of this link goes to the same named
/// logger; the three tables are already created by their field initializers.
/// </summary>
public SmartLink(string name, IDispatchingContext dispctx)
{
    this.name    = name;
    this.dispctx = dispctx;
    logger = Logger.Get(name);
}
/// <summary>
/// Holds no resources of its own; derived links override this to release theirs.
/// </summary>
public virtual void Dispose()
{
}
public override string ToString()
{
    var s = String.Format("Link '{0}' - {1}", name, GetDetailedInfo());
    return s;
}
protected string GetDetailedInfo()
{
    // Builds the counts part of log lines, e.g. 2 managers, 1 direct endpoint and 3 sessions give
    // "managers/directendpoints/sessions=2/1/3".
    var s = String.Format("managers/directendpoints/sessions={0}/{1}/{2}",
				(connectionManagers       == null ? 0 : connectionManagers.Count)  ,
				(directConnectedEndpoints == null ? 0 : directConnectedEndpoints.Count),
				(sessions                 == null ? 0 : sessions.Count));
    return s;
}
/// <summary>
/// Builds the text to log, prefixed with the link name and followed by its details
/// </summary>
/// <param name="x">string to log</param>
protected string GetLogDescription(string x)
{
    var s = String.Format("Link '{0}' - {1} - {2}", name, x, GetDetailedInfo());
    return s;
}
/// <summary>
/// Writes only when a logger was obtained, always with event id 0, and the text carries the link
/// name and current counts.
/// </summary>
protected void Log(System.Diagnostics.TraceEventType level, string x)
{
	if (logger != null)
	    logger.Write(level, 0, GetLogDescription(x));
}
protected void LogVerbose(string x)
{
	Log(System.Diagnostics.TraceEventType.Verbose, x);
}
protected void LogError(string x)
{
	Log(System.Diagnostics.TraceEventType.Error, x);
}
/// <summary>
/// Managers are keyed by their Path, so Path must already be set when this is called; a second
/// manager with the same Path on this link throws instead of replacing the first.
/// </summary>
public void AddMapping(SmartConnectionManager scm)
{
	lock (connectionManagers) {
		if (connectionManagers.ContainsKey(scm.Path))
    		throw new ISCException(logger, GetLogDescription(String.Format("Attempt to add a manager which is already existing: Path={0}", 
				    						scm.Path)));
		LogVerbose(String.Format("Adding a manager: Path={0}", scm.Path));
		connectionManagers[scm.Path] = scm;
	}
}
/// <summary>
/// Returns null when no manager was added for the path; the lock keeps lookups consistent with
/// concurrent AddMapping calls.
/// </summary>
public SmartConnectionManager GetMapping(string path)
{
	SmartConnectionManager scm = null;
	lock (connectionManagers) {
		connectionManagers.TryGetValue(path, out scm);
	}
	return scm;
}
protected void SendOpenSessionRequest(Direct.DirectConnectedEndpoint directep, SmartSession session)
{
    SendOpenSessionRequest(directep, session.LocalPath, session.RemotePath);
}
/// <summary>
/// The block is built from the two paths and sent with high priority, so session setup is not
/// queued behind ordinary traffic.
/// </summary>
protected void SendOpenSessionRequest(Direct.DirectConnectedEndpoint directep, string localPath, string remotePath)
{
    Log(System.Diagnostics.TraceEventType.Verbose, String.Format("SendOpenSessionRequest localPath={0} remotePath={1} directep={2}", localPath, remotePath, directep.ToString()));
	SmartProtocolBlock block = SmartProtocolBlock.CreateOpenSessionRequest(localPath, remotePath);
    directep.Send(block.MessageType, block.Serialize(), SendPriority.high);
}
/// <summary>
/// The ack flag carries whether the requested session is accepted or refused.
/// </summary>
protected void SendOpenSessionResponse(Direct.DirectConnectedEndpoint directep, string localPath, string remotePath, bool ack)
{
    Log(System.Diagnostics.TraceEventType.Verbose, String.Format("SendOpenSessionResponse localPath={0} remotePath={1} ack={2} directep={3}", localPath, remotePath, ack, directep.ToString()));
	SmartProtocolBlock block = SmartProtocolBlock.CreateOpenSessionResponse(localPath, remotePath, ack);
	directep.Send(block.MessageType, block.Serialize(), SendPriority.high);
}
/// <summary>
/// Sent both on local close and when a block arrives for a session this side does not know, so the
/// remote side can drop its half.
/// </summary>
protected void SendCloseSessionRequest(Direct.DirectConnectedEndpoint directep, string localPath, string remotePath)
{
    Log(System.Diagnostics.TraceEventType.Verbose, String.Format("SendCloseSessionRequest localPath={0} remotePath={1} directep={2}", localPath, remotePath, directep.ToString()));
	SmartProtocolBlock block = SmartProtocolBlock.CreateCloseSessionRequest(localPath, remotePath);
	directep.Send(block.MessageType, block.Serialize(), SendPriority.high);
}
// callback di messaggi su direct endpoints
protected void HandleMessageReceived(object sender, MessageReceivedEventArgs e)
{
    // Events without data are ignored silently rather than logged.
    if (e == null || e.Data == null)
        return;
	// The block is created with the message type carried by the data and then filled from the data
	// bytes; the switch below uses the type read back from the block.
	var block = new SmartProtocolBlock(e.Data._mType);
	block.Deserialize(e.Data.CloneData());
	switch (block.MessageType) 
	{
    case MsgType.SessionOpenRequest :  HandleSessionOpenRequest (e.EndPoint, block); break;
    case MsgType.SessionOpenResponse:  HandleSessionOpenResponse(e.EndPoint, block); break;
    case MsgType.SessionClose       :  HandleSessionClose       (e.EndPoint, block); break;
    case MsgType.Control            :  HandleControl            (e.EndPoint, block); break;
    case MsgType.SessionData        :  HandleSessionData        (e.EndPoint, block); break;
    // Unknown message types are only logged; no reply is sent and no session is touched.
    default                         :  LogError(String.Format("Unexpected MsgType:{0}", block.MessageType)); break;
    }
}
/// <summary>
/// Each endpoint is first shut down with the timeout and then closed; null entries are skipped, and
/// an exception on one endpoint is logged so the remaining endpoints are still closed.
/// </summary>
protected void CloseDirectEndpoints(IEnumerable<Direct.DirectConnectedEndpoint> endpoints)
{
	foreach (var ep in endpoints) {
    	try {
			if (ep != null) {
				ep.Shutdown(DIRECT_ENDPOINT_SHUTDOWN_TIMEOUT);
				ep.Close();
			}
		}
		catch(Exception e) {
			LogError(String.Format("Exception in CloseDirectEndpoints ep={0}: {1}", (ep != null ? ep.ToString() : "null") ,e.ToIndentedString()));
		}
	}
}
/// <summary>
/// The table is copied and emptied in one locked step, so the returned list can be passed to
/// CloseDirectEndpoints without holding the lock and no other thread can still find these
/// endpoints.
/// </summary>
protected IEnumerable<Direct.DirectConnectedEndpoint> GetAndClearConnectedDirectEndpoints()
{
	var list = new List<Direct.DirectConnectedEndpoint>();
	lock (directConnectedEndpoints) {
		list = directConnectedEndpoints.Values.ToList();
		directConnectedEndpoints.Clear();
	}
	return list;
}
// def of connection, disconnection, error:
//  - connection:    the normal exchange of packaged messages through this connected endpoint is done, establishing sessions
//  - disconnection: the socket connection of this messages exchange is dropped on server side
//  - error:         the socket connection of this messages exchange is dropped on client side
//                   (implying that the local endpoint is useless, no sense in trying to send normal msgs)
protected virtual void HandleSessionClose(IConnectedEndpoint connectedEndpoint, SmartProtocolBlock block)
{
    Log(System.Diagnostics.TraceEventType.Verbose, String.Format("HandleSessionClose ep={0} block=[{1}]", connectedEndpoint.ToString(), block.ToString()));
	// The lookup takes the remote path before the local path; a missing session is only logged,
	// since the remote side is already closing it.
	var session = sessions.GetSession(connectedEndpoint, block.RemotePath, block.LocalPath);
	if (session == null) {
		LogVerbose(String.Format("Session not found in HandleSessionClose (maybe already closed): {0}", block.ToString()));
		return ;
	}
	// disconnect is true, so an Established session becomes Disconnected, and notifyRemote is
	// false because the remote side started the close and needs no close request back.
	CloseAndRemoveSession(session, true, true, false);
}
protected virtual void HandleSessionData(IConnectedEndpoint connectedEndpoint, SmartProtocolBlock block)
{
	// Deserialize has already swapped the block's paths into this side's naming, so they are
	// looked up as they are.
	var session = sessions.GetSession(connectedEndpoint, block.RemotePath, block.LocalPath);
	// Data for an unknown session is answered with a close request on the same endpoint, so the
	// sender stops using a session this side no longer has.
	if (session == null) {
		LogVerbose(String.Format("Session not found in HandleSessionData (maybe already closed), now closing remote session: {0}", block.ToString()));
        var directep = connectedEndpoint as Direct.DirectConnectedEndpoint;
		SendCloseSessionRequest(directep, block.LocalPath, block.RemotePath);
		return ;
	}
	// The state is only read under the read lock; the endpoint's handler runs after the lock is
	// released, so a slow handler does not block state changes.
	bool isSessionEstablished = false;
	session.EnterReadLock();
	try {
		if (session.State == SmartSessionState.Established)
			isSessionEstablished = true;
	} finally {
		session.ExitReadLock();
	}
	if (isSessionEstablished)
		session.SessionEndPoint.HandleData(block.Data);
	else {
		LogVerbose(String.Format("Session not Established in HandleSessionData, now closing session: {0} - {1}", session.ToString(), block.ToString()));
		// A session in any state but Established is closed with disconnect false, so it ends as
		// Closed, and notifyRemote true, so the remote side is told.
		CloseAndRemoveSession(session, true, false, true);
	}
}
/// <summary>
/// Same flow as HandleSessionData, but the block's control command data is handed to the session
/// endpoint's HandleControl.
/// </summary>
protected virtual void HandleControl(IConnectedEndpoint connectedEndpoint, SmartProtocolBlock block)
{
	var session = sessions.GetSession(connectedEndpoint, block.RemotePath, block.LocalPath);
	if (session == null) {
        var directep = connectedEndpoint as Direct.DirectConnectedEndpoint;
		SendCloseSessionRequest(directep, block.LocalPath, block.RemotePath);
		LogVerbose(String.Format("Session not found in HandleControl (maybe already closed), now closing remote session: {0}", block.ToString()));
		return;
	}
	bool isSessionEstablished = false;
	session.EnterReadLock();
	try {
		if (session.State == SmartSessionState.Established)
			isSessionEstablished = true;
	} finally {
		session.ExitReadLock();
	}
	if (isSessionEstablished) 
	    session.SessionEndPoint.HandleControl(block.ControlCommandData);
	else {
		LogVerbose(String.Format("Session not Established in HandleControl, now closing session: {0} - {1}", session.ToString(), block.ToString()));
		CloseAndRemoveSession(session, true, false, true);
	}
}
/// <summary>
/// Returns null, with an error logged, when the endpoint is null or not a SmartConnectedEndpoint.
/// </summary>
protected SmartConnectedEndpoint GetSmartEndpoint(IConnectedEndpoint ep)
{
	SmartConnectedEndpoint endpoint = null;
	if (ep == null)
	    LogError(String.Format("NULL endpoint in GetSmartEndpoint")); 
	else {
		endpoint = ep as SmartConnectedEndpoint;
		if (endpoint == null)
		    LogError(String.Format("Endpoint not of the right type in GetSmartEndpoint")); 
	}
	return endpoint;
}
/// <summary>
/// Finds the session by the SessionID stored on the smart endpoint; returns null when the endpoint
/// is unusable or the session is already gone.
/// </summary>
protected SmartSession GetSession(IConnectedEndpoint ep)
{
	SmartSession session = null;
	var endpoint = GetSmartEndpoint(ep);
	if (endpoint != null) {
		session = sessions.GetSession(endpoint.SessionID);
		if (session == null)
			LogVerbose(String.Format("Session not found ID={0} (maybe already closed)", endpoint.SessionID));
	}
	return session;
}
public SmartSession GetSession(int id)
{
	var session = sessions.GetSession(id);
	return session;
}
/// <summary>
/// involveEndpoint decides whether the session endpoint is told, disconnect picks the target state,
/// and notifyRemote decides whether a close request is sent when the state calls for one. E.g. an
/// Established session with disconnect true becomes Disconnected, a close request goes out if
/// notifyRemote, the manager and endpoint get HandleDisconnect/HandleDisconnected, and the session
/// is then marked Removed and taken out of the collection.
/// </summary>
public void CloseAndRemoveSession(SmartSession session, bool involveEndpoint, bool disconnect, bool notifyRemote)
{
	if (session == null)
		return;
    Log(System.Diagnostics.TraceEventType.Verbose, String.Format("CloseAndRemoveSession {0} involveEndpoint={1} disconnect={2} notifyRemote={3}", session.ToString(), involveEndpoint ,disconnect, notifyRemote));
	bool sendClosure = false;
	bool sessionMightBeOpenOnProvider = false;
	// The upgradeable read lock lets the current state be read and then upgraded to a write
	// without another writer slipping in between.
	session.EnterUpgradeableReadLock();
	SmartSessionState newState;
	try {
	    newState = session.State;
		// Only Pending, Requesting and Established change state here; any other state keeps its
		// value, so no handlers run for it and the session only goes on to removal.
		switch (session.State) {
		// A Pending session has no close request sent, so it becomes Aborted on disconnect or
		// Closed otherwise.
		case SmartSessionState.Pending :
			sessionMightBeOpenOnProvider = true;
			if (disconnect) newState = SmartSessionState.Aborted;
			else            newState = SmartSessionState.Closed;
			break;
		case SmartSessionState.Requesting :
			sessionMightBeOpenOnProvider = true;
			sendClosure = true;
			if (disconnect) newState = SmartSessionState.Refused;
			else            newState = SmartSessionState.Closed;
			break;
		case SmartSessionState.Established :
			sessionMightBeOpenOnProvider = true;
			sendClosure = true;
			if (disconnect) newState = SmartSessionState.Disconnected;
			else            newState = SmartSessionState.Closed;
			break;
		}
		if (newState != session.State) {
			session.EnterWriteLock();
			try {
				ChangeSessionState(session, newState);
			} finally {
				session.ExitWriteLock();
			}
		}
	} finally {
		session.ExitUpgradeableReadLock();
	}
	// A failing send is logged and the close continues, so local cleanup and removal still happen
	// when the direct endpoint is broken.
	if (sendClosure) {
    	try {
    		if (notifyRemote)
    			SendCloseSessionRequest(session.DirectEndPoint, session.LocalPath, session.RemotePath);
		}
		catch (Exception e) {
		    LogError(String.Format("Exception in CloseAndRemoveSession: {0}", e.ToIndentedString()));
		}
	}
	// the state is read under lock, the handlers are called without holding it
	if (sessionMightBeOpenOnProvider) {
		// The state is read again here, so the handlers below act on whatever state the session
		// holds now.
		SmartSessionState currentState;
		session.EnterReadLock();
		try {
			currentState = session.State;
		}
		finally {
			session.ExitReadLock();
		}
		switch (currentState) {
		// On an ordinary close only the session endpoint is closed; the manager is not called.
		case SmartSessionState.Closed       : 
			if (involveEndpoint && session.SessionEndPoint != null)
				session.SessionEndPoint.Close();
			break;
		case SmartSessionState.Disconnected :
			// The manager is told of the disconnect whether or not involveEndpoint is set; only
			// the endpoint notification depends on it.
			session.ConnectionManager.HandleDisconnect(session.SessionEndPoint);
			if (involveEndpoint && session.SessionEndPoint != null)
				session.SessionEndPoint.HandleDisconnected();
			break;
		case SmartSessionState.Refused      : 
		case SmartSessionState.Aborted      : 
			// This is the case of a session which was requested but has been refused, or this is the case
			// of a session requested and then aborted
			// in both situations it will be removed from the local holder during this call
			session.ConnectionManager.HandleConnect(null);
			break;
		}
	}
	// Marking the session Removed under the write lock means only one caller can see it move to
	// Removed, so concurrent or repeated calls remove it from the collection once.
	bool markedAsRemoved = false;
	session.EnterUpgradeableReadLock();
	try {
		if (session.State != SmartSessionState.Removed) {
			session.EnterWriteLock();
			try {
				ChangeSessionState(session, SmartSessionState.Removed);
				markedAsRemoved = true;
			} finally {
				session.ExitWriteLock();
			}
		}
	} finally {
		session.ExitUpgradeableReadLock();
	}
	if (markedAsRemoved)
		RemoveSession(session);
}
// Safety function
private void CheckRemovedSessions()
{
	var sessions = this.sessions.GetSessions(s => s.State == SmartSessionState.Removed);
	foreach (var session in sessions) {
		RemoveSession(session);
	}
}
/// <summary>
/// The session is removed only if it is still in the Removed state, checked under its read lock.
/// </summary>
private void RemoveSession(SmartSession session)
{
	session.EnterReadLock();
	try {
		if (session.State == SmartSessionState.Removed) {
            Log(System.Diagnostics.TraceEventType.Verbose, String.Format("RemovingSession {0}", session.ToString()));
			sessions.RemoveSession(session);
		}
	} finally {
		session.ExitReadLock();
	}
}
/// <summary>
/// The predicate matches every session, so each is closed with involveEndpoint true using the given
/// flags.
/// </summary>
protected void CloseAndRemoveAllSessions(bool disconnect, bool notifyRemote)
{
	var list = sessions.GetSessions(s => true);
	CloseAndRemoveSessions(list, disconnect, notifyRemote);
}
protected void CloseAndRemoveSessions(IConnectedEndpoint ep, bool disconnect, bool notifyRemote)
{
	// A null endpoint matches every session; otherwise the direct endpoint is compared by
	// reference, not by any Equals override.
	var list = sessions.GetSessions(s => (ep == null || (object)s.DirectEndPoint == (object)ep));
	CloseAndRemoveSessions(list, disconnect, notifyRemote);
}
protected void CloseAndRemoveSessions(SmartConnectionManager scm, bool disconnect, bool notifyRemote)
{
	// Sessions are matched by their manager's Path, so managers that share a path would have their
	// sessions closed together.
	var list = sessions.GetSessions(x => x.ConnectionManager.Path == scm.Path);
	CloseAndRemoveSessions(list, disconnect, notifyRemote);
}
/// <summary>
/// Each session is closed inside its own try, so an exception on one is logged and the rest of the
/// list is still processed.
/// </summary>
protected void CloseAndRemoveSessions(IEnumerable<SmartSession> list, bool disconnect, bool notifyRemote)
{
	foreach(var session in list) {
		try {
		    CloseAndRemoveSession(session, true, disconnect, notifyRemote);
		}
		catch (Exception e) {
		    LogError(String.Format("Exception in CloseAndRemoveSessions: {0}", e.ToIndentedString()));
		}
	}
}
/// <summary>
/// Requires write lock on session
/// </summary>
/// <param name="session"></param>
/// <param name="newState"></param>
protected void ChangeSessionState(SmartSession session, SmartSessionState newState)
{
	// The log line is written before the assignment, so it shows the new state next to the session
	// text before the change.
	Log(System.Diagnostics.TraceEventType.Verbose, String.Format("Changing session state to {0} - {1}", newState, session.ToString()));
	session.State = newState;
}
}
/// <summary>
/// Adds typed manager registration; RegisterManager returns the addresses that the manager is
/// served at.
/// </summary>
public abstract class SmartLink<TManager> : SmartLink where TManager : SmartConnectionManager
{
public abstract TCPEndpointAddress[] RegisterManager(TManager manager);
public abstract void UnregisterManager(TManager manager);
public SmartLink(string name, IDispatchingContext dispctx) : base(name, dispctx)
{
}
/// <summary>
/// Only forwards to the base Dispose, which does nothing itself.
/// </summary>
public override void Dispose()
{
    base.Dispose ();
}
}
public abstract class SmartConnectionManager : IConnectionManager, IDisposable
{
/// <summary>
/// Used as the prefix of every log line written through this manager's log helpers.
/// </summary>
protected string name;			// the connection manager type, ex. signalrms, spectator
    public string ServiceID;
    protected  Logging.Logger  _logger;
	protected  string description;	// the name and connection path
	protected  bool started;
	protected  bool disposed;
    protected System.Action<IConnectedEndpoint>                _onConnected;
    protected System.Action<IConnectedEndpoint>                _onDisconnected;
    protected System.Action<IConnectedEndpoint, byte[]>        _onRead;
    public abstract string Path { get; }
    public abstract void HandleConnect   (IConnectedEndpoint ep);
    public abstract void HandleDisconnect(IConnectedEndpoint ep);
    public abstract void HandleData      (IConnectedEndpoint ep, byte [] data);
    public abstract TCPEndpointAddress[] Start();
    public abstract void Close();
    /// <summary>
    /// A null service id is stored as an empty string; the description is "name[serviceID]", and
    /// the logger is looked up by that description.
    /// </summary>
    public SmartConnectionManager(string serviceID, string name)
    {
		this.name      = name;
        this.ServiceID = serviceID;
		started        = false;
		disposed       = false;
		if (ServiceID == null)
			ServiceID  = string.Empty;
        description    = String.Format("{0}[{1}]", this.name, serviceID);
        _logger        = Logging.Logger.Get(description);
    }
    /// <summary>
    /// Clearing the three callbacks makes later HandleConnect, HandleDisconnect and HandleData
    /// calls skip the user code.
    /// </summary>
    public virtual void Dispose()
    {
		started       = false;
		disposed      = true;
		_onConnected    = null;
		_onDisconnected = null;
		_onRead         = null;
    }
	/// <summary>
	/// The address must pass IsShareEx, otherwise ISCException is thrown before any callback is
	/// stored.
	/// </summary>
	public virtual void Initialize(TCPEndpointAddress address, IDispatchingContext disp, System.Action<IConnectedEndpoint> onConnected, System.Action<IConnectedEndpoint> onDisconnected, System.Action<IConnectedEndpoint, byte[]> onRead)
	{
		if (!address.IsShareEx()) 
    		throw new ISCException(_logger, "Attempt to initialize a connection manager with an invalid address {0} (valid format is [address:port#path])", address);
		_onConnected    = onConnected;
		_onDisconnected = onDisconnected;
		_onRead         = onRead;
	}
	/// <summary>
	/// This method should return something like "signalRms['Mcp.Testing']"
	/// </summary>
	public override string ToString()
	{
		return description;
	}
    /// <summary>
    /// Prefixes the text with the manager's name, e.g. "ConnectionManagerClient: " for the client
    /// manager, and writes it at debug level.
    /// </summary>
    protected void LogVerbose(string format, params object[] pars)
    {
        _logger.WriteDebug(name + ": " + format, pars);
    }
    protected void LogWarning(string format, params object[] pars)
    {
        _logger.WriteWarning(name + ": " + format, pars);
    }
    protected void LogError  (string format, params object[] pars)
    {
        _logger.WriteError(name + ": " + format, pars);
    }

	/// <summary>
	/// Static helpers that log through a given manager's own logger and name prefix.
	/// </summary>
	protected static void LogVerbose (SmartConnectionManager manager, string format, params object[] pars)
	{
	    manager.LogVerbose(format, pars);
	}
	protected static void LogWarning (SmartConnectionManager manager, string format, params object[] pars)
	{
	    manager.LogWarning(format, pars);
	}
}
public abstract class SmartConnectionManager<TLink> : SmartConnectionManager where TLink : SmartLink
{
    /// <summary>
    /// Static per closed generic type, so each TLink has its own counter; Interlocked.Increment
    /// returns the value after increment, so the first id handed out is "2".
    /// </summary>
    static int uniqueId = 1;
    protected TLink connection;
	public string ServerPath; // smart/signalRms/myhost:port/unique-id
    protected abstract TLink CreateSmartLink(IDispatchingContext disp, TCPEndpointAddress baseAddress);
    public SmartConnectionManager(string serviceID, string name) : base(serviceID, name)
    {
    }
    // from IDisposable
    public override void Dispose()
    {
        connection = null;
		base.Dispose();
    }
	/// <summary>
	/// Order matters: the base checks the address and stores the callbacks, then ServerPath is set,
	/// then the shared link is fetched and this manager added to it by Path, which throws if the
	/// link already maps that Path.
	/// </summary>
	public override void Initialize(TCPEndpointAddress address, IDispatchingContext disp, System.Action<IConnectedEndpoint> onConnected, System.Action<IConnectedEndpoint> onDisconnected, System.Action<IConnectedEndpoint, byte[]> onRead)
	{
		base.Initialize(address, disp, onConnected, onDisconnected, onRead);
		ServerPath = address.Path;
        if (ServerPath.Contains("*"))
            ServerPath = ServerPath.Replace("*", GetUniqueID());
		LogVerbose("Initializing new connection manager at address={0}, Path={1}, ServerPath={2}, ServiceID={3}", 
		                address, Path, ServerPath, ServiceID);
		connection = GetSmartLink(address, disp, this);
		connection.AddMapping(this);
	}
	// maintains a singleton (per smart class) of socket to smart instances
	// which access the socket
	static Dictionary<string, TLink> allConnections = new Dictionary<string, TLink>();
	/// <summary>
	/// Under the table lock, managers whose key matches get the same link and only the first of
	/// them creates it; the link serves the address's DirectBase.
	/// </summary>
	private static TLink GetSmartLink(TCPEndpointAddress address, IDispatchingContext disp, SmartConnectionManager<TLink> manager)
	{
		TLink link = null;
		var baseAddress = address.DirectBase();
        string key = GetSharedSocketKey(disp, baseAddress, manager.ServiceID);
		lock (allConnections) {
			if (!allConnections.TryGetValue(key, out link)) {
				manager.LogVerbose("Creating a new connection link with key={0} serving for address={1}", key, baseAddress);
				link = manager.CreateSmartLink(disp, baseAddress);
				allConnections[key] = link;
			}
			else {
				manager.LogVerbose("Reused an existing connection link with key={0} serving for address={1}", key, baseAddress);
			}
		}
		return link;
	}
	protected static string GetUniqueID()
	{
		return (Interlocked.Increment(ref uniqueId) + "");
	}
	/// <summary>
	/// Get the key to use to get the singleton for a socket connection to the same server
	/// Smart architecture allows to create a charachterful architecture, to have many connection managers
	/// of many different types (signalRms, pubsub, router, proxy, commander), each one registers at distinct
	/// addresses and with different ServiceID values
	/// </summary>
	private static string GetSharedSocketKey(IDispatchingContext disp, TCPEndpointAddress address, string serviceID)
	{
		// The key joins the base address text, "<d:", "default" for a null dispatcher or the
		// dispatcher's hash code, the application's shared socket id for the service, and ">", so
		// different dispatchers or socket ids get separate links.
		return address.ToString() + "<d:" + (disp == null ? "default" : disp.GetHashCode() + "") + ISCContext.Application.GetSharedSocketId(serviceID) + ">";
	}
}
public class SmartConnectionManagerClient : SmartConnectionManager<SmartLinkClient>, IClientConnectionManager
{
	public string ClientPath;	// smart/signalRms/client/unique-id
	/// <summary>
	/// The client's Path is its ClientPath, which is the key it is mapped under on its link.
	/// </summary>
	public override string Path { get { return ClientPath; } }

	public SmartConnectionManagerClient(string serviceID) : base(serviceID, "ConnectionManagerClient")
    {
    }
    // from IDisposable
    public override void Dispose()
    {
		// Close runs first because it unregisters through the connection, which the base Dispose
		// sets to null.
		Close();
		base.Dispose();
    }
	/// <summary>
	/// A client needs one definite target, so wildcard IP or port addresses throw before anything
	/// is set.
	/// </summary>
	public override void Initialize(TCPEndpointAddress address, IDispatchingContext disp, System.Action<IConnectedEndpoint> onConnected, System.Action<IConnectedEndpoint> onDisconnected, System.Action<IConnectedEndpoint, byte[]> onRead)
	{
		if (address.IsWildIpAddress())
    		throw new ISCException(_logger, "Attempt to initialize a connection manager with an invalid address {0} (Specified IP address for target is not univocal)", address);
		if (address.IsWildPortAddress())
    		throw new ISCException(_logger, "Attempt to initialize a connection manager with an invalid address {0} (Specified Port address for target is not univocal)", address);
    	// ClientPath has to be set before base.Initialize, because that call adds this manager to
    	// the link keyed by Path.
    	ClientPath = GetUniqueID();
		// calls the common init
		base.Initialize(address, disp, onConnected, onDisconnected, onRead);
	}
	protected override SmartLinkClient CreateSmartLink (IDispatchingContext disp, TCPEndpointAddress baseAddress)
    {
		SmartLinkClient link = null;
        link = new SmartLinkClient(baseAddress, disp);
        return link;
    }
    /// <summary>
    /// Setting started to false first makes the Handle methods skip callbacks that arrive while
    /// unregistering.
    /// </summary>
    public override void Close()
    {
		started = false;
		if (connection != null)
			connection.UnregisterManager(this);
    }
    /// <summary>
    /// Uses connect retry by default.
    /// </summary>
    public override TCPEndpointAddress[] Start()
    {
        return Start(true);
    }
    /// <summary>
    /// A disposed manager returns an empty array and does not register; otherwise started is set
    /// before RegisterManager, so connect events raised during registration are delivered.
    /// </summary>
    public TCPEndpointAddress[] Start(bool useConnectRetry)
    {
		TCPEndpointAddress[] addresses = new TCPEndpointAddress[0];
		if (disposed)
			LogWarning("Called start on a disposed manager, skipping");
		else {
			var link = connection;
			started = true;
			addresses = link.RegisterManager(this, useConnectRetry);
		}
		return addresses;
    }
	#region Interface IConnectionManager
	/// <summary>
	/// Skipped unless the manager is started; any exception from the callback is logged and not
	/// passed back to the caller.
	/// </summary>
	public override void HandleConnect(IConnectedEndpoint ep)
	{
	    try {
	        LogVerbose("HandleConnect ep={0}", (ep != null ? ep.ToString() : "null"));
    		if (!started) {
        	    LogVerbose("Skipping HandleConnect, the manager is not started");
    		}
    		else {
    			// we are calling external code, store the delegate var to local variable to avoid race conditions
    			var handler = _onConnected;
    			if (handler != null) {
    				handler(ep);
    			} else
                    LogVerbose("Skipping HandleConnect, _onConnected is null, (the manager is disposed)");
    		}
		}
		catch(Exception e)
		{
		    LogError(String.Format("Exception in HandleConnect: {0}", e.ToIndentedString()));
		}
	}
	/// <summary>
	/// Same gating as HandleConnect: ignored until started or after disposal, and callback
	/// exceptions are logged only.
	/// </summary>
	public override void HandleDisconnect(IConnectedEndpoint ep)
	{
	    try {
	        LogVerbose("HandleDisconnect ep={0}", (ep != null ? ep.ToString() : "null"));
    		if (!started) {
        	    LogVerbose("Skipping HandleDisconnect, the manager is not started");
    		}
    		else {
    			// we are calling external code, store the delegate var to local variable to avoid race conditions
    			var handler = _onDisconnected;
    			if (handler != null) {
    				handler(ep);
    			} else
    				LogVerbose("Skipping HandleDisconnect, _onDisconnected is null, (the manager is disposed)");
    		}
		}
		catch(Exception e)
		{
		    LogError(String.Format("Exception in HandleDisconnect: {0}", e.ToIndentedString()));
		}
	}
	/// <summary>
	/// Data is passed to the read callback unchanged; when the manager is not started or is
	/// disposed it is dropped with a debug log.
	/// </summary>
	public override void HandleData(IConnectedEndpoint ep, byte[] data)
	{
	    try {
    		if (!started) {
        	    LogVerbose("Skipping HandleData from ep={0}, the manager is not started", (ep != null ? ep.ToString() : "null"));
    		}
    		else {
    			// we are calling external code, store the delegate var to local variable to avoid race conditions
    			var handler = _onRead;
    			if (handler != null) {
    				handler(ep, data);
    			} else
    				LogVerbose("Skipping HandleData from ep={0}, _onRead is null, (the manager is disposed)", (ep != null ? ep.ToString() : "null"));
    		}
		}
		catch(Exception e)
		{
		    LogError(String.Format("Exception in HandleData from ep={0}: {1}", (ep != null ? ep.ToString() : "null"), e.ToIndentedString()));
		}
	}
	#endregion
}
}
