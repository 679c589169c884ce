/*
 * Represents one connection to a graphics playout engine and turns abstract playout commands into
 * engine-specific strings sent over an IServerComm. CreateNew picks a subclass by engine type. The
 * constructor asks that subclass for a packet builder, creates the communication object from it,
 * subscribes to its events and then applies Enabled, which connects or disconnects. Connected
 * mirrors the communication object's ConnectionStatus, and Send forwards text only while
 * connected, through InternalSend, where subclasses add their framing. Optional string attachments
 * are copied at construction, shown as a multi-line label and read back as typed values through
 * TypeDescriptor converters.
 */
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Common.SocketLib;
using Lanrilin.Magma.Playout.Core.GraphicServers.Implementations;
using Lanrilin.Magma.Playout.Core.GraphicServers.Interpreter;
using Lanrilin.Magma.Playout.Core.ServerComm;
using MvvmFoundation.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace Lanrilin.Magma.Playout.Core.GraphicServers
{
    public abstract class GraphicServer : ObservableObject, IDisposable
    {
        public enum EngineType
        {
            D3U,
            VIZ_ENGINE,
            VIZ_TRIO,
            MOS,
            Exodus,
            None
        }
        /// <summary>
        /// D3uGraphicServer reads this to choose between its production and editor command sets;
        /// Preview matches neither of its branches, so it builds no command.
        /// </summary>
        public enum ServiceType
        {
            PROD,
            EDIT,
            Preview
        }

        private string s_name;
        public string  Name
		{ 
			get { return s_name; } 
			set 
            {
                if (s_name != value)
                {
				    s_name = value; 
			        RaisePropertyChanged("Name");
                }
			} 
		}

		private bool m_enabled;
		public bool Enabled 
		{ 
			get { return m_enabled; } 
			set 
			{
                // Acts only on a change. Because the field starts false, a server created with
                // bEnabled false never calls Disconnect, and setting true twice connects once.
                if (m_enabled != value)
                {
					m_enabled = value;
					RaisePropertyChanged("Enabled");

					// A failing Connect or Disconnect is logged and swallowed, and the property
					// keeps its new value even though the connection did not follow.
					try
					{
						if (m_enabled == true)
							ServerComm.Connect();
						else
							ServerComm.Disconnect();
					}
					catch (Exception ex)
					{
						Log.WriteError("GraphicServer set Enabled failed with exception: {0}", ex);
					}
				}
			} 
		}          

        private bool m_connected;
		public bool Connected
		{ 
			get { return m_connected; } 
			// Set only from ServerCommPropertyChanged, so it follows the communication object's
			// reported status rather than Enabled.
			private set 
            {
                if (m_connected != value)
                {
                    m_connected = value;
                    RaisePropertyChanged("Connected");
                }
			} 
		}

        private string _attachmentsLabel;
        public string AttachmentsLabel
        {
            get { return _attachmentsLabel; }
            // Written only by BuildAttachmentTooltip; it stays null when there are no attachments.
            private set
            {
                if (_attachmentsLabel != value)
                {
                    _attachmentsLabel = value;
                    RaisePropertyChanged("AttachmentsLabel");
                }
            }
        }
        public string Language { get; set; }
        public EngineType Engine { get; private set; }
        public ServiceType Service { get; private set; }
        public IServerComm ServerComm { get; private set; }
        
        /// <summary>
        /// Shared by all instances, so every use must hold _stringBuilderLock; it is cleared before
        /// each tooltip is built.
        /// </summary>
        private static StringBuilder _stringBuilder = new StringBuilder(512);
        private static object _stringBuilderLock = new object();
        /// <summary>
        /// The D3U, Viz Engine and Viz Trio servers all chain to the seven-argument base
        /// constructor, which sets this to a copy of the given attachments or to an empty
        /// dictionary.
        /// </summary>
        private readonly Dictionary<string, string> _attachments;

        public static GraphicServer CreateNew(string sName, string sLanguage, EngineType engine, string sConnection, bool bEnabled, ServiceType service)
        {
            return CreateNew(sName, sLanguage, engine, sConnection, bEnabled, service, null);
        }
        public static GraphicServer CreateNew(string sName, string sLanguage, EngineType engine, string sConnection, bool bEnabled, ServiceType service, Dictionary<string, string> attachments)
        {
            // Only D3U, VIZ_ENGINE and VIZ_TRIO have a server class; MOS, Exodus and None throw
            // ArgumentOutOfRangeException.
            switch (engine)
            {
                case EngineType.D3U:
                    return new D3uGraphicServer(sName, sLanguage, engine, sConnection, bEnabled, service, attachments);

                case EngineType.VIZ_ENGINE:
                    return new VizEngineGraphicServer(sName, sLanguage, engine, sConnection, bEnabled, service, attachments);

                case EngineType.VIZ_TRIO:
                    return new VizTrioGraphicServer(sName, sLanguage, engine, sConnection, bEnabled, service, attachments);

                default:
                    {
                        throw new ArgumentOutOfRangeException("EngineType not valid: " + engine);
                    }
            }
        }

        /// <summary>
        /// Returns a new wrapper on each call, so each caller gets its own interpreter state.
        /// Engines without an implementation get a wrapper around null, whose Interpret throws
        /// InvalidOperationException and whose name getters return null.
        /// </summary>
        public EngineCommandInterpreter InstantiateInterpreter()
        {
            switch (Engine)
            {
                case EngineType.VIZ_ENGINE:
                    return new EngineCommandInterpreter(new Interpreter.Implementations.VizEngineCommandInterpreter());
                case EngineType.VIZ_TRIO:
                    return new EngineCommandInterpreter(new Interpreter.Implementations.VizTrioCommandInterpreter());
                case EngineType.D3U:
                    return new EngineCommandInterpreter(new Interpreter.Implementations.D3uCommandInterpreter());
                default:
                    return new EngineCommandInterpreter(null);
            }
        }

        protected GraphicServer(string sName, string sLanguage, EngineType engine, string sConnection, bool bEnabled, ServiceType service)
        {
            Name = sName;
            Language = sLanguage;
            Engine = engine;
            Service = service;
            // GetPacketBuilder is virtual and runs here, before the subclass constructor body, so
            // an override must not rely on instance fields set there; the Viz and D3U overrides
            // build from constants only.
            ServerComm = ServerCommFactory.Create(engine, sConnection, GetPacketBuilder());
            // Handlers are attached before Enabled is applied, so any status change raised during
            // Connect already reaches ServerCommPropertyChanged.
            ServerComm.AsyncException += ServerCommAsyncException;
            ServerComm.PropertyChanged += ServerCommPropertyChanged;
            ServerComm.PacketSent += ServerCommPacketSent;
            ServerComm.PacketReceived += ServerCommPacketReceived;
            Enabled = bEnabled;
        }

        protected GraphicServer(string sName, string sLanguage, EngineType engine, string sConnection, bool bEnabled, ServiceType service, Dictionary<string, string> attachments) : 
            this (sName, sLanguage,engine, sConnection, bEnabled, service)
        {
            // Copied so that later changes to the caller's dictionary do not alter this server's
            // attachments or its label. This runs after the chained constructor, including its
            // connect attempt.
            _attachments = attachments != null ? new Dictionary<string, string>(attachments) : new Dictionary<string, string>();
            BuildAttachmentTooltip();
        }

		protected static Logger Log
		{
			get { return Logger.Get("Core"); }
		}

		/// <summary>
		/// Exceptions from logging are swallowed so nothing propagates back into the communication
		/// object that raised the event; both packet handlers do the same.
		/// </summary>
		private void ServerCommAsyncException(IServerComm sender, Exception exception)
		{
            try
            {
                Log.WriteError("GraphicServer {0} AsyncException: {1}", GetLogServerName(), exception);
            }
            catch (Exception) { }
		}

		private void ServerCommPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "ConnectionStatus")
			{
				// Any status other than CONNECTED counts as not connected.
				Connected = ServerComm.ConnectionStatus == ConnectionStatusType.CONNECTED;
			}
		}

		private void ServerCommPacketSent(IServerComm sender, string sPacket)
		{
			try
			{
				Log.WriteDebug("GraphicServer {0} PacketSent: {1}", GetLogServerName(), sPacket ?? "");
            }
            catch {}
		}

		private void ServerCommPacketReceived(IServerComm sender, string sPacket)
		{
			try
			{
				Log.WriteDebug("GraphicServer PacketReceived: {0}", sPacket ?? "");
            }
            catch { }
		}

		private void BuildAttachmentTooltip()
        {
            // With no attachments, AttachmentsLabel keeps its previous value, which is null after
            // construction.
            if (_attachments == null || _attachments.Count == 0)
                return;

            try
            {
                string tooltip = null;
                lock (_stringBuilderLock)
                {
                    _stringBuilder.Clear();
                    bool first = true;

                    // Entries are joined with a newline in dictionary enumeration order and no
                    // trailing newline. For example, host=a and port=5000 give "host : a", a
                    // newline, then "port : 5000".
                    foreach (KeyValuePair<string, string> kvp in _attachments)
                    {
                        if (!first)
                        {
                            _stringBuilder.Append("\n");
                        }
                        else
                        {
                            first = false;
                        }
                        _stringBuilder.Append(kvp.Key);
                        _stringBuilder.Append(" : ");
                        _stringBuilder.Append(kvp.Value);
                    }

                    tooltip = _stringBuilder.ToString();
                }
                AttachmentsLabel = tooltip;
            }
            catch (Exception) { }
        }

        private object GetAttachmentValue(string name)
        {
            if (!_attachments.TryGetValue(name, out string val))
                return null;
            return val;
        }

        /// <summary>
        /// Checks that the raw string would convert to T without converting it. A stored "5000"
        /// makes HasAttachment&lt;int&gt; true, "abc" makes it false, and a missing name returns
        /// false.
        /// </summary>
        public bool HasAttachment<T>(string name)
        {
            object value = GetAttachmentValue(name);
            if (value == null)
                return false;

            var converter = TypeDescriptor.GetConverter(typeof(T));
            return converter.IsValid(value);
        }

        /// <summary>
        /// Makes the same checks as HasAttachment, then converts; on any failure value is
        /// default(T), for example 0 for int.
        /// </summary>
        public bool TryGetAttachmentValue<T>(string name, out T value)
        {
            object rawVal = GetAttachmentValue(name);
            if (rawVal == null)
            {
                value = default(T);
                return false;
            }

            var converter = TypeDescriptor.GetConverter(typeof(T));
            if (!converter.IsValid(rawVal))
            {
                value = default(T);
                return false;
            }

            value = (T)converter.ConvertFrom(rawVal);
            return true;
        }

        private string GetLogServerName()
        {
            if (this.Name == null)
                return string.Empty;
            return this.Name;
        }

        /// <summary>
        /// Implementations return null for commands they do not map.
        /// </summary>
        public abstract string GetCommandString(GraphicServerCommand command, string sLayer = null, string sChannel = null, params object[] parameters);

        public void Send(string command)
        {
            InternalSend(command);
        }

        protected virtual void InternalSend(string command)
        {
            // Commands sent while disconnected are dropped without logging or error.
            if (!Connected)
                return;

            try
            {
                ServerComm.Send(command);
            }
            catch (Exception e)
            {
                Log.WriteError("GraphicServer Send exception {0}", e);
            }
        }        

        /// <summary>
        /// Supplies the framing used by the communication object; it is called once, from the base
        /// constructor.
        /// </summary>
        protected abstract IPacketBuilder GetPacketBuilder();
        public void Dispose()
    	{
            // After disposal ServerComm is null, so the server must not be used again.
            ServerComm.Dispose();
            ServerComm = null;
        }
    }
}
