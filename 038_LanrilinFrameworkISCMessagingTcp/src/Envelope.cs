using System;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Messaging;

namespace ISC.Messaging.Tcp
{
    /// <summary>
    /// What a data frame carries. Control commands travel apart, as the transport's own control
    /// frames (IConnectedEndpoint.SendCommand).
    /// </summary>
    internal enum EnvelopeKind : byte
    {
        /// <summary>Server to client: the connection is accepted (the client is connected).</summary>
        Accepted = 1,
        /// <summary>Client to publisher: send me the published messages.</summary>
        Subscribe = 2,
        /// <summary>Publisher to subscriber: one published message.</summary>
        Message = 3,
        /// <summary>Requester to executor: a request, by id.</summary>
        Request = 4,
        /// <summary>Executor to requester: a reply to the request id, more to follow.</summary>
        Reply = 5,
        /// <summary>Executor to requester: the last reply to the request id.</summary>
        LastReply = 6,
        /// <summary>Executor to requester: a RemoteException ends the request id.</summary>
        Exception = 7,
        /// <summary>Requester to executor: the request id is given up.</summary>
        Abort = 8
    }

    /// <summary>
    /// A data frame: the kind (1 byte), the request id (8 bytes, 0 when none) and the body, the
    /// serialized message. The transport frames each one (type and length) on the stream.
    /// </summary>
    internal static class Envelope
    {
        private const int HeaderSize = 9;

        /// <summary>
        /// Where an endpoint is reached: every service on one address shares its port, each at the
        /// path made of its identifier ("scope/subject[.partition]/interfaces"), which the clients
        /// of that service (and partition) carry too. A SmartLink address (ip:port#path) is taken
        /// as it is.
        /// </summary>
        internal static string TransportAddress(EndpointAddress endpoint)
        {
            return endpoint.Address.Contains("#") ? endpoint.Address : endpoint.Address + "/" + Uri.EscapeDataString(endpoint.Identifier ?? "");
        }

        internal static byte[] Pack(EnvelopeKind kind, long id, byte[] body)
        {
            var frame = new byte[HeaderSize + (body == null ? 0 : body.Length)];
            frame[0] = (byte)kind;
            BitConverter.GetBytes(id).CopyTo(frame, 1);
            if (body != null)
                body.CopyTo(frame, HeaderSize);
            return frame;
        }

        internal static EnvelopeKind Unpack(byte[] frame, out long id, out byte[] body)
        {
            if (frame.Length < HeaderSize)
                throw new FormatException(string.Format("Frame of {0} bytes is shorter than its header", frame.Length));
            id = BitConverter.ToInt64(frame, 1);
            body = ISCContext.Serializer.Slice(frame, HeaderSize);
            return (EnvelopeKind)frame[0];
        }

        /// <summary>A copy of the prototype read from body; a body it cannot read is a MessageMismatchException.</summary>
        internal static T Read<T>(T prototype, byte[] body) where T : class, ISerializable
        {
            var message = (T)prototype.Clone();
            try
            {
                message.Deserialize(body);
            }
            catch (Exception e)
            {
                throw new MessageMismatchException(typeof(T).Name, e);
            }
            return message;
        }
    }
}
