using System;
using Lanrilin.Framework.ISC.Messaging;

namespace Lanrilin.Framework.ISC.Data.Command
{
	/// <summary>
    /// Interface that defines the ICommand message that can be sent a recevied in the management of a collection
	/// </summary>
    public interface ICommand : ISerializable, ICloneable
    {
		/// <summary>
        /// Defines the operation for the command. The operations and their meaning shall be defined for the collection handling a ICommand.
		/// </summary>
        int Operation { get; }
    }
}
