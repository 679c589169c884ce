/*
 * Match is 0, so an unset field reads as Match.
 */
namespace Lanrilin.TELTARIA.DTO.Match.Enum
{
    public enum MarkRequestContextType
    {
        Match = 0,
        Tournament = 1,
        MultipleMatch = 2
    }
}
