/*
 * Message body of the smart session protocol, addressed by a local and a remote path. Each block
 * is one open request, open response, close, data payload or control command. The message type is
 * not part of the bytes: the MsgType given to the constructor decides which tail Serialize writes
 * and Deserialize reads. Static factories build outgoing blocks with Command set to Ok. Incoming
 * blocks are created with their type and then filled by Deserialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Control;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    public class SmartProtocolBlock : ISerializable, ICloneable
    {
        /// <summary>
        /// Set only by the constructor or Clone. Serialize and Deserialize branch on it, so it must
        /// match the type the bytes were written with.
        /// </summary>
        public MsgType MessageType { get; private set; }
        public SmartProtocolCommand Command { get; private set; }
        public String LocalPath { get; protected set; }
        public String RemotePath { get; protected set; }

        public bool Ack { get; private set; }
        public byte[] Data { get; private set; }
        public ControlCommand ControlCommandData { get; private set; }

        public SmartProtocolBlock(MsgType messageType)
        {
            MessageType = messageType;
        }

        private SmartProtocolBlock(MsgType messageType, SmartProtocolCommand command, String localPath, String remotePath) : this(messageType)
        {
            Command = command;
            LocalPath = localPath;
            RemotePath = remotePath;
        }

        /// <summary>
        /// Used only by Clone, which sets every property itself.
        /// </summary>
        private SmartProtocolBlock()
        {
        }

        /// <summary>
        /// Data gets a new array and ControlCommandData its own Clone. The path strings are
        /// immutable, so sharing them is enough.
        /// </summary>
        public virtual Object Clone()
        {
            SmartProtocolBlock block = new SmartProtocolBlock();

            block.MessageType = MessageType;
            block.Command = Command;
            block.LocalPath = LocalPath;
            block.RemotePath = RemotePath;
            block.Ack = Ack;
            if (Data != null)
                block.Data = (Data.Clone() as byte[]);
            if (ControlCommandData != null)
                block.ControlCommandData = (ControlCommandData.Clone() as ControlCommand);

            return block;
        }

        public static SmartProtocolBlock CreateOpenSessionRequest(String localPath, String remotePath)
        {
            SmartProtocolBlock b = new SmartProtocolBlock(MsgType.SessionOpenRequest, SmartProtocolCommand.Ok, localPath, remotePath);
            return b;
        }
        public static SmartProtocolBlock CreateOpenSessionResponse(String localPath, String remotePath, bool ack)
        {
            SmartProtocolBlock b = new SmartProtocolBlock(MsgType.SessionOpenResponse, SmartProtocolCommand.Ok, localPath, remotePath);
            b.Ack = ack;
            return b;
        }
        public static SmartProtocolBlock CreateCloseSessionRequest(String localPath, String remotePath)
        {
            SmartProtocolBlock b = new SmartProtocolBlock(MsgType.SessionClose, SmartProtocolCommand.Ok, localPath, remotePath);
            return b;
        }
        public static SmartProtocolBlock CreateDataBlock(String localPath, String remotePath, byte[] data)
        {
            SmartProtocolBlock b = new SmartProtocolBlock(MsgType.SessionData, SmartProtocolCommand.Ok, localPath, remotePath);
            b.Data = data;
            return b;
        }

        public static SmartProtocolBlock CreateControlCommand(String localPath, String remotePath, ControlCommand controlCommandData)
        {
            SmartProtocolBlock b = new SmartProtocolBlock(MsgType.Control, SmartProtocolCommand.Ok, localPath, remotePath);
            b.ControlCommandData = controlCommandData;
            return b;
        }

        public override string ToString()
        {
            String s = String.Format("Block Type/Local/Remote={0}/{1}/{2}", MessageType, LocalPath, RemotePath);
            return s;
        }

        /// <summary>
        /// Reads the paths in the opposite order from Serialize: the sender's LocalPath lands in
        /// RemotePath and its RemotePath in LocalPath, so each side sees the paths from its own
        /// point of view. A data or control payload is the rest of the stream and carries no
        /// length.
        /// </summary>
        public void Deserialize(byte[] stream)
        {
            int offset = 0;
            Command = (SmartProtocolCommand)ISCContext.Serializer.DeserializeByte(stream, ref offset);
            RemotePath = ISCContext.Serializer.DeserializeString(stream, ref offset);
            LocalPath = ISCContext.Serializer.DeserializeString(stream, ref offset);
            // Types not listed here read nothing beyond the paths.
            switch (MessageType)
            {
                case MsgType.SessionOpenRequest:
                    break;
                case MsgType.SessionOpenResponse:
                    Ack = ISCContext.Serializer.DeserializeBoolean(stream, ref offset);
                    break;
                case MsgType.SessionClose:
                    break;
                case MsgType.SessionData:
                    // A data block serialized with null Data comes back as an empty array, not
                    // null.
                    Data = stream.Skip(offset).ToArray();
                    break;
                case MsgType.Control:
                    ControlCommandData = ControlCommand.FromSerial(stream.Skip(offset).ToArray());
                    break;
            }
        }

        /// <summary>
        /// Layout: a command byte, LocalPath, RemotePath, then the type-specific tail. The tail is
        /// an Ack boolean for open responses, raw bytes for data, the serialized command for
        /// control, and nothing for the other types. Payloads stay last because they carry no
        /// length.
        /// </summary>
        public byte[] Serialize()
        {
            List<byte> s = new List<byte>();
            s.AddRange(ISCContext.Serializer.Serialize((byte)Command));
            s.AddRange(ISCContext.Serializer.Serialize(LocalPath));
            s.AddRange(ISCContext.Serializer.Serialize(RemotePath));
            switch (MessageType)
            {
                case MsgType.SessionOpenRequest:
                    break;
                case MsgType.SessionOpenResponse:
                    s.AddRange(ISCContext.Serializer.Serialize(Ack));
                    break;
                case MsgType.SessionClose:
                    break;
                case MsgType.SessionData:
                    if (Data != null)
                        s.AddRange(Data);
                    break;
                case MsgType.Control:
                    if (ControlCommandData != null)
                        s.AddRange(ControlCommandData.Serialize());
                    break;
            }
            return s.ToArray();
        }
    }
}
