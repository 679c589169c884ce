/*
 * Long-based bit flags that qualify a mark. The name prefixes group the members, but their values
 * interleave across groups, so a set of attributes is one OR of independent bits. For example,
 * Touches_OnTarget | Touches_FirstTime = 0x10000 | 0x800000 = 0x810000, and HasFlag or a mask
 * tests each part.
 */
using System;

namespace Lanrilin.TELTARIA.DTO.Match.Enum
{
    [Flags]
    public enum MarkAttribute : long
    {
        None = 0,

        BallTouch_Cross = 0x0000_0000_0000_0001,
        BallTouch_Kickoff = 0x0000_0000_0000_0002,
        BallTouch_WrongControl = 0x0000_0000_0000_0004, //PassWrongControl
        /// <summary>
        /// Members are not declared in bit order: Assist uses bit 38, while AssistUnintentional,
        /// two lines below, uses bit 19.
        /// </summary>
        BallTouch_Assist = 0x0000_0040_0000_0000,
        BallTouch_Deviation = 0x0000_0200_0000_0000,
        BallTouch_AssistUnintentional = 0x0000_0000_0008_0000,
        BallTouch_Delivery = 0x0000_0400_0000_0000,

        MatchWhistles_Owngoal = 0x0000_0000_0000_0008,
        MatchWhistles_Halftime = 0x0000_0000_0000_0010, //"Half time"
        MatchWhistles_Goalkeeper = 0x0000_0000_0000_0020, //"GKil Change" -> "ChangedGK" 
        MatchWhistles_Handball = 0x0000_0000_0000_0040, //"Hands" -> "Handball"
        MatchWhistles_Simulation = 0x0000_0000_0000_0080,
        MatchWhistles_Speechplay = 0x0000_0000_0000_0100, //"Speerplay" -> "SpeechPlay"
        MatchWhistles_PlayerOut = 0x0000_0100_0000_0000, //"WhistleOut"

        MatchTiming_EndMatch = 0x0000_0000_0000_0200,
        MatchTiming_Effective = 0x0000_0000_0000_0800,

        Touches_Blocked = 0x0000_0000_0000_1000,
        Touches_OffTarget = 0x0000_0000_0000_2000,
        Touches_OnBar = 0x0000_0000_0000_4000,
        Touches_OnPost = 0x0000_0000_0000_8000,
        Touches_OnTarget = 0x0000_0000_0001_0000,
        Touches_Handball = 0x0000_0000_0002_0000,
        Touches_Wrong = 0x0000_0000_0004_0000,
        Touches_FirstTime = 0x0000_0000_0080_0000,
        Touches_Volley = 0x0000_0000_0100_0000,
        Touches_SecondPenalty = 0x0000_0000_0200_0000,
        Touches_Delivery = 0x0000_0000_0400_0000,
        Touches_Short = 0x0000_0000_0800_0000,
        Touches_Medium = 0x0000_0000_1000_0000,
        Touches_Long = 0x0000_0000_2000_0000,

        Touches_Interception = 0x0000_0000_4000_0000,
        Touches_NoGainingTheBall = 0x0000_0000_8000_0000,
        Touches_RunOnly = 0x0000_0001_0000_0000,
        Touches_Direct = 0x0000_0002_0000_0000,
        Touches_Indirect = 0x0000_0004_0000_0000,
        Touches_GoalkeeperKick = 0x0000_0008_0000_0000,

        Action_TimeMarker_In = 0x0000_0010_0000_0000,
        Action_TimeMarker_Out = 0x0000_0020_0000_0000,

        Sprint_Start = 0x0000_0800_0000_0000,
        Sprint_Stop = 0x0000_1000_0000_0000,

        Dangerous = 0x0000_2000_0000_0000,
        CounterAttack = 0x0000_4000_0000_0000,

        OrganizedAttack = 0x0008_0000_0000_0000,
        Zone_Attack_Left = 0x0000_8000_0000_0000,
        Zone_Attack_Center = 0x0001_0000_0000_0000,
        Zone_Attack_Right = 0x0002_0000_0000_0000,

        SinglePlayerOffence = 0x0004_0000_0000_0000,

        /// <summary>
        /// Successful and Failed are separate bits, so nothing in the type stops both being set on
        /// one value.
        /// </summary>
        Successful = 0x0010_0000_0000_0000,
        Failed = 0x0020_0000_0000_0000,

        Left = 0x0040_0000_0000_0000,
        Right = 0x0080_0000_0000_0000,

        MatchTiming_CoolingBreak = 0x0100_0000_0000_0000,

        High = 0x0400_0000_0000_0000,
        Low = 0x0800_0000_0000_0000,

        /// <summary>
        /// Overhead takes 0x400, the bit between MatchTiming_EndMatch (0x200) and
        /// MatchTiming_Effective (0x800).
        /// </summary>
        Overhead = 0x0000_0000_0000_0400,

        CausingPenalty = 0x0000_0000_0010_0000,

        /// <summary>
        /// Recipient is bit 60, the highest bit any member sets, so every combination stays
        /// positive in the signed long.
        /// </summary>
        Recipient = 0x1000_0000_0000_0000 //the player received the ball
    }
}
