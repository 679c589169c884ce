/*
 * Turns a connected TCP socket into a framed message endpoint. Outgoing data becomes Msg frames
 * held in three priority queues. They are written at once when the queue was empty, and otherwise
 * by later TryWrite calls such as OnCanSend, with each frame's _offset tracking partial writes.
 * Incoming bytes arrive through OnData and are reassembled from a 5-byte header (a type byte plus
 * an Int32 length that includes the header) into whole frames. Those frames go either to
 * MessageReceived subscribers or, by type, to the ControlCommand event or to the blob dispatcher
 * that calls onRead. One locker object guards the write queue and the close state.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct
{
	public class DirectConnectedEndpoint : DirectSocketManager.NotificationTarget, IConnectedEndpoint
	{
		/// <summary>
		/// Guards the write queue, the closed and shuttingDown flags, and socket teardown. Monitor
		/// locks are reentrant, so TryWrite's inner lock still works when TryWrite is reached from
		/// a Send that already holds it.
		/// </summary>
		private object locker = new object();
		/// <summary>
		/// 64 * 1024 * 1024 is 67,108,864 bytes; OnData also rejects any length below the 5 header
		/// bytes.
		/// </summary>
		private const int MaxMessageLength = 64 * 1024 * 1024; // the largest frame length a peer's header may declare

		protected Socket sock;
		protected DirectSocketManager sockmgr;
		protected IDispatchingContext disp;

		protected bool closed = false;
		protected bool shuttingDown = false;

		protected Logger logger;
		protected BlobEventDispatcher blobDispatcher;
		/// <summary>
		/// TryWrite signals this each time it finishes a frame, so Shutdown's wait loop can wake
		/// before its 10 ms poll ends.
		/// </summary>
		protected AutoResetEvent dequeued;
		private long bytesSent;
		private long bytesReceived;

		/// <summary>
		/// Kept for the OnDisconnected log line; it stays "unknown" if reading RemoteEndPoint
		/// throws.
		/// </summary>
		private string remoteAddress = "unknown";

		protected virtual void Create(Socket sock, IDispatchingContext disp, Action<IConnectedEndpoint> onDisconnected, Action<IConnectedEndpoint, byte[]> onRead, bool enable)
		{
			logger = Logger.Get("ConnectedEndPoint[Direct]");
			this.sock = sock;
			this.disp = disp;
			this.onRead = onRead;
			this.onDisconnected = onDisconnected;
			sockmgr = DirectSocketManager.Get(disp);
			// The lambda reads the onRead property when it runs, so reassigning onRead later
			// changes where session data goes.
			blobDispatcher = new BlobEventDispatcher(data => this.onRead(this, data), "DirectCEP/" + sock.LocalEndPoint.ToString());
			this.disp.AddDispatcher<BlobClass>(blobDispatcher);
			SocketHelper.Configure(this.sock);
			dequeued = new AutoResetEvent(false);
			try
			{
				remoteAddress = sock.RemoteEndPoint.ToString();
			}
			catch { }
			// With enable false the socket is not registered with the manager until Enable is
			// called.
			if (enable)
				Enable();
		}
		public void Enable()
		{
			sockmgr.RegisterSocket(this);
		}

		public DirectConnectedEndpoint(Socket sock, IDispatchingContext disp, Action<IConnectedEndpoint> onDisconnected, Action<IConnectedEndpoint, byte[]> onRead)
		{
			Create(sock, disp, onDisconnected, onRead, true);
		}
		public DirectConnectedEndpoint(Socket sock, IDispatchingContext disp, Action<IConnectedEndpoint> onDisconnected, Action<IConnectedEndpoint, byte[]> onRead, bool enable)
		{
			Create(sock, disp, onDisconnected, onRead, enable);
		}
		protected DirectConnectedEndpoint()
		{
		}
		public override string ToString()
		{
			return string.Format("DirectCEP[socket {0}]", SocketHelper.GetSocketDescription(sock));
		}
		/// <summary>
		/// Returns the first address GetFromIP yields, or null when the socket is missing or not
		/// connected.
		/// </summary>
		public TCPEndpointAddress GetRemoteAddress()
		{
			lock (locker)
			{
				if (sock != null && sock.Connected)
					return TCPEndpointAddress.GetFromIP((System.Net.IPEndPoint)sock.RemoteEndPoint)[0];
				else
					return null;
			}
		}
		/// <summary>
		/// Each overload takes locker, so concurrent callers enqueue one at a time; the plain
		/// overloads send as SessionData.
		/// </summary>
		public virtual bool Send(byte[] data)
		{
			lock (locker)
			{
				return InternalSend(MsgType.SessionData, data, SendPriority.normal);
			}
		}
		public virtual bool Send(byte[] data, SendPriority priority)
		{
			lock (locker)
			{
				return InternalSend(MsgType.SessionData, data, priority);
			}
		}
		public virtual bool Send(MsgType msgType, byte[] data, SendPriority priority)
		{
			lock (locker)
			{
				return InternalSend(msgType, data, priority);
			}
		}

		private class WriteQueue
		{
			/// <summary>
			/// One queue per SendPriority value, indexed by the enum's integer value, so those
			/// values must be 0 to 2.
			/// </summary>
			Queue<Msg>[] queues = { new Queue<Msg>(), new Queue<Msg>(), new Queue<Msg>() };

			public long size;
			public long count;
			/// <summary>
			/// The queue index chosen by the last Peek, or -1. Dequeue removes from it, so the
			/// frame removed is the one TryWrite just finished.
			/// </summary>
			private int active = -1;
			public void Reset()
			{
				active = -1;
				queues[(int)SendPriority.high].Clear();
				queues[(int)SendPriority.normal].Clear();
				queues[(int)SendPriority.low].Clear();
				count = 0;
				size = 0;
			}
			public void Enqueue(Msg m, SendPriority p)
			{
				queues[(int)p].Enqueue(m);
				size += m._count;
				count++;
			}
			public Msg Dequeue()
			{
				Msg msg;
				// Without a preceding Peek this falls back to priority order; if all queues are
				// empty, Queue.Dequeue throws InvalidOperationException.
				if (active >= 0 && queues[active].Count > 0)
					msg = queues[active].Dequeue();
				else if (queues[(int)SendPriority.high].Count > 0)
					msg = queues[(int)SendPriority.high].Dequeue();
				else if (queues[(int)SendPriority.normal].Count > 0)
					msg = queues[(int)SendPriority.normal].Dequeue();
				else
					msg = queues[(int)SendPriority.low].Dequeue();
				size -= (long)msg._count;
				count--;
				active = -1;
				return msg;
			}
			public Msg Peek()
			{
				Msg msg;
				// A head frame already partly sent (_offset above zero) keeps its turn even if a
				// higher-priority frame arrived, so two frames' bytes never interleave on the
				// stream.
				if (active >= 0 && queues[active].Count > 0 && queues[active].Peek()._offset > 0)
					msg = queues[active].Peek();
				else if (queues[(int)SendPriority.high].Count > 0)
					msg = queues[active = (int)SendPriority.high].Peek();
				else if (queues[(int)SendPriority.normal].Count > 0)
					msg = queues[active = (int)SendPriority.normal].Peek();
				else
					msg = queues[active = (int)SendPriority.low].Peek();
				return msg;
			}
		}
		private WriteQueue wq = new WriteQueue();


		/// <summary>
		/// Frame being reassembled by OnData. While fewer than 5 header bytes are in, _count counts
		/// header bytes; after that it holds the declared frame length.
		/// </summary>
		private Msg currentMsg = new Msg(1024);
		/// <summary>
		/// Enqueue a data fragment for writing, trying to write immediately if the queue was empty
		/// Returns false if the endpoint is closed or shutting down, or if Send goes wrong
		/// </summary>
		private bool InternalSend(MsgType mType, byte[] data, SendPriority priority)
		{
			// already closed...
			if (closed)
				return false;

			// After BeginShutdown, new sends are refused but queued frames keep draining.
			if (shuttingDown)
			{
				logger.WriteDebug("Send() called while shutting down");
				return false;
			}

			// Writing starts immediately only when this frame is the sole queue entry; behind
			// older frames it waits for later TryWrite calls.
			try
			{
				// encapsulate msg
				Msg msgEnc = Msg.FromArray(mType, data);

				// enqueue buffer for write
				wq.Enqueue(msgEnc, priority);

				// if queue had been empty, try to write immediately
				if (wq.count == 1)
					TryWrite();
			}
			catch (Exception ex)
			{
				logger.WriteError("Send failed, exception {0}", ex);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Only OnDisconnected clears this; Close alone leaves it true.
		/// </summary>
		private bool _connected = true;
		public bool Connected
		{
			get
			{
				return _connected;
			}
		}
		public int WriteQueueLength
		{
			get
			{
				return (int)wq.count;
			}
		}
		public long WriteQueueSize
		{
			get
			{
				return wq.size;
			}
		}
		public long BytesSent
		{
			get
			{
				return bytesSent;
			}
		}
		public long BytesReceived
		{
			get
			{
				return bytesReceived;
			}
		}

		public void BeginShutdown()
		{
			lock (locker)
			{
				shuttingDown = true;
			}
		}
		public bool CompletedShutdown()
		{
			// TryWrite dequeues only fully sent frames, so zero means everything queued was
			// written.
			return wq.count == 0;
		}
		public bool FinishShutdown()
		{
			// Read before Close, because Close resets the queue and the count would then always be
			// zero.
			var ret = wq.count == 0;
			Close();
			return ret;
		}

		/// <summary>
		/// Shutdown socket: waits for a max of waitMilliseconds for write queue to be emptied, then dispose of socket
		/// Blocking call, returns false if queue has not been emptied before the specified timelimit
		/// </summary>
		public bool Shutdown(int waitMilliseconds)
		{
			// One millisecond is 10,000 ticks, so 500 ms gives a limit of 5,000,000 ticks.
			long timelimit = waitMilliseconds * 10000L; // in ticks
			this.BeginShutdown();
			long start = DateTime.Now.Ticks;
			// The 10 ms timeout rechecks the time limit even while nothing is sent.
			while (!CompletedShutdown() && DateTime.Now.Ticks - start < timelimit)
				dequeued.WaitOne(10);
			return FinishShutdown();
		}

		#region IDisposable Members

		public void Dispose()
		{
			this.Close();
		}

		#endregion

		public override bool Closed { get { return closed; } }

		public Action<IConnectedEndpoint, byte[]> onRead { get; set; }
		public Action<IConnectedEndpoint> onDisconnected { get; set; }
		public override void OnDisconnected()
		{
			string localEp;
			try
			{
				if (sock.IsBound)
					localEp = sock.LocalEndPoint.ToString();
				else
					localEp = "*not-bound*";
			}
			catch (Exception e)
			{
				localEp = string.Format("*{0}*", e.Message);
			}
			try
			{ logger.WriteDebug("Disconnected notification on {0} from {1}", localEp, remoteAddress); }
			catch { }

			// Runs under the lock so no Send interleaves with teardown; the callback runs after
			// the lock is released, and its exceptions are swallowed.
			lock (locker)
			{
				try
				{
					_connected = false;
					this.Close();
				}
				catch { }
			}
			try
			{
				onDisconnected(this);
			}
			catch { }
		}
		public override void OnCanSend()
		{
			lock (locker)
			{
				TryWrite();
			}
		}
		public override void OnData(byte[] data, int n)
		{
			// offset is the next unconsumed position in data; n counts the bytes still unconsumed.
			int offset = 0;
			if (n > 0)
				bytesReceived += n;
			try
			{
				while (n > 0)
				{
					// Copies only the missing header bytes: with 2 held and n = 10, 3 are copied
					// and 7 remain for the body.
					if (currentMsg._count < 5)
					{
						int count = Math.Min(5 - currentMsg._count, n);
						currentMsg._EnsureSize(count + currentMsg._offset);
						Array.Copy(data, offset, currentMsg._data, currentMsg._offset, count);
						currentMsg._offset += count;
						currentMsg._count += count;
						offset += count;
						n -= count;
						if (currentMsg._count == 5)
						{ // got the msg type
							currentMsg._mType = (MsgType)currentMsg._data[0];
							// _count is now reused as the total length including the header, and
							// _offset stays at 5. A declared length of 12 therefore means 7 body
							// bytes follow.
							currentMsg._count = BitConverter.ToInt32(currentMsg._data, 1);
							if (currentMsg._count < 5 || currentMsg._count > MaxMessageLength)
								throw new System.IO.InvalidDataException(string.Format("Invalid message length {0}", currentMsg._count));
							currentMsg._EnsureSize();
						}
						else
							break; // since n must be 0
					}
					if (currentMsg._offset < currentMsg._count)
					{
						int minCount = Math.Min(currentMsg._count - currentMsg._offset, n);
						if (minCount > 0)
						{
							Array.Copy(data, offset, currentMsg._data, currentMsg._offset, minCount);
							currentMsg._offset += minCount;
							offset += minCount;
							n -= minCount;
						}
					}
					// One chunk may finish a frame and start the next, so the loop continues. The
					// fresh Msg starts with the previous length capped at 4096 as its capacity.
					if (currentMsg._offset == currentMsg._count)
					{ // got a complete message
						HandleMessage();
						currentMsg = new Msg(Math.Min(currentMsg._count, 4096));
					}
				}
			}
			catch (Exception ex)
			{
				// currentMsg is not reset before the rethrow, so the partial frame state stays as
				// logged.
				logger.WriteError("Exception in OnData: n:{0}, offset:{1}, msg.count:{2}, msg.offset:{3}, msg.data.length:{4}. Socket: {5}. Exception: {6}",
					n, offset, currentMsg._count, currentMsg._offset, currentMsg._data.Length, ((System.Net.IPEndPoint)sock.LocalEndPoint).Port.ToString(), ex.ToIndentedString(0));
				throw ex;
			}
		}

		public event EventHandler<MessageReceivedEventArgs> MessageReceived;
		private void HandleMessage()
		{
			// Copies the delegate so an unsubscribe cannot null it between the check and the call.
			// Any subscriber bypasses the type dispatch entirely and receives currentMsg itself,
			// which OnData replaces right afterwards.
			var messageReceived = MessageReceived;
			if (messageReceived == null)
			{
				InternalHandleMessage();
			}
			else
			{
				var eventArgs = new MessageReceivedEventArgs(this, currentMsg);
				EventForwarder.Fire(messageReceived, this, eventArgs);
			}
		}
		private void InternalHandleMessage()
		{
			switch (currentMsg._mType)
			{
				case MsgType.Control:
					HandleControlMessage(currentMsg.CloneData());
					return;

				case MsgType.SessionData:
					blobDispatcher.Post(currentMsg.CloneData());
					return;

				// Session open frames are accepted and dropped.
				case MsgType.SessionOpenRequest:
				case MsgType.SessionOpenResponse:
					return;

				default:
					logger.WriteError("Unexpected MsgType:{0}", currentMsg._mType);
					break;
			}
		}
		private void HandleMappingRequest(byte[] data)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < data.Length; i += 2)
				sb.Append(BitConverter.ToChar(data, i));
			var localMachineDesc = sb.ToString();
		}
		private void HandleControlMessage(byte[] data)
		{
			try
			{
				// Parse errors and handler exceptions are both logged and swallowed, so a bad
				// control frame does not abort OnData.
				var cmd = new ControlCommand(data);
				if (ControlCommand != null)
					ControlCommand.Invoke(this, new ControllableEventArgs<ControlCommand>(this, cmd));
			}
			catch (Exception ex)
			{
				logger.WriteError("Exception deserializing/disptching control message:{0}", ex);
			}
		}

		public override bool WritePending
		{
			get
			{
				lock (locker)
				{
					return wq.count > 0;
				}
			}
		}
		public override void Close()
		{
			try
			{
				// Deregistration happens outside the lock. Each teardown step swallows its own
				// exception so later steps still run and closed always ends true.
				sockmgr.DeregisterSocket(this);
			}
			catch { }
			lock (locker)
			{
				// Drops unsent frames; after this, InternalSend refuses new ones because closed is
				// true.
				wq.Reset();
				try
				{
					disp.RemoveDispatcher<BlobClass>(blobDispatcher);
				}
				catch { }
				try
				{
					sock.Shutdown(SocketShutdown.Both);
				}
				catch { }
				try
				{
					sock.Close();
				}
				catch { }
				closed = true;
				shuttingDown = false;
			}
		}
		public override Socket Sock { get { return sock; } }

		private void TryWrite()
		{
			// A partial send advances _offset and the loop retries. A zero-byte send or any
			// SocketException stops the loop with the frame still queued; only non-WouldBlock
			// errors are logged.
			while (wq.count > 0)
			{
				var m = wq.Peek();
				try
				{
					int x = sock.Send(m._data, m._offset, m._count - m._offset, SocketFlags.None);
					if (x > 0)
					{
						bytesSent += x;
						m._offset += x;
						if (m._offset == m._count)
						{
							lock (locker)
							{
								wq.Dequeue();
							}
							dequeued.Set();
						}
					}
					else
						break;
				}
				catch (System.Net.Sockets.SocketException exc)
				{
					if (exc.SocketErrorCode != System.Net.Sockets.SocketError.WouldBlock)
						logger.WriteError("Message send failed for {0} Native Error [{1}] Socket Error [{2}]",
							exc.Message, exc.NativeErrorCode, exc.SocketErrorCode);
					break;
				}
			}
		}
		public void SendCommand(ControlCommand msg)
		{
			lock (locker)
			{
				// High priority puts control commands ahead of queued normal and low frames, but
				// not ahead of a frame already partly written.
				if (!InternalSend(MsgType.Control, msg.Serialize(), SendPriority.high))
					logger.WriteError("ControlSend failed");
			}
		}
		public event EventHandler<ControllableEventArgs<ControlCommand>> ControlCommand;
	}
}
