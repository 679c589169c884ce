/*
 * Bit flags, stored as a long, that describe a ball touch in passing terms: where the ball went,
 * whether a pass was completed or interrupted, what possession change it marks and where the ball
 * came from. Several bits combine in one value, e.g. WentToSameTeam | CountAsPass = 0x1 | 0x20 =
 * 0x21.
 */
using System;

namespace Lanrilin.TELTARIA.DTO.Match.Enum
{
    [Flags]
    public enum BallTouchPassingStatus : long
    {
        None = 0,

        //Counter for pass completed
        WentToSameTeam                          = 0x0000_0000_0000_0001,
        WentToSamePlayer                        = 0x0000_0000_0000_0002,
        WentToOtherTeam                         = 0x0000_0000_0000_0004,

        //Counter for pass not completed
        WentOut                                 = 0x0000_0000_0000_0008,
        WasWhistled                             = 0x0000_0000_0000_0010,

        //Meaning for pass completed
        CountAsPass                             = 0x0000_0000_0000_0020,
        DeliveryIntoAttackingThird              = 0x0000_0000_0000_0040,
        DeliveryIntoPenaltyArea                 = 0x0000_0000_0000_0080,

        //Meaning
        NewInstanceOfPossessionForTeam          = 0x0000_0000_0000_0100,
        NewInstanceOfPossessionForPlayer        = 0x0000_0000_0000_0200,
        RecoveredBall                           = 0x0000_0000_0000_0400,

        //Counter for passes received
        ComeFromSameTeam                        = 0x0000_0000_0000_0800,
        ComeFromSamePlayer                      = 0x0000_0000_0000_1000,
        ComeFromOtherTeam                       = 0x0000_0000_0000_2000,
        /// <summary>
        /// ComeFromOtherPlayer and ComeFromUnknownPlayer hold 0x80000 and 0x100000, above the
        /// members declared after them. Bits 0x1 through 0x100000 each belong to exactly one
        /// member, so a new member needs 0x200000 or higher.
        /// </summary>
        ComeFromOtherPlayer                     = 0x0000_0000_0008_0000,
        ComeFromUnknownPlayer                   = 0x0000_0000_0010_0000,

        IsPassDestination                       = 0x0000_0000_0000_4000,
        DeliveryIntoKeyPlayArea                 = 0x0000_0000_0000_8000,
        DeliveryIntoGoalArea                    = 0x0000_0000_0001_0000,
        LostBall                                = 0x0000_0000_0002_0000,
        RecoveredBallSuffered                   = 0x0000_0000_0004_0000,
    }
}
