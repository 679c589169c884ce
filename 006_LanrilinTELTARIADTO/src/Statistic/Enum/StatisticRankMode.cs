/*
 * Ascending is implicitly 1 and Descending 2; zero means NoRanking.
 */
namespace Lanrilin.TELTARIA.DTO.Statistic.Enum
{
    public enum StatisticRankMode
    {
        NoRanking = 0,
        Ascending,
        Descending
    }
}
