namespace Lanrilin.TELTARIA.DTO.Statistic.Enum
{
    /// <summary>
    /// Overall is 0 and is therefore the default level for any unset field.
    /// </summary>
    public enum StatisticAggregationLevel
    {
        /// <summary>
        /// Identify a group of tournament like: calendario 10/11, calendario 11/12, calendario 12/13
        /// Shortname is a property of stat_tournament like tournamentrequested.lastname and competition.name <br />
        /// <b>AllTime Overall:</b> All tournaments where a competition is played like "Serie A" (shortname "Serie_A") <br />
        /// <b>AllTime Overall BeforeTournament:</b> All tournaments where a competition is played like "Serie A" before specific tournament (like "Serie A 10/11") (shortname "Serie_A")
        /// </summary>
        Overall = 0,
        Match = 1,
        Tournament = 2,
        Competition = 3,
        Season = 4,
    }
}
