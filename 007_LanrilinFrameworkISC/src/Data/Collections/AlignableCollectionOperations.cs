namespace Lanrilin.Framework.ISC.Data.Collections
{
	/// <summary>
	/// Defines the operations available on alignable collections
	/// </summary>
	internal enum AlignableCollectionOperations
	{
		/// <summary>
		/// Values are numbered from zero in declaration order, so inserting or reordering members
		/// changes the number of every member after the change.
		/// </summary>
		Add,
		Clear,
		Destroy,
		Remove,
		Reset,
		Set,
		Update
	}
}
