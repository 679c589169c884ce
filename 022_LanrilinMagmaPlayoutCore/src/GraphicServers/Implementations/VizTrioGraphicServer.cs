/*
 * Maps playout commands to Viz Trio page commands and ends each outgoing line with CR LF, the
 * delimiter its packet builder also uses.
 */
using Lanrilin.Magma.Common.SocketLib;
using System.Collections.Generic;

namespace Lanrilin.Magma.Playout.Core.GraphicServers.Implementations
{
    class VizTrioGraphicServer : GraphicServer
    {
        private const string theVizTrioPacketDelimiter = "\r\n";

        public VizTrioGraphicServer(string sName, string sLanguage, EngineType engine, string sConnection, bool bEnabled, ServiceType service, Dictionary<string, string> attachments) :
        base(sName, sLanguage, engine, sConnection, bEnabled, service, attachments)
        { }
        public VizTrioGraphicServer(string sName, string sLanguage, EngineType engine, string sConnection, bool bEnabled, ServiceType service) : this(sName, sLanguage, engine, sConnection, bEnabled, service, null) { }

        protected override IPacketBuilder GetPacketBuilder()
        {
            return new PlainTextPacketBuilder(theVizTrioPacketDelimiter);
        }

        public override string GetCommandString(GraphicServerCommand command, string sLayer = null, string sChannel = null, params object[] parameters)
        {
            // Only Play, PlayNext, Continue, Clear, Cut and Custom are mapped; ClearBack and all
            // other commands return null.
            switch (command)
            {
                case GraphicServerCommand.Play:
                case GraphicServerCommand.PlayNext:
                    return "page:take";

                case GraphicServerCommand.Continue:
                    return "page:continue";

                case GraphicServerCommand.Clear:
                case GraphicServerCommand.Cut:
                    return "page:takeout";

                // Custom forwards parameters[0] when it is a string; no parameters or a non-string
                // value gives null.
                case GraphicServerCommand.Custom:
                    if (parameters == null || parameters.Length == 0)
                        return null;

                    return parameters[0] as string;

                default:
                    return null;
            }
        }

        protected override void InternalSend(string command)
        {
            // Null or empty text is dropped, so an unmapped command sends nothing rather than a
            // bare CR LF.
            if (string.IsNullOrEmpty(command))
                return;

            base.InternalSend(command + theVizTrioPacketDelimiter);
        }
    }
}
