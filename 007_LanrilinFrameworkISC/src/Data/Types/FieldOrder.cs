namespace Lanrilin.Framework.ISC.Data.Types
{
    /// <summary>
    /// Defines the order of the items listed (ascending or descending)
    /// </summary>
    public enum FieldOrder
    {
        /// <summary>
        /// Ascending order
        /// </summary>
        Ascending,
        
        /// <summary>
        /// Descending order
        /// </summary>
        Descending
    }
}
