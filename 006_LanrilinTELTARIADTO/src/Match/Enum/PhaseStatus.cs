/*
 * Powers of two without Flags, so combined values print as numbers.
 */
namespace Lanrilin.TELTARIA.DTO.Match.Enum
{
    public enum PhaseStatus
    {
        None = 0,
        Current = 1,
        Running = 2,
        Paused = 4,
        Suspended = 8,
        Completed = 16
    }
}
