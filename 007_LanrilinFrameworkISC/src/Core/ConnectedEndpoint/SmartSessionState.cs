/*
 * Eight session states, implicitly numbered 0 to 7, from Pending to Removed.
 */
namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    public enum SmartSessionState
    {
        Pending,
        Requesting,
        Established,
        Refused,
        Closed,
        Disconnected,
        Aborted,
        Removed
    }
}
