/*
 * Builds JSON graphics messages for the D3U engine and frames them between the STX (U+0002) and
 * ETX (U+0003) control characters. GetCommandString resolves the layer and channel, picks a scene
 * command name from the playout command and the service type, and serializes a GraphicsCommand
 * wrapper with Newtonsoft.Json. InternalSend adds the framing, and the packet builder is given the
 * same two characters.
 */
using Lanrilin.Magma.Common.GraphicMessage;
using Lanrilin.Magma.Common.SocketLib;
using Lanrilin.Magma.Playout.Core.Extensions;
using Lanrilin.Magma.Playout.Core.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using GraphicsCommand = Lanrilin.Magma.Playout.Core.Helpers.GraphicsCommand;

namespace Lanrilin.Magma.Playout.Core.GraphicServers.Implementations
{
    public class D3uGraphicServer : GraphicServer
    {
        public D3uGraphicServer(string sName, string sLanguage,  EngineType engine, string sConnection, bool bEnabled, ServiceType service, Dictionary<string, string> attachments) :
            base(sName, sLanguage, engine, sConnection, bEnabled, service, attachments)
        { }
        public D3uGraphicServer(string sName, string sLanguage, EngineType engine, string sConnection, bool bEnabled, ServiceType service) : this(sName, sLanguage, engine, sConnection, bEnabled, service, null) {}

        /// <summary>
        /// Each call gets a new Guid as message id and the fixed API version; callers add any extra
        /// parameters to Content afterwards.
        /// </summary>
        private GraphicsCommand CreateMagmaEngineCommand(string channelName, string layerName, string commandName)
        {
            return new GraphicsCommand()
            {
                Content = new GraphicsMessage()
                {
                    Version = ApiVersion.v2022_4,
                    Id = Guid.NewGuid(),
                    ChannelName = channelName,
                    LayerName = layerName,
                    Command = new Common.GraphicMessage.GraphicsCommand()
                    {
                        Name = commandName
                    }
                }
            };
        }

        public override string GetCommandString(GraphicServerCommand command, string sLayer = null, string sChannel = null, params object[] parameters)
        {
            GraphicsCommand magmaCommand = null;
            // Defaults come from LayerChannelManager, and the label lookups below receive them as
            // their second argument.
            var layer = LayerChannelManager.DefaultLayer;
            var channel = LayerChannelManager.DefaultChannel;

            // Clear-all commands start from no default layer or channel, so the lookups below get
            // null as their second argument.
            if (command == GraphicServerCommand.ClearAll || command == GraphicServerCommand.EditorClearAll)
            {
                layer = null;
                channel = null;
            }
            
            layer = LayerChannelManager.GetLayerFromLabel(sLayer, layer);
            channel = LayerChannelManager.GetChannelFromLabel(sChannel, channel);

            // PROD answers only playout commands and EDIT only editor commands. For example,
            // EditorPlay on a PROD server, or any command on a Preview server, returns null.
            if (Service == ServiceType.PROD)
            {
                switch (command)
                {
                    case GraphicServerCommand.Play:
                    case GraphicServerCommand.PlayNext:
                        magmaCommand = CreateMagmaEngineCommand(channel, layer, "SceneMixIn");
                        break;

                    case GraphicServerCommand.Continue:                        
                        magmaCommand = CreateMagmaEngineCommand(channel, layer, "SceneEvent");
                        // Continue sends a SceneEvent carrying the animate event parameter rather
                        // than a separate command name.
                        magmaCommand.Content?.SetEventParameter(GraphicsMessageConstants.theAnimateEvent);
                        break;

                    case GraphicServerCommand.Stop:
                        magmaCommand = CreateMagmaEngineCommand(channel, layer, "SceneMixOut");
                        break;

                    case GraphicServerCommand.Clear:
                    case GraphicServerCommand.Cut:
                        magmaCommand = CreateMagmaEngineCommand(channel, layer, "SceneClear");
                        break;

                    case GraphicServerCommand.ClearAll:
                        // Clear-all sends a SceneClear with no channel name, keeping only the
                        // resolved layer.
                        magmaCommand = CreateMagmaEngineCommand(null, layer, "SceneClear");
                        break;

                    // ClearBack has no D3U mapping and yields null, like unmapped commands.
                    case GraphicServerCommand.ClearBack:
                        break;

                    default:
                        break;
                }
            }
            else if (Service == ServiceType.EDIT)
            {
                switch (command)
                {
                    case GraphicServerCommand.EditorPlay:
                        magmaCommand = CreateMagmaEngineCommand(channel, layer, "SceneMixIn");
                        break;

                    case GraphicServerCommand.EditorContinue:
                        magmaCommand = CreateMagmaEngineCommand(channel, layer, "SceneEvent");
                        magmaCommand.Content?.SetEventParameter(GraphicsMessageConstants.theAnimateEvent);
                        break;

                    case GraphicServerCommand.EditorStop:
                        magmaCommand = CreateMagmaEngineCommand(channel, layer, "SceneMixOut");
                        break;

                    case GraphicServerCommand.EditorClear:
                        magmaCommand = CreateMagmaEngineCommand(channel, layer, "SceneClear");
                        break;

                    case GraphicServerCommand.EditorClearAll:
                        magmaCommand = CreateMagmaEngineCommand(null, layer, "SceneClear");
                        break;

                    default:
                        break;
                }
            }

            // Null, not an empty string, signals an unsupported command.
            return magmaCommand == null ? null : JsonConvert.SerializeObject(magmaCommand);
        }

        protected override void InternalSend(string command)
        {
            // Frames each command as U+0002, the command text, then U+0003, the same characters
            // given to the packet builder.
            base.InternalSend("\u0002" + command + "\x03");
        }

        protected override IPacketBuilder GetPacketBuilder()
        {
            return new PlainTextPacketBuilder("\x03", "\u0002");
        }
    }
}
