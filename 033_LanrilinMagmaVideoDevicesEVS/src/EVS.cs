/*
 * Declares three enums for this namespace: EVS channel kinds, video control types and match phase
 * codes.
 */
#region Imports

using System.IO.Ports;
using Lanrilin.Framework.Logging;
#endregion

namespace Lanrilin.Magma.VideoDevices.EVS
{
    #region EVSChannelType
    public enum EVSChannelType
    {
        EVSRecordChannel,
        EVSPlayoutChannel
    }
    #endregion

    #region VideoControlType
    /// <summary>
    /// Values are implicit and follow declaration order, from Record as 0 to Separator as 19, so
    /// inserting a member shifts every later value.
    /// </summary>
    public enum VideoControlType
    {
        Record,
        Pause,
        Play,
        Stop,
        Rewind,
        Fastfwd,
        Warp,
        JogP,
        JogN,
        ShuttleP,
        ShuttleN,
        GoTo,
        DelayLabel,
        DelayUp,
        DelayValue,
        DelayDown,
        SynchPoint,
        TcDisplay,
        ProxySwitch,
        Separator
    }
    #endregion

    #region CRS_PhaseCode
    /// <summary>
    /// Explicit values keep each phase's number independent of member order.
    /// </summary>
    public enum CRS_PhaseCode
    {
        Final = 0,
        FirstHalf = 1,
        SecondHalf = 2,
        FirstExtraTime = 3,
        SecondExtraTime = 4,
        PenaltyShootOut = 5,
        SuddenDeath = 6,
    }
    #endregion
}
