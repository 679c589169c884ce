/*
 * Plain enum; a zero or unset field reads as Default, not Sum.
 */
namespace Lanrilin.TELTARIA.DTO.Statistic.Enum
{
    public enum StatisticAggregationMode
    {
        Default = 0,
        Sum = 1,
        Average = 2,
        Min = 3,
        Max = 4,
        First = 5,
        Last = 6
    }
}
