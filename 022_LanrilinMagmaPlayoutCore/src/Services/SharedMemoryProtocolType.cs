/*
 * Selects UDP or TCP for host registration; Udp is the default value, zero.
 */
namespace Lanrilin.Magma.Playout.Core.Services
{
    public enum SharedMemoryProtocolType
    {
        Udp,
        Tcp
    }
}
