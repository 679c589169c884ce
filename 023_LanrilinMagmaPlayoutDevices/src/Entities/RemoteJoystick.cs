/*
 * Presents a joystick whose input arrives over the ISC messaging framework. OpenConnection creates
 * a JoyAligned collection on first use, registers it, hooks its connection and change events, and
 * connects it. Each change other than a reset carries text whose first '$'-separated field names a
 * JoystickEvent, and that becomes a JoystickStatusChanged event with joystick ID 1.
 * CloseConnection disconnects and then tears the collection down: it unhooks the handlers before
 * deregistering and disposing it, so a later OpenConnection builds a fresh one. Dispose tears down
 * without disconnecting.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Collections;
using Lanrilin.JoyRemoter;
using Lanrilin.Magma.Playout.Devices.CustomEventArgs;
using Lanrilin.Magma.Playout.Devices.Interfaces;

namespace Lanrilin.Magma.Playout.Devices.Entities
{
    internal class RemoteJoystick : IJoystick, IRemoteDevice
    {
        /// <summary>
        /// Raised from the collection-change handler, and only while it has subscribers.
        /// </summary>
        public event EventHandler<JoystickEventArgs> JoystickStatusChanged;
        public event EventHandler<JoystickEventArgs> JoystickButtonDown;
        public event EventHandler<JoystickEventArgs> JoystickButtonUp;

        #region IDeviceInfo
        public Guid DriverGuid
        {
            get { return Guid.Empty; }
        }

        /// <summary>
        /// A new GUID for each instance, assigned in the constructor.
        /// </summary>
        public Guid Guid
        {
            get; private set;
        }

        public string Name
        {
            get { return string.Empty; }
        }

        public Guid ProductGuid
        {
            get { return Guid.Empty; }
        }

        public string ProductName
        {
            get { return string.Empty; }
        }
        #endregion

        public RemoteJoystick(string scope, string address, int port1, int port2)
        {
            // Runs on every construction, before any JoyAligned can be created.
            ISCContext.Initialize();

            m_Scope = scope;
            m_Address = address;
            m_Port1 = port1;
            m_Port2 = port2;
            Guid = Guid.NewGuid();

            DevicesHelper.Log("RemoteJoystick", "Init completed with ID = {0} on scope {1}, address {2}, ports {3} and {4}", Guid, m_Scope, m_Address, m_Port1, m_Port2);
        }

        /// <summary>
        /// Both getter and setter clamp to MaxNumJoysticks, so setting 4 stores 1. Zero or negative
        /// values pass through unchanged, because Math.Min(0, 1) is 0.
        /// </summary>
        int m_ManagedJoysticks = 1;
        public int MaxNumJoysticks
        {
            get { return 1;}
        }

        public int ManagedJoysticks
        {
            get { return Math.Min(m_ManagedJoysticks, MaxNumJoysticks); }
            set { m_ManagedJoysticks = Math.Min(value, MaxNumJoysticks); }
        }

        /// <summary>
        /// Returns the cached collection or builds a new one. If Register or hooking throws, the
        /// partly built object has already been assigned, so it is disposed and cleared. The
        /// exception is then logged and rethrown, and the next call starts again from scratch.
        /// </summary>
        JoyAligned GetAligned()
        {
            if (m_JoyAligned != null)
                return m_JoyAligned;

            try
            {
                m_JoyAligned = new JoyAligned(m_Scope, m_Address, m_Port1, m_Port2);
                m_JoyAligned.Register();

                m_JoyAligned.CollectionChanged += m_JoyAligned_CollectionChanged;
                m_JoyAligned.Connected += m_JoyAligned_Connected;
                m_JoyAligned.ConnectionFailed += m_JoyAligned_ConnectionFailed;
                m_JoyAligned.Disconnected += m_JoyAligned_Disconnected;
                m_JoyAligned.Error += m_JoyAligned_Error;
                m_JoyAligned.SynchronizationStart += m_JoyAligned_SynchStart;
                m_JoyAligned.SynchronizationEnd += m_JoyAligned_SynchEnd;

                DevicesHelper.Log("RemoteJoystick", "Aligned created for ID = {0} on scope {1}, address {2}, ports {3} and {4}", Guid, m_Scope, m_Address, m_Port1, m_Port2);

                return m_JoyAligned;
            }
            catch (Exception lexc)
            {
                DevicesHelper.Log(TraceEventType.Error, "RemoteJoystick", "Couldn't create aligned for ID = {0} on scope {1}, address {2}, ports {3} and {4}, reported exception: {5}", Guid, m_Scope, m_Address, m_Port1, m_Port2, lexc);

                if(m_JoyAligned != null)
                {
                    m_JoyAligned.Dispose();
                    m_JoyAligned = null;
                }

                throw;
            }
        }

        #region ISC callbacks
        void m_JoyAligned_Connected(object sender, Framework.ISC.Messaging.Runtime.PartitionedEventArgs e)
        {
            DevicesHelper.Log(TraceEventType.Information, "RemoteJoystick", "Connected on partition {0}", e.EventPartition);
        }

        void m_JoyAligned_Error(object sender, Framework.ISC.Data.ErrorEventArgs e)
        {
            DevicesHelper.Log(TraceEventType.Warning, "RemoteJoystick", "Error reported on aligned: {0}", e.Error);
        }

        void m_JoyAligned_ConnectionFailed(object sender, Framework.ISC.Messaging.Runtime.PartitionedEventArgs<Exception> e)
        {
            DevicesHelper.Log(TraceEventType.Warning, "RemoteJoystick", "ConnectionFailed reported on partition {1}/{2} aligned {0}", e.Data, e.DataPartition, e.EventPartition);
        }

        void m_JoyAligned_Disconnected(object sender, Framework.ISC.Messaging.Runtime.PartitionedEventArgs<Exception> e)
        {
            DevicesHelper.Log(TraceEventType.Warning, "RemoteJoystick", "Disconnected reported on partition {1}/{2} aligned {0}", e.Data, e.DataPartition, e.EventPartition);
        }

        void m_JoyAligned_SynchStart(object sender, Framework.ISC.Messaging.Runtime.CancelPartitionedEventArgs e)
        {
            DevicesHelper.Log(TraceEventType.Information, "RemoteJoystick", "Synchronization started");
        }

        void m_JoyAligned_SynchEnd(object sender, Framework.ISC.Messaging.Runtime.PartitionedEventArgs e)
        {
            DevicesHelper.Log(TraceEventType.Information, "RemoteJoystick", "Synchronization ended");
        }

        void m_JoyAligned_CollectionChanged(object sender, LocalCollectionChangedEventArgs<JoyMessage> a)
        {
            DevicesHelper.Log(TraceEventType.Verbose, "RemoteJoystick", "CollectionChanged: op={0}", a.Operation);
            // Reset operations (the whole set refreshed) are skipped, so only individual item changes
            // raise events.
            if (a.Operation != LocalCollectionOperations.Reset)
            {
                // Nothing is parsed when no subscriber is attached, so such messages are dropped.
                if (JoystickStatusChanged != null)
                {
                    // Only the first '$' field is used. A message without any '$' yields a single
                    // field and is dropped silently; for example, "JoyButton3Pressed$x" raises
                    // JoyButton3Pressed.
                    var datas = a.NewItem.Data.Split('$');

                    if (datas.Length <= 1)
                        return;

                    // Unknown event names fail in Enum.Parse. A message timestamp of zero or less
                    // fails in the base constructor. Both are logged and swallowed here, so
                    // neither propagates back into the ISC callback.
                    try
                    {
                        var ev = (JoystickEventArgs.JoystickEvent)Enum.Parse(typeof(JoystickEventArgs.JoystickEvent),
                            datas[0]);
                        JoystickStatusChanged(this,
                            new JoystickEventArgs(a.NewItem.Timestamp.Ticks) { JoystickID = 1, EventType = ev });
                    }
                    catch (Exception exc)
                    {
                        DevicesHelper.Log("RemoteJoystick", exc);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Connects only when no collection exists; a second call just logs. Exceptions from
        /// GetAligned propagate to the caller.
        /// </summary>
        public void OpenConnection()
        {
            if (m_JoyAligned == null)
            {
                DevicesHelper.Log(TraceEventType.Information, "RemoteJoystick", "OpenConnection called. Connecting..");
                GetAligned().Connect();
            }
            else
                DevicesHelper.Log(TraceEventType.Information, "RemoteJoystick", "OpenConnection called when already opened");
        }

        public void CloseConnection()
        {
            if (m_JoyAligned == null)
            {
                DevicesHelper.Log(TraceEventType.Information, "RemoteJoystick", "CloseConnection called when already closed.");
                return;
            }

            DevicesHelper.Log(TraceEventType.Information, "RemoteJoystick", "CloseConnection called. Closing..");

            // Disconnect runs before teardown. CloseAligned then sets the field to null, which
            // lets OpenConnection connect again.
            m_JoyAligned.Disconnect();
            CloseAligned();
        }

        void CloseAligned()
        {
            if (m_JoyAligned != null)
            {
                m_JoyAligned.CollectionChanged -= m_JoyAligned_CollectionChanged;
                m_JoyAligned.Connected -= m_JoyAligned_Connected;
                m_JoyAligned.ConnectionFailed -= m_JoyAligned_ConnectionFailed;
                m_JoyAligned.Disconnected -= m_JoyAligned_Disconnected;
                m_JoyAligned.Error -= m_JoyAligned_Error;
                m_JoyAligned.SynchronizationStart -= m_JoyAligned_SynchStart;
                m_JoyAligned.SynchronizationEnd -= m_JoyAligned_SynchEnd;

                m_JoyAligned.Deregister();
                m_JoyAligned.Dispose();
                m_JoyAligned = null;
            }
        }

        /// <summary>
        /// Does nothing; events can arrive only after OpenConnection has created and connected the
        /// collection.
        /// </summary>
        public void StartAcquisition()
        {
        }

        public void StopAcquisition()
        {
            // CloseConnection already tears down the collection, so the following CloseAligned
            // finds a null field and does nothing.
            CloseConnection();
            CloseAligned();
        }

        public void Dispose()
        {
            // Unlike CloseConnection, this does not call Disconnect before deregistering and
            // disposing.
            CloseAligned();
        }

        #region properties

        private string m_Scope;
        private string m_Address;
        private int m_Port1;
        private int m_Port2;
        private JoyAligned m_JoyAligned;

        #endregion
    }
}
