using System;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Data.Types;
using ISerializable = Lanrilin.Framework.ISC.Messaging.ISerializable;

namespace Lanrilin.Framework.ISC.Data
{
	/// <summary>
	/// Defines the methods that shall be implemented by an entity
	/// that can be sent or received as part of a <see cref="ISerializable">ISerializable</see> message
	/// </summary>
	/// <threadsafety static="true" instance="true"/>
    public interface IMessage : IKeyable, IPartitionable, ICloneable
    {
		/// <summary>
		/// Sets the instance of the business object with the provided message
		/// </summary>
		/// <param name="message">Message from which to set the instance</param>
		void FromMessage(Message message);

		/// <summary>
		/// Generates a message from the instance of the business object
		/// </summary>
		/// <returns>The generated message</returns>
		Message ToMessage();

        /// <summary>
        /// Defines the operation for the command
        /// </summary>
        MessageType MessageType {get;}
    }
}
