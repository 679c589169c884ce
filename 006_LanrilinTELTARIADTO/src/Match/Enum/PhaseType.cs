/*
 * Values start at 1, so the default of 0 has no name.
 */
namespace Lanrilin.TELTARIA.DTO.Match.Enum
{
    public enum PhaseType
    {
        Regular = 1,
        Extra = 2,
        PenaltyShootOut = 3
    }
}
