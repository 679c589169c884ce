/*
 * Maps playout commands to Viz Engine command strings and ends each outgoing command with a NUL
 * character, the same delimiter its packet builder uses.
 */
using Lanrilin.Magma.Common.SocketLib;
using System.Collections.Generic;

namespace Lanrilin.Magma.Playout.Core.GraphicServers.Implementations
{
    class VizEngineGraphicServer : GraphicServer
    {
        private const string theVizEnginePacketDelimiter = "\0";

        public VizEngineGraphicServer(string sName, string sLanguage, EngineType engine, string sConnection, bool bEnabled, ServiceType service, Dictionary<string, string> attachments) :
        base(sName, sLanguage, engine, sConnection, bEnabled, service, attachments)
        { }

        public VizEngineGraphicServer(string sName, string sLanguage, EngineType engine, string sConnection, bool bEnabled, ServiceType service) : this(sName, sLanguage, engine, sConnection, bEnabled, service, null) {}

        protected override IPacketBuilder GetPacketBuilder()
        {
            return new PlainTextPacketBuilder(theVizEnginePacketDelimiter);
        }

        public override string GetCommandString(GraphicServerCommand command, string sLayer = null, string sChannel = null, params object[] parameters)
        {
            // Play, PlayNext and Continue map to the same string; unmapped commands return null.
            switch (command)
            {
				case GraphicServerCommand.Play:
				case GraphicServerCommand.PlayNext:
					return "-1 RENDERER*STAGE CONTINUE";

                case GraphicServerCommand.Continue:
					return "-1 RENDERER*STAGE CONTINUE";

				case GraphicServerCommand.ClearBack:
					return "-1 RENDERER*BACK_LAYER SET_OBJECT";

				case GraphicServerCommand.Clear:
				case GraphicServerCommand.Cut:
					return "-1 RENDERER SET_OBJECT";

                case GraphicServerCommand.Custom:
                    {
                        // Custom forwards the first parameter as the raw command; a missing or
                        // non-string first parameter gives null.
                        if (parameters == null || parameters.Length == 0)
                            return null;

                        return parameters[0] as string;
                    }
                default:
					return null;
			}            
        }

        protected override void InternalSend(string command)
        {
			// Null or empty commands, such as an unmapped GetCommandString result, are not sent.
			if (string.IsNullOrEmpty(command))
				return;

			// The NUL is appended here, so callers pass unterminated command text.
			base.InternalSend(command + theVizEnginePacketDelimiter);
		}
    }
}
