/*
 * Gives the current match id and a match's kickoff time in UTC, both as nullable values, plus
 * key-value string storage.
 */
namespace Lanrilin.Magma.Playout.Core
{
    using System;

    public interface IMatchDataProvider
    {
        int? GetCurrentMatchID();
        DateTime? GetMatchKickoffTimeUTC(int matchID);
        string LoadDataFromLocalStorage(string key);
        void SaveDataToLocalStorage(string key, string value);
    }
}
