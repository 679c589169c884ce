using System;

namespace Lanrilin.Framework.ISC.Messaging.Runtime
{
	/// <summary>
	/// Service behavior
	/// </summary>
	public enum ServiceBehavior
	{
		/// <summary>
		/// Members are numbered in declaration order, so Exclusive is zero and is the default value
		/// of the type.
		/// </summary>
		Exclusive,
		
		ActivePassive,
		
		ActiveActive
	}

	/// <summary>
	/// Flags for the service interface
	/// </summary>
	[Flags]
	public enum ServiceInterface
	{
		/// <summary>
		/// Zero means no interface. With this flags enum, test bits with a mask check instead of
		/// comparing equality against Void.
		/// </summary>
		Void = 0x00,

		Executor = 0x01,

		Query = 0x02,

		Publish = 0x04,

		/// <summary>
		/// A combination of flags, not a separate bit: 0x02 | 0x04 = 0x06, which is Query plus
		/// Publish. A value holding only Query or only Publish does not match Observed in full.
		/// </summary>
		Observed = 0x02 | Publish,

		/// <summary>
		/// Next free bit after 0x04. New flags must use further powers of two.
		/// </summary>
		Remote = 0x08
	}	
}
