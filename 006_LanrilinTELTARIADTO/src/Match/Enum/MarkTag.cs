/*
 * Long-based flags that name what a mark is. Unlike MarkAttribute it declares no None member, so a
 * zero value has no name and prints as 0. Bits 0 through 42 each belong to exactly one member, in
 * declaration order. Tags combine by OR, e.g. Touches_Shot | BigChance = 0x40000 | 0x4_0000_0000 =
 * 0x4_0004_0000.
 */
using System;

namespace Lanrilin.TELTARIA.DTO.Match.Enum
{
    [Flags]
    public enum MarkTag : long
    {
        /// <summary>
        /// BallTouch_Touch is bit 0. The hex here is written as two 8-digit halves, while the
        /// sibling enums group digits by four; the values mean the same either way.
        /// </summary>
        BallTouch_Touch                 = 0x00000000_00000001,

        MatchWhistles_Goal              = 0x00000000_00000002,
        MatchWhistles_Yellowcard        = 0x00000000_00000004,
        MatchWhistles_RedCard           = 0x00000000_00000008,
        MatchWhistles_Substitution      = 0x00000000_00000010,
        MatchWhistles_Offside           = 0x00000000_00000020,
        MatchWhistles_Foul              = 0x00000000_00000040,
        MatchWhistles_GoalkeeperChangeCurrent = 0x00000000_00000080, //GKILCHANGE,
        MatchWhistles_PlayerInjury      = 0x00000000_00000100,
        MatchWhistles_Tosscoin          = 0x00000000_00000200,

        MatchTiming_StartTime           = 0x00000000_00000400,
        MatchTiming_EndTime             = 0x00000000_00000800,
        MatchTiming_CurrentPhase        = 0x00000000_00001000,
        MatchTiming_InjuryTime          = 0x00000000_00002000,
        MatchTiming_PauseTime           = 0x00000000_00004000,
        MatchTiming_Suspension          = 0x00000000_00008000,
        MatchTiming_Timeout             = 0x00000000_00010000,
        MatchTiming_ResumeTime          = 0x00000000_00020000,

        Touches_Shot                    = 0x00000000_00040000,
        /// <summary>
        /// MatchWhistles_Penalty is bit 19, which falls inside the run of Touches_ values, so only
        /// the prefix marks its group.
        /// </summary>
        MatchWhistles_Penalty           = 0x00000000_00080000,
        Touches_Corner                  = 0x00000000_00100000,
        Touches_Save                    = 0x00000000_00200000,
        Touches_Dribbling               = 0x00000000_00400000, //Take-on
        Touches_FastBreak               = 0x00000000_00800000,
        Touches_Tackle                  = 0x00000000_01000000,
        Touches_Clearance               = 0x00000000_02000000,
        Touches_SoloRun                 = 0x00000000_04000000,
        Touches_Attack                  = 0x00000000_08000000, //"Action" -> "Attack". Irriconciliable with Action
        Touches_FreeKick                = 0x00000000_10000000,
        Touches_DroppedBall             = 0x00000000_20000000,
        Touches_ThrowIn                 = 0x00000000_40000000,

        /// <summary>
        /// Action_TimeMarker is bit 31, the top of the lower 32 bits; the members after it need the
        /// long base type.
        /// </summary>
        Action_TimeMarker               = 0x00000000_80000000,
        ManOfTheMatch                   = 0x00000001_00000000,

        Sprint                          = 0x00000002_00000000,  //Old Racing flag
        BigChance                       = 0x00000004_00000000,
        Action                          = 0x00000008_00000000, //Irriconciliable with Touches_Attack
        PlayingLeft                     = 0x00000010_00000000,
        PenaltyGoalPosition             = 0x00000020_00000000,

        Touches_Claim                   = 0x00000040_00000000, //"Comming out of the goalpost",  //"Catching the ball"
        Touches_AerialDuel              = 0x00000080_00000000,
        Touches_Punch                   = 0x00000100_00000000, //"Punch away"

        Skill                           = 0x00000200_00000000, //"Flick-on"

        /// <summary>
        /// Break holds bit 42, the highest in use, so a new tag would take 0x00000800_00000000.
        /// </summary>
        Break                           = 0x00000400_00000000  //Break in play; a cooling break also carries the MatchTiming_CoolingBreak attribute
    }
}
