/*
 * ShortName implicitly takes 1, the value after Id's 0.
 */
namespace Lanrilin.TELTARIA.DTO.Statistic.Enum
{
    public enum StatisticRankDiscriminant
    {
        Id = 0,
        ShortName
    }
}
