/*
 * The first three values equal MarkRequestContextType's numbers; values 3 to 5 exist only here.
 */
namespace Lanrilin.TELTARIA.DTO.Statistic.Enum
{
    public enum StatisticRequestContextType
    {
        Match = 0,
        Tournament = 1,
        MultipleMatch = 2,
        TournamentAllTime = 3,
        MatchEvolution = 4,
        TournamentAllTimeBeforeTournament = 5
    }
}
