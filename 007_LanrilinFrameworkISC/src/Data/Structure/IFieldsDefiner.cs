namespace Lanrilin.Framework.ISC.Data.Structure
{
    /// <summary>
    /// Fields definer interface
    /// </summary>
    public interface IFieldsDefiner
    {
        /// <summary>
        /// Returns fields definition
        /// </summary>
        FieldsDefinition GetFieldsDefinition();
    }
}
