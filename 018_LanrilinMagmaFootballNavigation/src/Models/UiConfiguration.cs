/*
 * Settings sent to the web UI in the "config" script call at startup. GetUIConfig fills them from
 * the Football configuration keys and applies defaults.
 */
namespace Lanrilin.Magma.Football.Navigation.Models
{
    public class UiConfiguration
    {
        public string Proxy { get; set; }
        public string Api { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Version { get; set; }
        public string Project { get; set; }
        public string ProjectCode { get; set; }
        /// <summary>
        /// Split from a semicolon-separated configuration value; null when the key is missing.
        /// </summary>
        public string[] SeasonIds { get; set; }
        public string UILanguage { get; set; }
        public string DataLanguage { get; set; }
        public string UIMode { get; set; }
        
        /// <summary>
        /// Refresh time of controls request in milliseconds
        /// </summary>
        public int ApiPollingInteval { get; set; }

        /// <summary>
        /// These default to 11 and 7 when their keys are missing or not integers.
        /// </summary>
        public int NumberOfPlayersInPitch { get; set; }
        public int NumberOfPlayersInBench { get; set; }
        
    }
}
