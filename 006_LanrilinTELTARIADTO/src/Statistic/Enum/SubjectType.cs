/*
 * Positive values equal MarkSubject's numbers; All (0) and the negative values have no counterpart
 * there.
 */
namespace Lanrilin.TELTARIA.DTO.Statistic.Enum
{
    public enum SubjectType
    {
        All = 0,
        Match = 6,
        Team = 1,
        Player = 2,
        Staff = 5,
        Official = 4,
        PlayersOfTeam = -1,
        SquadListOfTeam = -2
    }
}
