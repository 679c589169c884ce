/*
 * Decodes the numeric bit-flag fields of match marks, passed in as decimal strings, into short
 * label strings, and formats mark times, minutes, dates and small node sets, with return types
 * (strings, booleans and XPathNodeIterator node sets) that an XSLT extension object can hand back
 * to a stylesheet. getMarkClass is the entry point for labelling: it guards empty input and calls
 * getMarkType, which asks getMainMarkType for goal, card and substitution labels and, outside
 * "main" mode, falls through an ordered chain of is* predicates where the first match wins. Each
 * predicate tests MarkTag, MarkAttribute or BallTouchPassingStatus bits with a nonzero AND, and
 * several build on simpler ones. The only instance state is foundCurrent, read and set by
 * isFirstNextDate, so its answers depend on the order of calls on one instance; the static helpers
 * share no state.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Globalization;
using System.Security.Cryptography;

using Lanrilin.TELTARIA.DTO.Match;
using Lanrilin.TELTARIA.DTO.Match.Enum;
using System.Collections;
using System.Collections.Generic;

using System.Linq;

namespace Lanrilin.Magma.Common.CDWSLib
{
	/// <summary>
	/// Every flag test here is a bitwise AND against enum values, so a mark carrying several bits
	/// at once can satisfy several predicates, and only the caller's order of tests decides which
	/// label it gets.
	/// </summary>
	public class FeedHelper
	{
        /// <summary>
        /// Kept per instance, so each transform given a new FeedHelper marks its own next session;
        /// isFirstNextDate sets it once and nothing in this class clears it.
        /// </summary>
        private bool foundCurrent = false;

        /// <summary>
        /// Tests the bit with value 1 of a numeric string and returns false for null or empty
        /// input; for example "33" gives true here and also true in isLineupTactical, because both
        /// bits are set.
        /// </summary>
        public bool isLineupOfficial(string bw)
        {
            if (!string.IsNullOrEmpty(bw))
            {
                // long.Parse throws FormatException on non-numeric text, and the cast to int keeps
                // only the low 32 bits, which still hold the tested bit.
                if (((int)long.Parse(bw) & 1) == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }                
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Same pattern as isLineupOfficial but for the bit with value 32; "1" gives false here and
        /// "32" gives true.
        /// </summary>
        public bool isLineupTactical(string bw)
        {
            if (!string.IsNullOrEmpty(bw))
            {
                if (((int)long.Parse(bw) & 32) == 32)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Picks the label for a goal, penalty, substitution or card from the mark tag bits, the
        /// attribute bits and the comma-separated args; the branches are tested in order and the
        /// first that matches sets the result.
        /// </summary>
        private string getMainMarkType(string type, string attribute, string args)
        {
            String typeText = String.Empty;
            // Both strings must parse as long, or a FormatException leaves this method; the casts
            // keep every bit, including ones that no enum member names.
            MarkTag typeBW = (MarkTag)long.Parse(type);
            MarkAttribute attrBW = (MarkAttribute)long.Parse(attribute);
            // args.Contains matches whole items exactly, so "Performed, Counted" yields the item "
            // Counted" with a leading space, which does not match "Counted".
            string[] arrArgs = args.Split(',');            
            // Own goal is tested first, so a performed goal with the own-goal attribute is
            // "owngoal" even when it is also counted. A penalty that is performed but lacks the
            // goal bit is "penaltyFail"; with the goal bit and "Counted" it is "penalty". For
            // cards, the red bit alone gives "redcard", the yellow bit alone "yellowcard", and
            // both bits together "doubleYellowcard".
            if ((typeBW & MarkTag.MatchWhistles_Goal) == MarkTag.MatchWhistles_Goal && arrArgs.Contains("Performed") && (attrBW & MarkAttribute.MatchWhistles_Owngoal) != 0)
                typeText = "owngoal";
            else if ((typeBW & MarkTag.MatchWhistles_Penalty) == MarkTag.MatchWhistles_Penalty && arrArgs.Contains("Performed") && (typeBW & MarkTag.MatchWhistles_Goal) != MarkTag.MatchWhistles_Goal)
                typeText = "penaltyFail";
            else if ((typeBW & MarkTag.MatchWhistles_Penalty) == MarkTag.MatchWhistles_Penalty && arrArgs.Contains("Performed") && arrArgs.Contains("Counted"))
                typeText = "penalty";
            else if ((typeBW & MarkTag.MatchWhistles_Goal) == MarkTag.MatchWhistles_Goal && arrArgs.Contains("Performed") && arrArgs.Contains("Counted"))
                typeText = "goal";
            else if ((typeBW & MarkTag.MatchWhistles_Goal) == MarkTag.MatchWhistles_Goal && attribute != "8" && arrArgs.Contains("Performed") && arrArgs.Contains("Counted") && (typeBW & MarkTag.MatchWhistles_Penalty) != MarkTag.MatchWhistles_Penalty)
                typeText = "goal";
            else if ((typeBW & MarkTag.MatchWhistles_Substitution) == MarkTag.MatchWhistles_Substitution && arrArgs.Contains("Substituted"))
                typeText = "subsOut";
            else if ((typeBW & MarkTag.MatchWhistles_Substitution) == MarkTag.MatchWhistles_Substitution && arrArgs.Contains("Replaced"))
                typeText = "subsIn";
            else if ((typeBW & MarkTag.MatchWhistles_Yellowcard) != MarkTag.MatchWhistles_Yellowcard && (typeBW & MarkTag.MatchWhistles_RedCard) == MarkTag.MatchWhistles_RedCard)
                typeText = "redcard";
            else if ((typeBW & MarkTag.MatchWhistles_Yellowcard) == MarkTag.MatchWhistles_Yellowcard && (typeBW & MarkTag.MatchWhistles_RedCard) != MarkTag.MatchWhistles_RedCard)
                typeText = "yellowcard";
            else if ((typeBW & MarkTag.MatchWhistles_Yellowcard) == MarkTag.MatchWhistles_Yellowcard && (typeBW & MarkTag.MatchWhistles_RedCard) == MarkTag.MatchWhistles_RedCard)
                typeText = "doubleYellowcard";
            // Empty when no branch matched, which getMarkType takes as the signal to try the wider
            // chain of labels.
            return typeText;
        }

        /// <summary>
        /// Returns a label for one mark: in mode "main" only the goal, card and substitution
        /// labels, otherwise also the first match in a long chain of predicates. A different mode,
        /// such as "all", can therefore still return "" when nothing matches.
        /// </summary>
        public string getMarkType(string type, string attribute, string passingStatus, string args,string mode)
        {
            String typeText = String.Empty;
            string[] arrArgs = args.Split(',');
            Int64 typeBW = long.Parse(type);
            MarkAttribute attrBW = (MarkAttribute)long.Parse(attribute);
            // Mode is compared case-sensitively, so "Main" takes the else branch and gets the full
            // chain.
            if (mode == "main")
            {
                typeText = getMainMarkType(type, attribute, args);
            }
            else
            {
                typeText = getMainMarkType(type, attribute, args);

                // The chain runs only when no main label matched. Specific labels come before the
                // general ones that would also match, for example zone attacks before "attacks",
                // completed clearances before "clearences", and "gainingBall" before "tackles".
                if (typeText == String.Empty)
                {
                    // The toss-coin test must come before isTiming, because isTiming's mask also
                    // includes the toss-coin bit and would otherwise return "timing" for it.
                    if (isTossCoin((UInt64.Parse(type))))
                        return "tossCoin";

                    if (isTiming((UInt64.Parse(type))))
                        return "timing";

                    // Type and attribute are parsed again for every test that is reached; a
                    // negative or non-numeric value throws FormatException or OverflowException at
                    // the first test that parses it.
                    if (isCoolingBreaks((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "coolingBreaks";

                    if (isInjury((UInt64.Parse(type))))
                        return "injury";

                    // Free kicks with an on-target attribute are taken here before the shot tests,
                    // so a free kick that also carries the shot tag bit reads "freeKickToGoal",
                    // not "shotsOnGoal".
                    if (isFreeKickToGoal((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "freeKickToGoal";

                    if (isFreeKickOffTarget((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "freeKickOffTarget";

                    if (isShotOnGoal((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "shotsOnGoal";

                    // isShotOffTarget is also true for an attribute with only the bar or post bit
                    // set, so such a mark lands here even without the shot tag bit.
                    if (isShotOffTarget((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                    {
                        string breadcrumb = "shotsOffTarget";
                        // For example, an attribute with Touches_OnPost set makes the label
                        // "shotsOffTargetWoodworks"; with only Touches_OffTarget it stays
                        // "shotsOffTarget".
                        if ((attrBW & MarkAttribute.Touches_OnBar) == MarkAttribute.Touches_OnBar || (attrBW & MarkAttribute.Touches_OnPost) == MarkAttribute.Touches_OnPost)
                            breadcrumb += "Woodworks";
                        return breadcrumb;
                    }

                    // Tested after the shot labels, so a mark with both a shot bit and the
                    // BigChance bit gets the shot label.
                    if (isGoalOpportunity((UInt64.Parse(type))))
                        return "goalOpportunity";

                    if (isAssist((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "assist";

                    if (isCorners((UInt64.Parse(type))))
                        return "corners";

                    if (isOffsides((UInt64.Parse(type))))
                        return "offsides";

                    if (isDribbling((UInt64.Parse(type))))
                        return "dribbling";

                    // Organized and counter attacks come before the zone labels, so an attack with
                    // both the CounterAttack and Left attributes reads "counterAttacks".
                    if (isOrganizedAttacks((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "organizedAttacks";

                    if (isCounterAttacks((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "counterAttacks";

                    if (isZoneLeftAttacks((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "zoneLeftAttacks";

                    if (isZoneCenterAttacks((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "zoneCenterAttacks";

                    if (isZoneRightAttacks((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "zoneRightAttacks";

                    // Reached only by attacks that carry none of the organized, counter, left,
                    // center or right attribute bits.
                    if (isAttacks((UInt64.Parse(type))))
                        return "attacks";

                    if (isSavesBlocks((UInt64.Parse(type))))
                        return "savesBlocks";

                    // A clearance carrying both the Successful and Failed bits reads
                    // "clearencesCompleted", since that test comes first.
                    if (isClearencesCompleted((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "clearencesCompleted";

                    if (isClearencesFailed((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "clearencesFailed";

                    if (isClearences((UInt64.Parse(type))))
                        return "clearences";

                    // passingStatus is parsed for the first time here, so a null or empty status
                    // only throws when the chain gets this far; a tackle that is also a ball touch
                    // is split here by the WentToSameTeam bit before the plain "tackles" test.
                    if (isNotGainingBall((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "notGainingBall";

                    if (isGainingBall((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "gainingBall";

                    if (isTackles((UInt64.Parse(type))))
                        return "tackles";

                    // Lost balls are tested before recovered balls, so a status carrying both the
                    // LostBall and RecoveredBall bits reads "lostBalls".
                    if (isLostBalls((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "lostBalls";

                    if (isRecoveredBalls((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "recoveredBalls";

                    // Crosses and goalkeeper kicks counted as passes are tested before the pass
                    // labels, which would otherwise take them.
                    if (isCrossesNotCompleted((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "crossNotCompleted";

                    // A cross whose status has both WentToSameTeam and WentToOtherTeam matches
                    // neither cross test and continues down the chain, where the pass tests can
                    // take it.
                    if (isCrossesCompleted((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "crossCompleted";

                    if (isGoalKeeperKickNotCompleted((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "goalKeeperKickNotCompleted";

                    if (isGoalKeeperKickCompleted((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "goalKeeperKickCompleted";

                    // Completed passes with a distance come first, then any counted pass with a
                    // distance, then completed passes without a distance, then plain passes; for
                    // example, a completed pass with no Short, Medium or Long bit reads
                    // "passesCompleted".
                    if (isPassesCompletedLong((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "passesCompletedLong";

                    if (isPassesCompletedMedium((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "passesCompletedMedium";

                    if (isPassesCompletedShort((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "passesCompletedShort";

                    if (isPassesLong((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "passesLong";

                    if (isPassesMedium((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "passesMedium";

                    if (isPassesShort((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "passesShort";

                    if (isPassesCompleted((UInt64.Parse(type)), (UInt64.Parse(passingStatus))))
                        return "passesCompleted";

                    if (isPasses((UInt64.Parse(type)), (UInt64.Parse(passingStatus))))
                        return "passes";

                    // Any touch counted as a pass has already returned above, so this label is
                    // reached only when the CountAsPass bit is absent.
                    if (isDeliveryIntoPenltyArea((UInt64.Parse(type)), (UInt64.Parse(passingStatus))))
                        return "deliveryIntoPenaltyArea";

                    // Like the delivery test, reached only by crosses not counted as passes, since
                    // counted crosses returned earlier.
                    if (isCrosses((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "cross";

                    if (isGoalKeeperKick((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "goalKeeperKick";

                    // Throw-ins are tested after the pass labels, so a throw-in that also carries
                    // BallTouch_Touch and CountAsPass is labelled as a pass.
                    if (isThowInsNotCompleted((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "thowInsNotCompleted";

                    if (isThowInsCompleted((UInt64.Parse(type)), (UInt64.Parse(attribute)), (UInt64.Parse(passingStatus))))
                        return "thowInsCompleted";

                    if (isThowIns((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "thowIns";

                    // The generic free-kick label covers free kicks without an on-target,
                    // off-target, bar or post attribute, which returned earlier.
                    if (isFreeKick((UInt64.Parse(type))))
                        return "freekick";

                    // Handball is tested before the general foul test, which would also match it.
                    if (isHandBallFoul((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "handballFouls";

                    if (isFouls((UInt64.Parse(type))))
                        return "fouls";

                    // Catches any remaining ball touch that no more specific test above claimed.
                    if (isBallTouch((UInt64.Parse(type))))
                        return "balltouch";

                    if (isGoalKeeperCurrent((UInt64.Parse(type))))
                        return "gkCurrent";

                    if (isManOfTheMatch((UInt64.Parse(type))))
                        return "manOfTheMatch";

                    if (isPlayingDirection((UInt64.Parse(type))))
                        return "playingDirection";

                    if (isPenaltyGoalPosition((UInt64.Parse(type))))
                        return "penaltyGoalPosition";

                    // Only sprint starts get a label; a mark with the sprint tag and only the
                    // Sprint_Stop attribute falls through and returns "".
                    if (isSprintStart((UInt64.Parse(type)), (UInt64.Parse(attribute))))
                        return "sprintStart";
                }
            }
            // Returns the main label, or "" when nothing in the chain matched.
            return typeText;
        }

        /// <summary>
        /// Entry point with "main" as the default mode; passingStatus and args are passed through
        /// unchecked, and args must not be null because getMainMarkType splits it.
        /// </summary>
        public string getMarkClass(string type, string attribute, string passingStatus, string args, string mode = "main")
        {
            // An empty type or attribute returns "" at once instead of letting the parse calls
            // throw.
            if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(attribute))
                return "";

            return getMarkType(type, attribute, passingStatus, args, mode);
        }

        /// <summary>
        /// Converts a mark time, and an optional injury-time offset, to whole minutes by integer
        /// division by 600000, with the right single quote entity after the minute.
        /// </summary>
        public string getMarkTime(string time, string injury)
        {

            int iTime;
            string markTime = "";

            // For example, "27000000" gives 45, and "27599999" still gives 45 because integer
            // division truncates.
            iTime = (int.Parse(time) / (1000 * 10 * 60));

            // Only the empty string selects the plain form; a null injury goes to int.Parse and
            // throws.
            if (injury != "")
            {
                // Output is HTML-entity text, for example "45&rsquo; + 2", meant to be written
                // unescaped by the stylesheet.
                markTime = iTime.ToString() + "&rsquo; + " + (int.Parse(injury) / (1000 * 10 * 60)).ToString();
            }
            else
            {
                // For example, "5400000" gives "9&rsquo;".
                markTime = iTime.ToString() + "&rsquo;";
            }

            return markTime;
        }

        /// <summary>
        /// Same minute conversion as getMarkTime without the suffix, treating null or empty as
        /// zero; "27599999" gives "45".
        /// </summary>
        public string getPlayMinutes(string time)
        {
            if (string.IsNullOrEmpty(time))
                time = "0";
            int iTime = (int.Parse(time) / (1000 * 10 * 60));
            return iTime.ToString();
        }
        public string getPlayMinutesCeil(string time)
        {
            if(string.IsNullOrEmpty(time))
                time = "0";
            // Rounds up instead of down, so "27000001" gives "46" while getPlayMinutes gives "45";
            // an exact multiple such as "27000000" gives "45" in both.
            double iTime = (double.Parse(time) / (1000 * 10 * 60));
            return Math.Ceiling(iTime).ToString();
        }
        /// <summary>
        /// Cuts the time of day out of a timestamp string whose date part takes the first eleven
        /// characters, keeping twelve characters so milliseconds are included.
        /// </summary>
        public string toTimeOfDay(string sMarkTime)
        {
            try
            {
                // A string shorter than 23 characters makes Substring throw
                // ArgumentOutOfRangeException, which sends control to the fallback.
                return sMarkTime.Substring(11, 12);
            }
            catch (Exception ex)
            {
                // The fallback keeps only hours, minutes and seconds and appends ".000", so every
                // result has the same width; a string shorter than 19 characters throws here too,
                // and nothing catches it.
                return sMarkTime.Substring(11, 8) + ".000";
            }
        }

        /// <summary>
        /// True for a goal tag whose attribute has the own-goal bit set; unlike getMainMarkType it
        /// does not look at the "Performed" argument.
        /// </summary>
        public bool isOwnGoal(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if (isGoal(markTagBw) && (attrMarkTagBw & (UInt64)MarkAttribute.MatchWhistles_Owngoal) != 0)
            {
                check = true;
            }
            return check;
        }

        /// <summary>
        /// This and the simple tests below it return true when any bit of the named flag is set in
        /// the tag value.
        /// </summary>
        public bool isGoal(UInt64 bw)
        {
            return (bw & (UInt64)MarkTag.MatchWhistles_Goal) != 0;
        }

        public bool isYellowCard(UInt64 bw)
        {
            return (bw & (UInt64)MarkTag.MatchWhistles_Yellowcard) != 0;
        }

        public bool isRedCard(UInt64 bw)
        {
            return (bw & (UInt64)MarkTag.MatchWhistles_RedCard) != 0;
        }

        public bool isSubstitution(UInt64 bw)
        {
            return (bw & (UInt64)MarkTag.MatchWhistles_Substitution) != 0;

        }

        /// <summary>
        /// A main mark is a goal, card or substitution, or any timing mark through isTiming, which
        /// also counts the toss coin.
        /// </summary>
        public bool isMain(UInt64 bw)
        {
            return ((bw & ((UInt64)MarkTag.MatchWhistles_Goal | (UInt64)MarkTag.MatchWhistles_Yellowcard | (UInt64)MarkTag.MatchWhistles_RedCard | (UInt64)MarkTag.MatchWhistles_Substitution)) != 0) || isTiming(bw);
            
        }

        /// <summary>
        /// One mask covers the toss coin and every MatchTiming tag, so any of them makes this true.
        /// </summary>
        public bool isTiming(UInt64 bw)
        {
            return (bw & ((UInt64)MarkTag.MatchWhistles_Tosscoin | (UInt64)MarkTag.MatchTiming_StartTime | (UInt64)MarkTag.MatchTiming_EndTime | (UInt64)MarkTag.MatchTiming_CurrentPhase | (UInt64)MarkTag.MatchTiming_InjuryTime | (UInt64)MarkTag.MatchTiming_PauseTime | (UInt64)MarkTag.MatchTiming_Suspension | (UInt64)MarkTag.MatchTiming_Timeout | (UInt64)MarkTag.MatchTiming_ResumeTime)) != 0;
        }

        /// <summary>
        /// Needs both the Break tag bit and the CoolingBreak attribute bit; a break without that
        /// attribute is not matched.
        /// </summary>
        public bool isCoolingBreaks(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if ((markTagBw & (UInt64)MarkTag.Break) != 0 && (attrMarkTagBw & (UInt64)MarkAttribute.MatchTiming_CoolingBreak) != 0)
            {
                check = true;
            }
            return check;
        }

        public bool isPenalty(UInt64 bw)
        {
            return (bw & (UInt64)MarkTag.MatchWhistles_Penalty) != 0;
        }

        public bool isInjury(UInt64 bw)
        {
            bool check = false;

            if ((bw & (UInt64)MarkTag.MatchWhistles_PlayerInjury) != 0)
            {
                check = true;
            }
            return check;
        }

        /// <summary>
        /// Returns "out" for an injury with the PlayerOut attribute, and "" for every other mark,
        /// including injuries without that bit.
        /// </summary>
        public string getStatusInjury(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            string check = String.Empty;

            if (isInjury(markTagBw) && (attrMarkTagBw & (UInt64)MarkAttribute.MatchWhistles_PlayerOut) != 0)
            {
                check = "out";
            }
            return check;
        }

        /// <summary>
        /// A free kick counts as on goal only when the OnTarget attribute bit is set.
        /// </summary>
        public bool isFreeKickToGoal(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if (isFreeKick(markTagBw) && (attrMarkTagBw & (UInt64)MarkAttribute.Touches_OnTarget) != 0)
            {
                check = true;
            }
            return check;
        }

        /// <summary>
        /// Off target here includes hits on the bar or post, so getMarkType gives such free kicks
        /// "freeKickOffTarget".
        /// </summary>
        public bool isFreeKickOffTarget(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if (isFreeKick(markTagBw))
            {
                if ((attrMarkTagBw & (UInt64)MarkAttribute.Touches_OffTarget) != 0 || (attrMarkTagBw & (UInt64)MarkAttribute.Touches_OnBar) != 0 || (attrMarkTagBw & (UInt64)MarkAttribute.Touches_OnPost) != 0)
                {
                    check = true;
                }
            }
            return check;
        }

        /// <summary>
        /// Direct wins when both the Direct and Indirect bits are set; a free kick with neither
        /// bit, or a mark that is not a free kick, gives "".
        /// </summary>
        public string getTypeFreeKick(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            string check = String.Empty;

            if (isFreeKick(markTagBw))
            {
                if ((attrMarkTagBw & (UInt64)MarkAttribute.Touches_Direct) != 0)
                {
                    check = "direct";
                }
                else if ((attrMarkTagBw & (UInt64)MarkAttribute.Touches_Indirect) != 0)
                {
                    check = "indirect";
                }
            }

            return check;
        }

        /// <summary>
        /// Needs both the shot tag bit and the OnTarget attribute bit.
        /// </summary>
        public bool isShotOnGoal(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if ((markTagBw & (UInt64)MarkTag.Touches_Shot) != 0 && (attrMarkTagBw & (UInt64)MarkAttribute.Touches_OnTarget) != 0)
            {
                check = true;
            }
            return check;
        }

        /// <summary>
        /// Bar wins over post when both bits are set; "" when neither is set or the mark is not off
        /// target.
        /// </summary>
        public string getTypeWoodworks(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            string check = String.Empty;

            if (isShotOffTarget(markTagBw,attrMarkTagBw))
            {
                if ((attrMarkTagBw & (UInt64)MarkAttribute.Touches_OnBar) != 0)
                {
                    check = "onBar";
                }
                else if ((attrMarkTagBw & (UInt64)MarkAttribute.Touches_OnPost) != 0)
                {
                    check = "onPost";
                }
            }

            return check;
        }

        public bool isShotOffTarget(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            // Because && binds tighter than ||, the shot tag is required only together with
            // OffTarget, while an OnBar or OnPost attribute bit alone makes the test true.
            if (((markTagBw & (UInt64)MarkTag.Touches_Shot) != 0 && (attrMarkTagBw & (UInt64)MarkAttribute.Touches_OffTarget) != 0 || (attrMarkTagBw & (UInt64)MarkAttribute.Touches_OnBar) != 0 || (attrMarkTagBw & (UInt64)MarkAttribute.Touches_OnPost) != 0))
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// Tests the BigChance tag bit alone; no attribute is consulted.
        /// </summary>
        public bool isGoalOpportunity(UInt64 bw)
        {
            return (bw & (UInt64)MarkTag.BigChance) != 0;
        }

        /// <summary>
        /// Needs the BallTouch_Touch tag bit and the BallTouch_Assist attribute bit together.
        /// </summary>
        public bool isAssist(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if ((markTagBw & (UInt64)MarkTag.BallTouch_Touch) != 0 && (attrMarkTagBw & (UInt64)MarkAttribute.BallTouch_Assist) != 0)
            {
                check = true;
            }

            return check;
        }

        public bool isCorners(UInt64 bw)
        {
            return (bw & (UInt64)MarkTag.Touches_Corner) != 0;
        }

        public bool isOffsides(UInt64 bw)
        {
            return (bw & (UInt64)MarkTag.MatchWhistles_Offside) != 0;
        }

        public bool isDribbling(UInt64 bw)
        {
            return (bw & (UInt64)MarkTag.Touches_Dribbling) != 0;
        }

        public bool isAttacks(UInt64 bw)
        {
            return (bw & (UInt64)MarkTag.Touches_Attack) != 0;
        }

        /// <summary>
        /// This and the zone tests below require the attack tag first, so the same attribute bits
        /// on another kind of mark do not count.
        /// </summary>
        public bool isOrganizedAttacks(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if (isAttacks(markTagBw) && (attrMarkTagBw & (UInt64)MarkAttribute.OrganizedAttack) != 0)
            {
                check = true;
            }

            return check;
        }

        public bool isCounterAttacks(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if (isAttacks(markTagBw) && (attrMarkTagBw & (UInt64)MarkAttribute.CounterAttack) != 0)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// Uses the general Left attribute, the same bit that getPenaltyGoalPosDirection reads, so
        /// it means left only in combination with the attack tag.
        /// </summary>
        public bool isZoneLeftAttacks(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if (isAttacks(markTagBw) && (attrMarkTagBw & (UInt64)MarkAttribute.Left) != 0)
            {
                check = true;
            }

            return check;
        }


        public bool isZoneCenterAttacks(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if (isAttacks(markTagBw) && (attrMarkTagBw & (UInt64)MarkAttribute.Zone_Attack_Center) != 0)
            {
                check = true;
            }

            return check;
        }


        public bool isZoneRightAttacks(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if (isAttacks(markTagBw) && (attrMarkTagBw & (UInt64)MarkAttribute.Right) != 0)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// Returns the first set zone in the order left, center, right, for example "left" when
        /// both Left and Right are set.
        /// </summary>
        public string getZoneAttack(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            string check = String.Empty;

            if (isAttacks(markTagBw))
            {
                if ((attrMarkTagBw & (UInt64)MarkAttribute.Left) != 0)
                {
                    check = "left";
                }
                else if ((attrMarkTagBw & (UInt64)MarkAttribute.Zone_Attack_Center) != 0)
                {
                    check = "center";
                }
                else if ((attrMarkTagBw & (UInt64)MarkAttribute.Right) != 0)
                {
                    check = "right";
                }

                // The dangerous marker is appended with a space, giving for example "right
                // daungerous"; an attack with no zone bit but the Dangerous bit gives "
                // daungerous" with a leading space.
                if ((attrMarkTagBw & (UInt64)MarkAttribute.Dangerous) != 0)
                {
                    check = check + " daungerous";
                }
            }

            return check;
        }

        public bool isFreeKick(UInt64 bw)
        {
            return (bw & (UInt64)MarkTag.Touches_FreeKick) != 0;
        }

        public bool isSavesBlocks(UInt64 bw)
        {
            return (bw & (UInt64)MarkTag.Touches_Save) != 0;
        }

        public bool isClearences(UInt64 bw)
        {
            return (bw & (UInt64)MarkTag.Touches_Clearance) != 0;

        }

        /// <summary>
        /// A clearance with the Successful attribute; getMarkType tests this before the failed and
        /// plain clearance labels.
        /// </summary>
        public bool isClearencesCompleted(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if (isClearences(markTagBw) && (attrMarkTagBw & (UInt64)MarkAttribute.Successful) != 0)
            {
                check = true;
            }

            return check;
        }


        public bool isClearencesFailed(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if (isClearences(markTagBw) && (attrMarkTagBw & (UInt64)MarkAttribute.Failed) != 0)
            {
                check = true;
            }

            return check;
        }

        public bool isTackles(UInt64 bw)
        {
            return (bw & (UInt64)MarkTag.Touches_Tackle) != 0;
        }

        /// <summary>
        /// Needs the tackle tag, the ball-touch tag and the WentToSameTeam status bit together; the
        /// attribute value is not part of the test.
        /// </summary>
        public bool isGainingBall(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            if (isTackles(markTagBw) && (markTagBw & (UInt64)MarkTag.BallTouch_Touch) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.WentToSameTeam) != 0)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// The complement of isGainingBall for a tackle that is also a ball touch: the same tags
        /// but without WentToSameTeam.
        /// </summary>
        public bool isNotGainingBall(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            if (isTackles(markTagBw) && (markTagBw & (UInt64)MarkTag.BallTouch_Touch) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.WentToSameTeam) == 0)
            {
                check = true;
            }

            return check;
        }

        public bool isRecoveredBalls(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            // Touches from corners, free kicks and throw-ins, and touches by a recipient, are
            // excluded before the RecoveredBall status bit is checked.
            if ((markTagBw & (UInt64)MarkTag.BallTouch_Touch) != 0 && (markTagBw & (UInt64)MarkTag.Touches_Corner) == 0 && (markTagBw & (UInt64)MarkTag.Touches_FreeKick) == 0 && (markTagBw & (UInt64)MarkTag.Touches_ThrowIn) == 0 && (attrMarkTagBw & (UInt64)MarkAttribute.Recipient) == 0 && (statusBW & (UInt64)BallTouchPassingStatus.RecoveredBall) != 0)
            {
                check = true;
            }
            return check;
        }

        public bool isLostBalls(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            // The same exclusions as isRecoveredBalls apply before the loss test below.
            if ((markTagBw & (UInt64)MarkTag.BallTouch_Touch) != 0 && (markTagBw & (UInt64)MarkTag.Touches_Corner) == 0 && (markTagBw & (UInt64)MarkTag.Touches_FreeKick) == 0 && (markTagBw & (UInt64)MarkTag.Touches_ThrowIn) == 0 && (attrMarkTagBw & (UInt64)MarkAttribute.Recipient) == 0)
            {
                // Lost means the LostBall bit, or the ball went out without a whistle; for
                // example, WentOut together with WasWhistled is not lost.
                if ((statusBW & (UInt64)BallTouchPassingStatus.LostBall) != 0 || ((statusBW & (UInt64)BallTouchPassingStatus.WentOut) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.WasWhistled) == 0))
                {
                    check = true;
                }
            }
            return check;
        }

        /// <summary>
        /// Any ball touch with the CountAsPass status bit counts, whatever its attribute, so the
        /// distance and completion tests below all start from this one.
        /// </summary>
        public bool isPasses(UInt64 markTagBw, UInt64 statusBW)
        {
            bool check = false;

            if ((markTagBw & (UInt64)MarkTag.BallTouch_Touch) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.CountAsPass) != 0)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// This and the two tests below add one distance bit to isPasses; a pass with two distance
        /// bits satisfies two of them, and getMarkType's order then decides the label.
        /// </summary>
        public bool isPassesShort(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            if (isPasses(markTagBw, statusBW) && (attrMarkTagBw & (UInt64)MarkAttribute.Touches_Short) != 0)
            {
                check = true;
            }

            return check;
        }

        public bool isPassesMedium(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            if (isPasses(markTagBw, statusBW) && (attrMarkTagBw & (UInt64)MarkAttribute.Touches_Medium) != 0)
            {
                check = true;
            }

            return check;
        }

        public bool isPassesLong(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            if (isPasses(markTagBw, statusBW) && (attrMarkTagBw & (UInt64)MarkAttribute.Touches_Long) != 0)
            {
                check = true;
            }

            return check;
        }

        public bool isPassesCompleted(UInt64 markTagBw, UInt64 statusBW)
        {
            bool check = false;

            // Completion needs WentToSameTeam and no WentToOtherTeam; a status with both team bits
            // is neither completed here nor counted as lost by this test.
            if (isPasses(markTagBw, statusBW) && (statusBW & (UInt64)BallTouchPassingStatus.CountAsPass) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.WentToSameTeam) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.WentToOtherTeam) == 0)
            {
                check = true;
            }

            return check;
        }

        public bool isPassesCompletedShort(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            if (isPassesCompleted(markTagBw, statusBW) && (attrMarkTagBw & (UInt64)MarkAttribute.Touches_Short) != 0)
            {
                check = true;
            }

            return check;
        }

        public bool isPassesCompletedMedium(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            if (isPassesCompleted(markTagBw, statusBW) && (attrMarkTagBw & (UInt64)MarkAttribute.Touches_Medium) != 0)
            {
                check = true;
            }

            return check;
        }

        public bool isPassesCompletedLong(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            if (isPassesCompleted(markTagBw, statusBW) && (attrMarkTagBw & (UInt64)MarkAttribute.Touches_Long) != 0)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// Short wins over medium and medium over long when several distance bits are set; "" for a
        /// touch that is not a counted pass or has no distance bit.
        /// </summary>
        public string getDistancePass(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            string check = string.Empty;

            if (isPasses(markTagBw, statusBW) && (attrMarkTagBw & (UInt64)MarkAttribute.Touches_Short) != 0)
            {
                check = "short";
            }
            else if (isPasses(markTagBw, statusBW) && (attrMarkTagBw & (UInt64)MarkAttribute.Touches_Medium) != 0)
            {
                check = "medium";
            }
            else if (isPasses(markTagBw, statusBW) && (attrMarkTagBw & (UInt64)MarkAttribute.Touches_Long) != 0)
            {
                check = "long";
            }

            return check;
        }

        /// <summary>
        /// Any ball touch with the DeliveryIntoPenaltyArea status that did not reach the other
        /// team; CountAsPass is not required.
        /// </summary>
        public bool isDeliveryIntoPenltyArea(UInt64 markTagBw, UInt64 statusBW)
        {
            bool check = false;

            if ((markTagBw & (UInt64)MarkTag.BallTouch_Touch) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.DeliveryIntoPenaltyArea) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.WentToOtherTeam) == 0)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// A cross is a ball touch with the BallTouch_Cross attribute; the completed and
        /// not-completed variants add status tests on top.
        /// </summary>
        public bool isCrosses(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if ((markTagBw & (UInt64)MarkTag.BallTouch_Touch) != 0 && (attrMarkTagBw & (UInt64)MarkAttribute.BallTouch_Cross) != 0)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// Uses the same completion rule as isPassesCompleted, restricted to crosses.
        /// </summary>
        public bool isCrossesCompleted(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            if (isCrosses(markTagBw, attrMarkTagBw) && (statusBW & (UInt64)BallTouchPassingStatus.CountAsPass) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.WentToSameTeam) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.WentToOtherTeam) == 0)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// Not completed means counted as a pass without WentToSameTeam; WentToOtherTeam is not
        /// required.
        /// </summary>
        public bool isCrossesNotCompleted(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            if (isCrosses(markTagBw, attrMarkTagBw) && (statusBW & (UInt64)BallTouchPassingStatus.CountAsPass) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.WentToSameTeam) == 0)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// A goalkeeper kick is a ball touch with the Touches_GoalkeeperKick attribute.
        /// </summary>
        public bool isGoalKeeperKick(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if ((markTagBw & (UInt64)MarkTag.BallTouch_Touch) != 0 && (attrMarkTagBw & (UInt64)MarkAttribute.Touches_GoalkeeperKick) != 0)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// Same completion rule as crosses and passes, restricted to goalkeeper kicks.
        /// </summary>
        public bool isGoalKeeperKickCompleted(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            if (isGoalKeeperKick(markTagBw, attrMarkTagBw) && (statusBW & (UInt64)BallTouchPassingStatus.CountAsPass) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.WentToSameTeam) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.WentToOtherTeam) == 0)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// Same not-completed rule as crosses, restricted to goalkeeper kicks.
        /// </summary>
        public bool isGoalKeeperKickNotCompleted(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            if (isGoalKeeperKick(markTagBw, attrMarkTagBw) && (statusBW & (UInt64)BallTouchPassingStatus.CountAsPass) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.WentToSameTeam) == 0)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// Decided by the ThrowIn tag bit alone; the attribute value does not change the answer.
        /// </summary>
        public bool isThowIns(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if ((markTagBw & (UInt64)MarkTag.Touches_ThrowIn) != 0)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// Same completion rule as passes, applied to throw-ins.
        /// </summary>
        public bool isThowInsCompleted(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            if (isThowIns(markTagBw, attrMarkTagBw) && (statusBW & (UInt64)BallTouchPassingStatus.CountAsPass) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.WentToSameTeam) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.WentToOtherTeam) == 0)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// Same not-completed rule as crosses, applied to throw-ins.
        /// </summary>
        public bool isThowInsNotCompleted(UInt64 markTagBw, UInt64 attrMarkTagBw, UInt64 statusBW)
        {
            bool check = false;

            if (isThowIns(markTagBw, attrMarkTagBw) && (statusBW & (UInt64)BallTouchPassingStatus.CountAsPass) != 0 && (statusBW & (UInt64)BallTouchPassingStatus.WentToSameTeam) == 0)
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// Needs the foul tag and the Handball attribute together.
        /// </summary>
        public bool isHandBallFoul(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;

            if (isFouls(markTagBw) && (attrMarkTagBw & (UInt64)MarkAttribute.MatchWhistles_Handball) != 0)
            {
                check = true;
            }
            return check;
        }

        public bool isFouls(UInt64 markTagBw)
        {
            bool check = false;
            if ((markTagBw & (UInt64)MarkTag.MatchWhistles_Foul) != 0)
            {
                check = true;
            }
            return check;
        }

        public bool isBallTouch(UInt64 markTagBw)
        {
            bool check = false;
            if ((markTagBw & (UInt64)MarkTag.BallTouch_Touch) != 0)
            {
                check = true;
            }
            return check;
        }
        /// <summary>
        /// Returns "ball out" or "wistle" for a ball touch; WentOut wins when both status bits are
        /// set, and other marks give "".
        /// </summary>
        public string getStatusBallTouch(UInt64 markTagBw, UInt64 statusBW)
        {
            string check = string.Empty;
            if (isBallTouch(markTagBw))
            {
                if ((statusBW & (UInt64)BallTouchPassingStatus.WentOut) != 0)
                {
                    check = "ball out";
                }
                else if ((statusBW & (UInt64)BallTouchPassingStatus.WasWhistled) != 0)
                {
                    check = "wistle";
                }
            }
            return check;
        }

        /// <summary>
        /// Tested first in getMarkType's chain, before isTiming, which also covers this bit.
        /// </summary>
        public bool isTossCoin(UInt64 markTagBw)
        {
            bool check = false;
            if ((markTagBw & (UInt64)MarkTag.MatchWhistles_Tosscoin) != 0)
            {
                check = true;
            }
            return check;
        }

        public bool isGoalKeeperCurrent(UInt64 markTagBw)
        {
            bool check = false;
            if ((markTagBw & (UInt64)MarkTag.MatchWhistles_GoalkeeperChangeCurrent) != 0)
            {
                check = true;
            }
            return check;
        }

        public bool isManOfTheMatch(UInt64 markTagBw)
        {
            bool check = false;
            if ((markTagBw & (UInt64)MarkTag.ManOfTheMatch) != 0)
            {
                check = true;
            }
            return check;
        }

        /// <summary>
        /// Tests the PlayingLeft tag bit, so any mark carrying it is labelled "playingDirection" by
        /// getMarkType.
        /// </summary>
        public bool isPlayingDirection(UInt64 markTagBw)
        {
            bool check = false;
            if ((markTagBw & (UInt64)MarkTag.PlayingLeft) != 0)
            {
                check = true;
            }
            return check;
        }

        public bool isPenaltyGoalPosition(UInt64 markTagBw)
        {
            bool check = false;
            if ((markTagBw & (UInt64)MarkTag.PenaltyGoalPosition) != 0)
            {
                check = true;
            }
            return check;
        }

        /// <summary>
        /// For a penalty goal position mark, Left wins over Right when both are set; "" otherwise.
        /// </summary>
        public string getPenaltyGoalPosDirection(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            string check = string.Empty;

            if (isPenaltyGoalPosition(markTagBw))
            {
                if ((attrMarkTagBw & (UInt64)MarkAttribute.Left) != 0)
                {
                    check = "left";
                }
                else if ((attrMarkTagBw & (UInt64)MarkAttribute.Right) != 0)
                {
                    check = "right";
                }

            }

            return check;
        }

        /// <summary>
        /// Sprint start and end differ only by the attribute bit: Sprint_Start for the start,
        /// Sprint_Stop for the end.
        /// </summary>
        public bool isSprintStart(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;
            if ((markTagBw & (UInt64)MarkTag.Sprint) != 0 && (attrMarkTagBw & (UInt64)MarkAttribute.Sprint_Start) != 0)
            {
                check = true;
            }
            return check;
        }

        /// <summary>
        /// Not tested by getMarkType, so it only matters to callers that call it directly.
        /// </summary>
        public bool isSprintEnd(UInt64 markTagBw, UInt64 attrMarkTagBw)
        {
            bool check = false;
            if ((markTagBw & (UInt64)MarkTag.Sprint) != 0 && (attrMarkTagBw & (UInt64)MarkAttribute.Sprint_Stop) != 0)
            {
                check = true;
            }
            return check;
        }


        /// <summary>
        /// Names a single timing tag; the switch matches whole values, so a value with two timing
        /// bits, or any other tag, returns "".
        /// </summary>
        public string timingToString(UInt64 bw)
        {
            string str = "";
            MarkTag bwtag = (MarkTag)bw;
            switch (bwtag)
            {

                case MarkTag.MatchTiming_StartTime:
                    str = "Start";
                    break;
                case MarkTag.MatchTiming_EndTime:
                    str = "End";
                    break;
                case MarkTag.MatchTiming_CurrentPhase:
                    str = "Current Phase";
                    break;
                case MarkTag.MatchTiming_InjuryTime:
                    str = "Injury";
                    break;
                case MarkTag.MatchTiming_PauseTime:
                    str = "Pause";
                    break;
                case MarkTag.MatchTiming_Suspension:
                    str = "Suspension";
                    break;
                case MarkTag.MatchTiming_Timeout:
                    str = "Timeout";
                    break;
                case MarkTag.MatchTiming_ResumeTime:
                    str = "Resume";
                    break;
            }
            return str;
        }

        /// <summary>
        /// Places a timestamp on a 0 to 100 percent scale over the four hours after the start time
        /// and returns it as CSS-style text such as "25%".
        /// </summary>
        public string getTimelinePosition(string start,string time)
        {

            System.DateTime matchdate = System.DateTime.Parse(start);
            System.DateTime datatime = System.DateTime.Parse(time);
            // Both times are measured from the same local epoch, so the epoch cancels in the
            // subtraction below and only the gap between them remains.
            System.TimeSpan diffms = matchdate - (new System.DateTime(1970, 1, 1).ToLocalTime());
            System.TimeSpan datatimems = datatime - (new System.DateTime(1970, 1, 1).ToLocalTime());
            double sec = diffms.TotalSeconds;
            double datatimesec = datatimems.TotalSeconds;

            double res = (datatimesec - sec);

            // The span is 14400 seconds; for example, a time one hour after start gives 3600 * 100
            // / 14400 = 25, and 30 minutes gives 12.5.
            double perc = (100 * res) / (4 * 60 * 60);

            // Times before the start clamp to 0 and times more than four hours after it clamp to
            // 100.
            if (perc > 100)
            { perc = 100; }
            else if (perc < 0)
            { perc =0; }

            // ToString follows the current culture, so 12.5 can come out as "12,5"; the Replace
            // turns that into "12.5%".
            return perc.ToString().Replace(",", ".") + "%";
        }

        /// <summary>
        /// Builds one status element per set player attribute flag, always in the order Booked,
        /// Absent, Fielded, Injured, NotInLineup, Suspended, and returns them as a node set.
        /// </summary>
        public XPathNodeIterator getPlayerStatus(string attributeBW)
        {
            XmlDocument doc = new XmlDocument();
            string attributes = "";
            if (!string.IsNullOrEmpty(attributeBW))
            {
                // int.Parse throws on non-numeric text or values beyond the int range.
                int iAttributeBW = int.Parse(attributeBW);
                if ((iAttributeBW & (int)TypeMatchPlayerAttributeBW.Booked) == (int)TypeMatchPlayerAttributeBW.Booked)
                {
                    attributes = attributes + "<status>Booked</status>";
                }
                if ((iAttributeBW & (int)TypeMatchPlayerAttributeBW.Absent) == (int)TypeMatchPlayerAttributeBW.Absent)
                {
                    attributes = attributes + "<status>Absent</status>";
                }
                if ((iAttributeBW & (int)TypeMatchPlayerAttributeBW.Fielded) == (int)TypeMatchPlayerAttributeBW.Fielded)
                {
                    attributes = attributes + "<status>Fielded</status>";
                }
                if ((iAttributeBW & (int)TypeMatchPlayerAttributeBW.Injured) == (int)TypeMatchPlayerAttributeBW.Injured)
                {
                    attributes = attributes + "<status>Injured</status>";
                }
                if ((iAttributeBW & (int)TypeMatchPlayerAttributeBW.NotInLineup) == (int)TypeMatchPlayerAttributeBW.NotInLineup)
                {
                    attributes = attributes + "<status>NotInLineup</status>";
                }
                if ((iAttributeBW & (int)TypeMatchPlayerAttributeBW.Suspended) == (int)TypeMatchPlayerAttributeBW.Suspended)
                {
                    attributes = attributes + "<status>Suspended</status>";
                }
            }
            // With null or empty input the root has no children, so the iterator is empty, not
            // null.
            doc.LoadXml("<root>" + attributes + "</root>");
            return doc.CreateNavigator().Select("/root/status");
        }

        /// <summary>
        /// Returns the text "true" or "false" instead of a bool; a null or non-numeric attribute
        /// makes int.Parse throw.
        /// </summary>
        public string isCaptain(string attributeBW)
        {
            if ((int.Parse(attributeBW) & (int)TypeMatchPlayerAttributeBW.Captain) == (int)TypeMatchPlayerAttributeBW.Captain)
            {
                return "true";
            }
            else
            {
                return "false";
            }
        }

        /// <summary>
        /// Enum.Parse ignores case and accepts a comma-separated list of names, so "booked,
        /// captain" is true when either flag is set; an unknown name throws ArgumentException.
        /// </summary>
        public bool checkPlayerAttribute(TypeMatchPlayerAttributeBW attributeBW, string name)
        {
            return (attributeBW & (TypeMatchPlayerAttributeBW)Enum.Parse(typeof(TypeMatchPlayerAttributeBW), name, true)) != 0;
        }

        /// <summary>
        /// Each call returns a new GUID string, so two calls never give the same identifier.
        /// </summary>
        public string getGuiID()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Shifts a UTC date string by an offset and formats it; either value empty gives "".
        /// </summary>
        public static string getVenueDataByUTC(string dataUTC, string localTimeOffset, string format="")
        {
            string data = String.Empty;
            // Only the empty string is screened; a null dataUTC passes this test and
            // DateTime.Parse throws.
            if (dataUTC != String.Empty && localTimeOffset != String.Empty)
            {
                System.DateTime dateTemp = System.DateTime.Parse(dataUTC);
                // The offset is divided by 36000000 to get hours, so "72000000" adds 2 hours and
                // "-18000000" subtracts half an hour.
                double val = double.Parse(localTimeOffset) / 60 / 60 / 10000;
                dateTemp = dateTemp.AddHours(val);
                // The date goes through ToString with the default pattern and back through Parse
                // in formatDate, which drops fractional seconds.
                data = formatDate(dateTemp.ToString(), format);
            }
            return data;
        }

        /// <summary>
        /// Formats a parsed date with the invariant culture and a custom format string, for example
        /// "HH:mm" giving "14:05".
        /// </summary>
        public static string formatDate(String date, String format)
        {
            try
            {
                System.DateTime datetime = System.DateTime.Parse(date);
                return String.Format(CultureInfo.InvariantCulture, "{0:" + format + "}", datetime);
            }
            catch (Exception ex)
            {
                // When parsing the date or applying the format throws, the format string itself is
                // returned, so a bad date with "HH:mm" gives "HH:mm".
                return format;
            }
        }

        /// <summary>
        /// Returns "true" for only the first session whose date is on or after today, and "false"
        /// for every later call on this instance. The flag that makes this happen is never reset
        /// here.
        /// </summary>
        public string isFirstNextDate(string sessionDate, string today)
        {
            string first = "false";
            if (today != string.Empty && sessionDate != string.Empty)
            {
                // Both strings need the year at positions 0 to 3, the month at 5 and 6 and the day
                // at 8 and 9; the time part is ignored, so a session later on the same day still
                // counts as on or after today. Sessions must be supplied in ascending order for
                // the single "true" to fall on the nearest one.
                System.DateTime today_ = new System.DateTime(int.Parse(today.Substring(0, 4)), int.Parse(today.Substring(5, 2)), int.Parse(today.Substring(8, 2)));
                System.DateTime sessionDate_ = new System.DateTime(int.Parse(sessionDate.Substring(0, 4)), int.Parse(sessionDate.Substring(5, 2)), int.Parse(sessionDate.Substring(8, 2)));
                if (today_ <= sessionDate_)
                {
                    // Once one date has matched, the flag stays set, so a later call on this
                    // instance, even for a different list, answers "false".
                    if (!foundCurrent)
                    {
                        first = "true";
                        foundCurrent = true;
                    }
                }

            }
            return first;
        }
        /// <summary>
        /// Splits a string into token elements and returns them as a node set, keeping empty
        /// pieces.
        /// </summary>
        public static XPathNodeIterator tokenize(string str, string delimiter)
        {
            // Each character of the delimiter is a separator on its own, so ", " splits at commas
            // and at spaces, and "a,,b" with "," gives three tokens, the middle one empty; an
            // empty delimiter splits at whitespace.
            string[] tempArray = str.Split(delimiter.ToCharArray());

            XmlDocument doc = new XmlDocument();
            XmlNode root;
            root = doc.CreateNode(XmlNodeType.Element, "root", "");
            doc.AppendChild(root);
            // The writer must be closed by the using block before the select below, because the
            // appended nodes only become part of the document when it closes.
            using (XmlWriter writer = doc.DocumentElement.CreateNavigator().AppendChild())
            {
                foreach (string splitResult in tempArray)
                {
                    writer.WriteElementString("token", splitResult);
                }
            }

            // Selects relative to the root element, so the result holds just the token children in
            // input order.
            return doc.DocumentElement.CreateNavigator().Select("token");
        }
        /// <summary>
        /// Finds the mark with the earliest calendar date among Mark elements in the first node of
        /// the iterator and returns its MarkTimeUTC text unchanged.
        /// </summary>
        public static string getFirstRightMark(XPathNodeIterator xml, string matchDateUTC)
        {
            string markTimeUTC = string.Empty;
            System.DateTime matchDate = new System.DateTime(1970, 1, 1);
            System.DateTime markDateClosest = System.DateTime.MaxValue;

            // An empty matchDateUTC returns "" at once; a non-empty one must parse, or
            // DateTime.Parse throws.
            if (matchDateUTC != string.Empty)
            {
                System.DateTime mDUTC = System.DateTime.Parse(matchDateUTC);

                XNamespace cdns = "http://www.lanrilin.com/cdws/";
                // Only the first node of the iterator is read; an empty iterator gives "".
                if (xml.MoveNext())
                {
                    // The node's inner XML is wrapped in a root element so that several sibling
                    // marks form one parsable document.
                    IEnumerable<XElement> list = XDocument.Parse("<root>" + xml.Current.InnerXml + "</root>").Descendants(cdns + "Mark");

                    foreach (XElement element in list)
                    {
                        // A Mark without a MarkTimeUTC child makes Element return null and Value
                        // throw NullReferenceException.
                        string markTimeText = element.Element(cdns + "MarkTimeUTC").Value;
                        System.DateTime markTime = System.DateTime.Parse(markTimeText);
                        // Only the date part is compared and the test is strict, so among marks on
                        // the same earliest day the first in document order wins; the lower bound
                        // is the 1970 epoch, which any later date passes.
                        if (markTime.Date >= matchDate && markTime.Date < markDateClosest)
                        {
                            markDateClosest = markTime.Date;
                            markTimeUTC = markTimeText;
                        }
                    }
                }
            }
            return markTimeUTC;
        }
	}
}
