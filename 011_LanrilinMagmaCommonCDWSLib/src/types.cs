/*
 * Declares the integer-coded enumerations the library shares: statuses, categories, roles, units
 * and a few bit sets. Every member has an explicit number, and a cast from an integer matches on
 * that number, not on the member's position, so renumbering a member changes how existing integers
 * read back. Four types carry the Flags attribute and give each member its own bit, so members can
 * be ORed into one value. The others hold a single choice, even some whose names end in BW. Most
 * of these types have no member equal to zero, so their default value matches no name.
 */
namespace Lanrilin.Magma.Common.CDWSLib
{
	using System;

	/// <summary>
	/// Each member owns one bit, from 0x1 to 0x200, so members combine with OR and are tested with
	/// AND: LineUPs|Tracking is 0x9. There is no zero member, so an empty set formats as "0".
	/// </summary>
	[Flags()]
	public enum ConsolidationStatusBW : int
	{
		LineUPs = 0x1,
		PrimaryMarks = 0x2,
		SecondaryMarks = 0x4,
		Tracking = 0x8,
		AllMatch = 0x10,
		TacticsTV = 0x20,
		StatisticsMarks = 0x40,
		StatisticsTracking = 0x80,
		TacticsPrintout = 0x100,
		Actions = 0x200,
	}

	public enum MatchTypePitch : int
	{
		Dry = 0x1,
		Soft = 0x2,
		Wet = 0x3,
		Soaked = 0x4,
		Damp = 0x5,
		SnowCovered = 0x6,
		Excellent = 0x7,
	}

	/// <summary>
	/// This enum starts at 0, so a default or unset ObjectType equals HomeTeam, not Unknown, which
	/// is 8.
	/// </summary>
	public enum ObjectType : int
	{
		HomeTeam = 0,
		AwayTeam = 1,
		Referee = 2,
		AssistantReferee1 = 3,
		AssistantReferee2 = 4,
		AdditionalAssistantReferee1 = 5,
		AdditionalAssistantReferee2 = 6,
		Ball = 7,
		Unknown = 8,
	}

	public enum OrganizationStatusValidation : int
	{
		zzz_notused_00 = 0x0,
		zzz_notused_01 = 0x1,
	}

	public enum PersonStatusValidation : int
	{
		zzz_notused_00 = 0x0,
		zzz_notused_01 = 0x1,
	}

	public enum PlayerListStatusValidation : int
	{
		/// <summary>
		/// The values skip 0x2, so Submitted is 3, and
		/// Enum.IsDefined(typeof(PlayerListStatusValidation), 2) is false.
		/// </summary>
		Planned = 0x1,
		Submitted = 0x3,
		Approved = 0x4,
		Rejected = 0x5,
	}

	public enum PlayerListTypeValidation : int
	{
		NoValidationRequired = 0x1,
		ManualValidationRequired = 0x2,
	}

	public enum QualityType : int
	{
		/// <summary>
		/// A placeholder takes zero, so a default QualityType is zzz_unused_00, not Detected.
		/// </summary>
		zzz_unused_00 = 0x0,
		Detected = 0x1,
		Predicted = 0x2,
		Lost = 0x3,
	}

	/// <summary>
	/// Members 0x1 and 0x2 match TypeDiscRuleBW by number, and BanPlayerList is 0x8. The type has
	/// no Flags attribute, so a combined value such as 0x9 formats as "9" rather than as names.
	/// </summary>
	public enum RoundTypeDiscRuleBW : int
	{
		CautionInitialization = 0x1,
		CautionExpiration = 0x2,
		BanPlayerList = 0x8,
	}

	/// <summary>
	/// Each agent gets one bit, up to 0x2000000, and None is 0. Spotter|Tracking is 0x22 and
	/// formats as "Spotter, Tracking". HasFlag(SourceAgent.None) is true for any value, so check
	/// for an empty set by comparing with None.
	/// </summary>
	[Flags()]
	public enum SourceAgent : int
	{
		None = 0,
		Commenter = 0x1,
		Spotter = 0x2,
		Quality = 0x4,
		Resolver = 0x8,
		Simulation = 0x10,
		Tracking = 0x20,
		TrackingQuality = 0x40,
		Statistics = 0x80,
		DataEntry = 0x100,
		TvOperator = 0x200,
		TrajectoryGrid = 0x400,
		TrajectoryAnalyzer = 0x800,
		TrajectoryController = 0x1000,
		TrackingController = 0x2000,
		Standing = 0x4000,
		UAS = 0x8000,
		CIS = 0x10000,
		Scoreboard = 0x20000,
		Startup = 0x40000,
		Predictor = 0x80000,
		Hospitality = 0x100000,
		TV3D = 0x200000,
		Printout = 0x400000,
		EtsDataFeed = 0x800000,
		TAMonitor = 0x1000000,
		CdiOpta = 0x2000000,
	}

	/// <summary>
	/// The Status* enums below repeat Active = 1 and Inactive = 2 as separate types, so moving a
	/// value from one to another needs a cast, and the cast keeps the number.
	/// </summary>
	public enum StatusCompetition : int
	{
		Active = 0x1,
		Inactive = 0x2,
	}

	public enum StatusCompetitionType : int
	{
		Active = 0x1,
		Inactive = 0x2,
	}

	public enum StatusCountry : int
	{
		Active = 0x1,
		Inactive = 0x2,
	}

	public enum StatusGroup : int
	{
		Active = 0x1,
		Inactive = 0x2,
	}

	public enum StatusPerson : int
	{
		Active = 0x1,
		Inactive = 0x2,
		/// <summary>
		/// Deleted is 0x64 (100), not 3; StatusStadium and StatusTeam use the same number for it.
		/// </summary>
		Deleted = 0x64,
	}

	public enum StatusPlayerList : int
	{
		Active = 0x1,
		Inactive = 0x2,
	}

	public enum StatusPlayerMember : int
	{
		Registered = 0x1,
		Excluded = 0x2,
	}

	public enum StatusRound : int
	{
		Active = 0x1,
		Inactive = 0x2,
	}

	public enum StatusStadium : int
	{
		Active = 0x1,
		Inactive = 0x2,
		Deleted = 0x64,
	}

	public enum StatusTeam : int
	{
		Active = 0x1,
		Inactive = 0x2,
		Deleted = 0x64,
	}

	/// <summary>
	/// ToBeScheduled is 0x63 (99), far beyond Undefined at 8, so a range check such as value &lt;=
	/// Undefined leaves it out.
	/// </summary>
	public enum StatusValidation : int
	{
		Played = 0x1,
		Scheduled = 0x2,
		Live = 0x3,
		Postponed = 0x4,
		Suspended = 0x5,
		Cancelled = 0x6,
		Abandoned = 0x7,
		Undefined = 0x8,
		ToBeScheduled = 0x63,
	}

	public enum StatusVenue : int
	{
		zzz_notused_00 = 0x0,
		zzz_notused_01 = 0x1,
	}

	public enum TypeAttributeBW : int
	{
		International = 0x1,
		YoungTalent = 0x2,
	}

	/// <summary>
	/// Each entity kind owns one bit, from Season at 0x1 to Mark at 0x80000: Team|Stadium is
	/// 0x3000. No zero member names the empty set.
	/// </summary>
	[Flags()]
	public enum TypeCDSEntityBW : int
	{
		Season = 0x1,
		Competition = 0x2,
		CompetitionType = 0x4,
		Tournament = 0x8,
		Round = 0x10,
		GroupAggregate = 0x20,
		Group = 0x40,
		MatchSet = 0x80,
		Session = 0x100,
		MatchData = 0x200,
		MatchResult = 0x400,
		MatchPhase = 0x800,
		Team = 0x1000,
		Stadium = 0x2000,
		Venue = 0x4000,
		Country = 0x8000,
		Area = 0x10000,
		Lineup = 0x20000,
		Statistic = 0x40000,
		Mark = 0x80000,
	}

	/// <summary>
	/// Values start at 7 and jump from Other (8) to Elite at 0x65 (101), then run one by one to
	/// FutsalCat3 at 0x73 (115).
	/// </summary>
	public enum TypeClassOfficial : int
	{
		NotApplicable = 0x7,
		Other = 0x8,
		Elite = 0x65,
		Category2 = 0x66,
		Category3 = 0x67,
		Category4 = 0x68,
		RegionsCup = 0x69,
		Women = 0x6A,
		Futsal = 0x6B,
		Premier = 0x6C,
		WomenPremier = 0x6D,
		WomenCat2 = 0x6E,
		WomenCat3 = 0x6F,
		WomenElite = 0x70,
		FutsalCat1 = 0x71,
		FutsalCat2 = 0x72,
		FutsalCat3 = 0x73,
	}

	public enum TypeCoefficient : int
	{
		No = 0x1,
		Club = 0x2,
		Association = 0x3,
		ClubOrAssociation = 0x4,
		AssociationHome = 0x5,
		AssociationAway = 0x6,
	}

	public enum TypeCompetitionLevel : int
	{
		TopDivision = 0x1,
		SecondDivision = 0x2,
		ThirdDivision = 0x3,
		FourthDivision = 0x4,
		LowerDivision = 0x5,
		NationalCup = 0x6,
		LeagueCup = 0x7,
		SuperCup = 0x8,
		Other = 0x9,
	}

	public enum TypeContext : int
	{
		Match = 0x1,
		Draw = 0x2,
		PressConference = 0x3,
		Session = 0x4,
		Round = 0x5,
		Tournament = 0x6,
		Group = 0x7,
	}

	/// <summary>
	/// No member uses 3, since Africa is 0x4, so casting 3 yields an unnamed value.
	/// </summary>
	public enum TypeContinent : int
	{
		Asia = 0x1,
		Europe = 0x2,
		Africa = 0x4,
		America = 0x5,
		Oceania = 0x6,
	}

	/// <summary>
	/// The values run from 1 to 7 in sequence and overlap as bits: TeamSheetCustomized (3) equals
	/// DisciplinaryCustomized|PointsAndCoefficientsCustomized. A test such as (3 &amp; 1) != 0
	/// would therefore also match DisciplinaryCustomized, so compare values with ==.
	/// </summary>
	public enum TypeCustomBW : int
	{
		DisciplinaryCustomized = 0x1,
		PointsAndCoefficientsCustomized = 0x2,
		TeamSheetCustomized = 0x3,
		DisciplinaryRoundCustomized = 0x4,
		StadiumAndSecurityCustomized = 0x5,
		CoefficientsCustomized = 0x6,
		StandingRulesCustomized = 0x7,
	}

	public enum TypeDiscRuleBW : int
	{
		CautionInitialization = 0x1,
		CautionExpiration = 0x2,
	}

	public enum TypeFieldPos : int
	{
		Goalkeeper = 0x1,
		Defender = 0x2,
		Midfield = 0x3,
		Forward = 0x4,
	}

	/// <summary>
	/// Members are single bits with None = 0, but the type has no Flags attribute.
	/// Goalkeeper|RightBack is 0x3 and formats as "3", while HasFlag still tests the bits.
	/// </summary>
	public enum TypeFieldPosDetailedBW : int
	{
		None = 0x0,
		Goalkeeper = 0x1,
		RightBack = 0x2,
		LeftBack = 0x4,
		FullBack = 0x8,
		DefensiveMidfielder = 0x10,
		RightMidfielder = 0x20,
		LeftMidfielder = 0x40,
		AttackingMidfielder = 0x80,
		Forward = 0x100,
		CentralMidfielder = 0x200,
	}

	public enum TypeGroup : int
	{
		Standard = 0x1,
		Virtual = 0x3,
	}

	public enum TypeHUnit : int
	{
		Metres = 0x1,
		Feet = 0x2,
	}

	public enum TypeList : int
	{
		ListA = 0x1,
		ListB = 0x2,
	}

	public enum TypeMarkSubject : int
	{
		Team = 0x1,
		Player = 0x2,
		Ball = 0x3,
		Official = 0x4,
		Staff = 0x5,
		Match = 0x6,
		Other = 0x63,
	}

	public enum TypeMarkVerb : int
	{
		None = 0x0,
		Committed = 0x1,
		Suffered = 0x2,
		Performed = 0x3,
		Counted = 0x4,
		Involved = 0x5,
		Substituted = 0x6,
		Replaced = 0x7,
	}

	/// <summary>
	/// This enum shares 1 to 4 with TypeMatchSet, so a cast between the two keeps FirstLeg,
	/// SecondLeg, Unique and Group. Replay (0xA) has no TypeMatchSet member.
	/// </summary>
	public enum TypeMatch : int
	{
		FirstLeg = 0x1,
		SecondLeg = 0x2,
		Unique = 0x3,
		Group = 0x4,
		Replay = 0xA,
	}

	public enum TypeMatchPhase : int
	{
		Regular = 0x1,
		Extra = 0x2,
		PenaltyShootOut = 0x3,
	}

	/// <summary>
	/// Each player state owns one bit, from 0x1 to 0x100: Captain|Fielded|Booked is 0x7 and formats
	/// as "Captain, Fielded, Booked".
	/// </summary>
	[Flags()]
	public enum TypeMatchPlayerAttributeBW : int
	{
		Captain = 0x1,
		Fielded = 0x2,
		Booked = 0x4,
		Injured = 0x8,
		Absent = 0x10,
		NotInLineup = 0x20,
		Suspended = 0x40,
		SuspendedAfterRedCard = 0x80,
		SuspendedAfterDoubleYellowCard = 0x100,
	}

	public enum TypeMatchSet : int
	{
		FirstLeg = 0x1,
		SecondLeg = 0x2,
		Unique = 0x3,
		Group = 0x4,
	}

	public enum TypeMember : int
	{
		Player = 0x1,
		Staff = 0x2,
	}

	/// <summary>
	/// The underlying type is long, not int, so Enum.GetUnderlyingType returns Int64 and an (int)
	/// cast narrows. Values run from 1 to 0x29 (41), with 0x1D (29) skipped.
	/// </summary>
	public enum TypeOfficialRole : long
	{
		Referee = 0x1,
		Delegate = 0x2,
		RefereeObserver = 0x3,
		FourthOfficial = 0x4,
		DopingControlOfficer = 0x5,
		SecurityOfficer = 0x6,
		RefereeLiaisonOfficer = 0x7,
		VenueDirector = 0x8,
		MatchReporter = 0x9,
		ThirdrdOfficial = 0xA,
		AssistantReferee1 = 0xB,
		AssistantReferee2 = 0xC,
		Referee1 = 0xD,
		Referee2 = 0xE,
		MediaOfficer = 0xF,
		DelegateLiaisonOfficer = 0x10,
		DopingControlLiaisonOfficer = 0x11,
		RefereeAssistant = 0x12,
		Timekeeper = 0x13,
		StadiumOfficerAssistant = 0x14,
		AppealBody = 0x15,
		DisciplinaryCommission = 0x16,
		DisciplinaryInspector = 0x17,
		StadiumInspector = 0x18,
		ReserveOfficial = 0x19,
		VenueManager = 0x1A,
		VenueCoordinator = 0x1B,
		TeamLiaisonOfficer = 0x1C,
		MentorForDelegate = 0x1E,
		MentorForRefereeObserver = 0x1F,
		MentorForSecurityOfficer = 0x20,
		FairplayObserver = 0x21,
		TournamentAdministrator = 0x22,
		VenueDataCoordinator = 0x23,
		AdditionalReferee1 = 0x24,
		AdditionalReferee2 = 0x25,
		GeneralCoordinator = 0x26,
		MatchCommissioner = 0x27,
		FifthOfficial = 0x28,
		TvOfficial = 0x29,
	}

	/// <summary>
	/// Unknown is 0, so an unset TypeOutFieldPosition reads as Unknown.
	/// </summary>
	public enum TypeOutFieldPosition : int
	{
		Unknown = 0x0,
		MainCameraSameSide = 0x1,
		MainCameraOppositeSide = 0x2,
	}

	public enum TypePassport : int
	{
		PassPort = 0x1,
		IdentityCard = 0x2,
	}

	public enum TypePitch : int
	{
		NaturalGrass = 0x1,
		ArtificialTurf = 0x2,
		Indoor = 0x3,
	}

	public enum TypePlayerBW : int
	{
		Native = 0x1,
		Foreign = 0x2,
		ClubGrassroots = 0x3,
		NationalGrassroots = 0x4,
		ExtraEU = 0x5,
		OverAge = 0x6,
		ChangesFromSourcePlayerList = 0x7,
	}

	public enum TypePlayerList : int
	{
		SquadList = 0x1,
		Other = 0x2,
		Preliminary = 0x3,
		Group = 0x4,
		Final = 0x5,
		Provisional = 0x6,
		ProvisionalFinal = 0x7,
		ProvisionalPreliminary = 0x8,
	}

	public enum TypePreferredFoot : int
	{
		Right = 0x1,
		Left = 0x2,
		Both = 0x3,
	}

	/// <summary>
	/// The values skip 5 and 0x19 to 0x21. Bye is 0x22 (34), the same number as TypeReasonWin.Bye.
	/// </summary>
	public enum TypeReasonPosition : int
	{
		GoldenGoal = 0x1,
		ExtraTime = 0x2,
		Penalties = 0x3,
		Normal = 0x4,
		Forfeit = 0x6,
		TossOfCoin = 0x7,
		SilverGoal = 0x8,
		Aggregate = 0x9,
		AggregateExtraTime = 0xA,
		AwayGoal = 0xB,
		AwaygoalExtraTime = 0xC,
		Standings = 0xD,
		Points = 0xE,
		PointsOfDirectMatches = 0xF,
		DifferenceOfGoalsScoredInDirectMatches = 0x10,
		MaxAwayGoalsScoredInDirectMatches = 0x11,
		DifferenceOfGoalScored = 0x12,
		MaxGoalsScored = 0x13,
		MaxAwayGoalsScored = 0x14,
		Fairplay = 0x15,
		Coefficient = 0x16,
		HigherNumberOfWins = 0x17,
		HigherNumberOfWinsAway = 0x18,
		Bye = 0x22,
	}

	public enum TypeReasonWin : int
	{
		Draw = 0x1,
		RegularTime = 0x2,
		Penalties = 0x3,
		ExtraTime = 0x4,
		Forfeit = 0x7,
		TossOfCoin = 0x8,
		Bye = 0x22,
	}

	public enum TypeRoundLevel : int
	{
		Qualification = 0x1,
		Standard = 0x2,
		FinalTournament = 0x3,
		Final = 0x4,
		PlayOffFinal = 0x5,
	}

	public enum TypeRoundMode : int
	{
		GroupMatches = 0x1,
		KnockOut2Legs = 0x2,
		KnockOut1Leg = 0x3,
	}

	public enum TypeRule : int
	{
		AllMatches = 0x1,
		DirectMatches = 0x2,
		Control = 0x3,
	}

	public enum TypeScoreboard : int
	{
		Other = 0x1,
		Led = 0x2,
		Video = 0x3,
	}

	/// <summary>
	/// Placeholder members sit at 0, 2 and 3, and 1 has no name.
	/// </summary>
	public enum TypeScoreboardFeaturesBW : int
	{
		zzz_notused_00 = 0x0,
		zzz_notused_02 = 0x2,
		zzz_notused_03 = 0x3,
	}

	/// <summary>
	/// The values are sparse, in groups from 0x65, around 0xFE to 0x109, and from 0x165 to 0x16B,
	/// so a cast from a number in a gap gives an unnamed value.
	/// </summary>
	public enum TypeStaffRole : int
	{
		Coach = 0x65,
		AssistantCoach = 0x66,
		Masseur = 0x67,
		Physio = 0x68,
		Doctor = 0x69,
		Director = 0x6A,
		SecondAssistantCoach = 0xFE,
		Administrator = 0xFF,
		AssistantPhysiotherapist = 0x101,
		GoalkeeperCoach = 0x104,
		KitManager = 0x105,
		StatisticianOrAssistantCoach = 0x108,
		TechnicalDirector = 0x109,
		Observer = 0x165,
		StoreKeeper = 0x166,
		Waiter = 0x167,
		WebsiteEditor = 0x168,
		ScoutingCoordinator = 0x169,
		ExerciseScientist = 0x16A,
		VideoTechnician = 0x16B,
	}

	public enum TypeStanding : int
	{
		Official = 0x1,
		Live = 0x2,
		LiveOfficial = 0x3,
		Qualification = 0x4,
	}

	/// <summary>
	/// The numbers skip 0xE, 0x11 to 0x13 and 0x1C, so counting from 1 to 0x1F hits unnamed values;
	/// Enum.GetValues lists only the members.
	/// </summary>
	public enum TypeSubTeam : int
	{
		TeamA_NA = 0x1,
		Under21 = 0x2,
		Under19 = 0x3,
		Under17 = 0x4,
		Woman_NW = 0x5,
		WomanU19 = 0x6,
		Futsal_NF = 0x7,
		Fake = 0x8,
		Amateur_NA = 0x9,
		TeamA_CA = 0xA,
		TeamB_CB = 0xB,
		Youth = 0xC,
		Woman_CW = 0xD,
		Futsal_CF = 0xF,
		Amateur_CA = 0x10,
		Under23 = 0x14,
		TeamB_NB = 0x15,
		Representative = 0x16,
		Under16 = 0x17,
		Under18 = 0x18,
		WomanU18 = 0x19,
		WomanU17 = 0x1A,
		Under20 = 0x1B,
		FutsalU21 = 0x1D,
		WomanU15 = 0x1E,
		Under15 = 0x1F,
	}

	public enum TypeTeam : int
	{
		National = 0x1,
		Club = 0x2,
		FakeTeam = 0x3,
		Unlinked = 0x4,
	}

	public enum TypeTeamPosition : int
	{
		Home = 0x1,
		Away = 0x2,
	}

	/// <summary>
	/// NONE is 1, not 0, so a default TypeTitle has no name.
	/// </summary>
	public enum TypeTitle : int
	{
		NONE = 0x1,
		Monsieur = 0x2,
		Madame = 0x3,
		Mademoiselle = 0x4,
		Dr = 0x5,
		Eng = 0x6,
		Miss = 0x7,
		Mr = 0x8,
		Mrs = 0x9,
		Ms = 0xA,
		Prof = 0xB,
		Sir = 0xC,
		Herr = 0xD,
		Frau = 0xE,
		Fraulen = 0xF,
		RtHon = 0x10,
	}

	/// <summary>
	/// Standard is 0, so a default TypeTournament is Standard.
	/// </summary>
	public enum TypeTournament : int
	{
		Standard = 0,
		MiniTournament = 0x1,
		FinalTournament = 0x2,
	}

	public enum TypeWUnit : int
	{
		Kilos = 0x1,
		Pound = 0x2,
	}

	public enum TypeWeather : int
	{
		Cloudy = 0x1,
		Foggy = 0x2,
		Hail = 0x3,
		Stormy = 0x4,
		PartlyCloudy = 0x5,
		Rain = 0x6,
		Snow = 0x7,
		Sunny = 0x8,
		ClearNight = 0x9,
		CloudyNight = 0xA,
		PartlyCloudyNight = 0xB,
		Windy = 0xC,
	}
}
