/*
 * Abstract contract for a connection to many nodes. Subclasses raise join and leave events with a
 * node name and a message event with the sending node and its bytes. They also implement Start,
 * Stop, Send without a node, SendTo for one named node, and Dispose.
 */
#region Using directives

using System;

using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.Logging;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Core;

#endregion

namespace Lanrilin.Framework.ISC.Messaging.Locator
{    
    public abstract class MultiPointConnectionBase : IDisposable
    {
        public delegate void messageNotify(string node, byte[] msg);
        public delegate void nodeNotify(string node);
        public abstract event nodeNotify joinEvent;
        public abstract event nodeNotify leaveEvent;
        public abstract event messageNotify messageEvent;
        /// <summary>
        /// The base constructor keeps nothing from the configuration, so each subclass must read
        /// its own settings.
        /// </summary>
        public MultiPointConnectionBase(GenericConfiguration config) { }
        public abstract void Start();
        public abstract void Stop();
        public abstract void Send(byte[] msg, int n);
        public abstract void SendTo(string node, byte[] msg, int n);
        public abstract void Dispose();
    }
}
