using System;

namespace Lanrilin.Framework.ISC.Messaging
{
    /// <summary>
    /// Interface to implement in order to be usable as the content of a message
    /// </summary>
    public interface ISerializable : ICloneable
    {
        /// <summary>
        /// Deserialize the implementing instance from the specified stream
        /// </summary>
        /// <param name="stream">Specifies the data to be deserialized</param>
        void Deserialize(byte[] stream);

        /// <summary>
        /// Serialize to a stream the implementing instance
        /// </summary>
        /// <returns>
        /// Returns a byte array with the serialized data
        /// </returns>
        byte[] Serialize();
    }
}
