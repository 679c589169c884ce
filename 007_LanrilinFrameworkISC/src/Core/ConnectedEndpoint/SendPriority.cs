/*
 * Priorities accepted by IConnectedEndpoint.Send, ordered low, normal, high (0–2).
 */
namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    public enum SendPriority
    { 
        low, normal, high
    }
}
