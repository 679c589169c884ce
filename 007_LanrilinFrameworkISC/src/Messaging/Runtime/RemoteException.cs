using System;

namespace Lanrilin.Framework.ISC.Messaging.Runtime
{
	/// <summary>
	/// An exception sent back to a requester in place of a reply.
	/// </summary>
	public class RemoteException : SerializableException
	{
		public RemoteException()
		{
		}

		public RemoteException(Exception e)
			: base(e)
		{
		}
	}
}
