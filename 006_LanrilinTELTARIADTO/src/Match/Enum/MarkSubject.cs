/*
 * Numbering starts at 1, so zero has no name.
 */
namespace Lanrilin.TELTARIA.DTO.Match.Enum
{
    public enum MarkSubject
    {
        Team = 1,
        Player = 2,
        Ball = 3,
        Official = 4,
        Staff = 5,
        Match = 6,

        Other = 99
    }
}
