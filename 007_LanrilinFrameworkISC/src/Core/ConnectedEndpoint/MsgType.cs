/*
 * Message kinds with fixed numeric values 0 to 4, SessionData being 0.
 */
namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    public enum MsgType
    {
        SessionData = 0, SessionOpenRequest = 1, SessionOpenResponse = 2, Control = 3, SessionClose = 4
    }
}
