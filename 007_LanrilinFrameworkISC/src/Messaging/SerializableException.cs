/*
 * Holds an exception's type name, message, source and inner-exception chain as plain data that can
 * be written to bytes and rebuilt, on top of the framework's ISCException base. Wrapping an
 * Exception copies these values and recursively wraps each inner exception. Deserialize restores
 * them in the fixed field order that Serialize uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lanrilin.Framework.ISC.Core;
namespace Lanrilin.Framework.ISC.Messaging
{
    public class SerializableException : ISCException, ISerializable, ICloneable 
    {
        private string _message;

        public string TypeName { get; private set; }

        /// <summary>
        /// Returns the stored copy rather than the base message, so a deserialized instance reports
        /// the message read from the stream.
        /// </summary>
        public override String Message { get { return _message; } }

        public SerializableException InnerException { get; private set; }


        internal SerializableException()
        {
        }

        internal SerializableException(byte[] serialized)
        {
            Deserialize(serialized);
        }

        internal SerializableException(Exception e) : base(e.Message)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e", "Invalid null exception to serialize");
            }

            LogError("Serializing exception '{0}'\r\nStack:\n\r{1}", e.Message, e.StackTrace);

            _message = e.Message;
            // Only the short type name is kept, not the namespace or assembly.
            TypeName = e.GetType().Name;
            Source = e.Source;

            if (e.InnerException != null)
            {
                InnerException = new SerializableException(e.InnerException);

            }
        }

        /// <summary>
        /// The text is wrapped in a plain Exception, so TypeName becomes "Exception".
        /// </summary>
        internal SerializableException(string errorMessage):this(new Exception(errorMessage))
        {
        }


        #region ISerializable Members

        public void Deserialize(byte[] stream)
        {
            int offset = 0;
            TypeName = ISCContext.Serializer.DeserializeString(stream, ref offset);
            _message = ISCContext.Serializer.DeserializeString(stream, ref offset);
            Source = ISCContext.Serializer.DeserializeString(stream, ref offset);
            // The inner chain is read recursively, using a fresh empty instance as the target.
            InnerException = ISCContext.Serializer.Deserialize<SerializableException>(stream, new SerializableException(), ref offset);
        }

        public byte[] Serialize()
        {
            var buffer = new List<byte>();
            buffer.AddRange(ISCContext.Serializer.Serialize(TypeName));
            buffer.AddRange(ISCContext.Serializer.Serialize(Message));
            buffer.AddRange(ISCContext.Serializer.Serialize(Source));
            buffer.AddRange(ISCContext.Serializer.Serialize(InnerException));
            return buffer.ToArray();
        }

        #endregion


        #region ICloneable Members

        public object Clone()
        {
            return this.MemberwiseClone();
        }

        #endregion

    }
}
