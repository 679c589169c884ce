namespace Lanrilin.TELTARIA.DTO
{
    /// <summary>
    /// The data contract namespace of the CDWS service, written out as a literal by most DTOs.
    /// </summary>
    public static class Constants
    {
        public const string DTO_DEFAULT_NS = "http://www.lanrilin.com/cdws/";
    }
}
