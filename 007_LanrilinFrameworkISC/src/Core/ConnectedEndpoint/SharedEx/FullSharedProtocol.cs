/*
 * Defines the messages exchanged over a shared socket to open, carry data on and close sessions
 * that are keyed by client path and server path. GetMessageID takes the message kind from the
 * first byte, so the receiver can choose the matching class and pass the whole buffer to its
 * byte[] constructor. SPPBasePDU writes id, client path, server path and session token in that
 * order through ISCContext.Serializer. Subclasses append their own fields after these and read
 * them back in the same order, continuing from the shared _offset.
 */
#region using directives

using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Messaging;

#endregion

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint.SharedEx
{
    internal class FullSharedProtocol
    {
        /// <summary>
        /// These numeric values travel on the wire, so both peers must agree on them.
        /// </summary>
        internal enum SPPPDU : byte
        {
            SPP_OPENSESSION_REQ = 0,
            SPP_OPENSESSION_RSP = 1,
            SPP_SESSIONDATA = 2,
            SPP_CLOSESESSION = 3
        };

        /// <summary>
        /// Assumes the serializer writes the leading id as a single byte. An empty array throws
        /// IndexOutOfRangeException here.
        /// </summary>
        internal static SPPPDU GetMessageID(byte[] data)
        {
            return (SPPPDU)data[0];
        }


        internal class SPPBasePDU : ISerializable
        {
            public SPPPDU ID { get; private set; }

            public string ClientPath { get; protected set; }

            public string ServerPath { get; protected set; }

            public string SessionToken { get; protected set; }

            /// <summary>
            /// Base Deserialize advances this past the four header fields, and subclass overrides
            /// continue reading from the same position.
            /// </summary>
            protected int _offset = 0;
            /// <summary>
            /// Serialize appends to this list, which lets subclasses call base.Serialize() and then
            /// add their own fields to the same buffer.
            /// </summary>
            protected System.Collections.Generic.List<byte> _byteStream = new System.Collections.Generic.List<byte>();

            public SPPBasePDU()
            {
            }

            /// <summary>
            /// SessionToken is not set here. The open and close request types fill it in, while the
            /// response and data types leave it unset.
            /// </summary>
            protected SPPBasePDU(SPPPDU id, string clientPath, string serverPath)
            {
                this.ID = id;
                this.ClientPath = clientPath;
                this.ServerPath = serverPath;
            }

            public virtual void Deserialize(byte[] stream)
            {
                this.ID = (SPPPDU)ISCContext.Serializer.DeserializeByte(stream, ref _offset);
                this.ClientPath = ISCContext.Serializer.DeserializeString(stream, ref _offset);
                this.ServerPath = ISCContext.Serializer.DeserializeString(stream, ref _offset);
                this.SessionToken = ISCContext.Serializer.DeserializeString(stream, ref _offset);
            }

            public virtual byte[] Serialize()
            {
                _byteStream.AddRange(ISCContext.Serializer.Serialize((byte)ID));
                _byteStream.AddRange(ISCContext.Serializer.Serialize(ClientPath));
                _byteStream.AddRange(ISCContext.Serializer.Serialize(ServerPath));
                _byteStream.AddRange(ISCContext.Serializer.Serialize(SessionToken));

                return _byteStream.ToArray();
            }

            /// <summary>
            /// Returns null; only SPPOpenSessionReq and SPPCloseSessionReq return a copy.
            /// </summary>
            public virtual object Clone()
            {
                return null;
            }
        }

        internal class SPPOpenSessionReq : SPPBasePDU
        {
            private string _machineName;

            public SPPOpenSessionReq(byte[] data)
            {
                Deserialize(data);
            }

            /// <summary>
            /// The token joins the machine name and a new GUID, for example "host1/" followed by 36
            /// GUID characters.
            /// </summary>
            public SPPOpenSessionReq(string machineName, string clientPath, string serverPath)
                : base(SPPPDU.SPP_OPENSESSION_REQ, clientPath, serverPath)
            {
                this._machineName = machineName;

                // token identifies uniquely a session: machine1/aaaa-bbbb-cccc-dddd
                this.SessionToken = string.Format("{0}/{1}", this._machineName, System.Guid.NewGuid().ToString());
            }

            public override object Clone()
            {
                // Built through the constructor, so the copy gets a freshly generated SessionToken
                // rather than the original's.
                return new SPPOpenSessionReq(this._machineName, this.ClientPath, this.ServerPath);
            }
        }

        internal class SPPOpenSessionRsp : SPPBasePDU
        {
            public bool Ack { get; private set; }

            public SPPOpenSessionRsp(byte[] data)
            {
                Deserialize(data);
            }

            public SPPOpenSessionRsp(string clientPath, string serverPath, bool ack)
                : base(SPPPDU.SPP_OPENSESSION_RSP, clientPath, serverPath)
            {
                Ack = ack;
            }

            /// <summary>
            /// Ack comes directly after the four header fields.
            /// </summary>
            public override void Deserialize(byte[] stream)
            {
                base.Deserialize(stream);
                this.Ack = ISCContext.Serializer.DeserializeBoolean(stream, ref _offset);
            }

            public override byte[] Serialize()
            {
                // The return value is ignored because the header already sits in _byteStream.
                base.Serialize();
                _byteStream.AddRange(ISCContext.Serializer.Serialize(Ack));

                return _byteStream.ToArray();
            }

            public override object Clone()
            {
                return null;
            }
        }

        internal class SPPSessionData : SPPBasePDU
        {
            public byte[] Data { get; private set; }

            public SPPSessionData(byte[] data)
            {
                Deserialize(data);
            }

            public SPPSessionData(string clientPath, string serverPath, byte[] pduData)
                : base(SPPPDU.SPP_SESSIONDATA, clientPath, serverPath)
            {
                this.Data = pduData;
            }

            /// <summary>
            /// The payload has no length prefix and is simply everything after the header. For a
            /// 100-byte buffer with a 40-byte header, Data holds the last 60 bytes.
            /// </summary>
            public override void Deserialize(byte[] stream)
            {
                base.Deserialize(stream);
                this.Data = stream.Skip(this._offset).ToArray();
            }

            public override byte[] Serialize()
            {
                base.Serialize();
                // Written raw and last, so the receiver takes the end of the buffer as the end of
                // the payload.
                _byteStream.AddRange(Data);

                return _byteStream.ToArray();
            }

            public override object Clone()
            {
                return null;
            }
        }

        internal class SPPCloseSessionReq : SPPBasePDU
        {
            private string _machineName;

            public SPPCloseSessionReq(byte[] data)
            {
                Deserialize(data);
            }

            /// <summary>
            /// Like the open request, it generates a new session token rather than reusing the one
            /// from the open.
            /// </summary>
            public SPPCloseSessionReq(string machineName, string clientPath, string serverPath)
                : base(SPPPDU.SPP_CLOSESESSION, clientPath, serverPath)
            {
                this._machineName = machineName;

                // token identifies uniquely a session: machine1/aaaa-bbbb-cccc-dddd
                this.SessionToken = string.Format("{0}/{1}", this._machineName, System.Guid.NewGuid().ToString());
            }

            public override object Clone()
            {
                return new SPPCloseSessionReq(this._machineName, ClientPath, ServerPath);
            }
        }


    }
}
