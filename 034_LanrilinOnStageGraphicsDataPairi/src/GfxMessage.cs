using System;

namespace Lanrilin.OnStage.Graphics.DataPairing.Common
{
    public enum GfxMessageType
    {
        Welcome = 0,
        Upload = 1,
        Save = 2,
        Success = 3,
        Error = 4,
        // Used by 019 (sent on air, pushed back to be saved); the service's numbers for them are not known: the next
        // free values.
        Command = 5,
        Execute = 6
    }

    /// <summary>
    /// MessageTimeUTC is meant to hold UTC time.
    /// </summary>
    public class GfxMessage
    {
        public GfxMessageType Type;
        public string Content;
        public DateTime MessageTimeUTC;
        public string Workspace;
    }

    /// <summary>
    /// Reply payload carrying either a session or an error text.
    /// </summary>
    public class GfxMessageContentResponse
    {
        public string Session;
        public string Error;
    }
}
