namespace Lanrilin.Framework.ISC.Data.Structure
{
	/// <summary>
	/// Field properties (see <see cref="FieldDefinition"/> class)
	/// </summary>
    public enum FieldProperty
	{
		/// <summary>
		/// For nullable fields informs that it is present or not
		/// </summary>
        IsBorn = 1,
		/// <summary>
		/// For readeable fields informs that it is null or not
		/// </summary>
        IsNull = 2
	}
}
