/*
 * Holds one WebSocketSharp connection to the address formed by joining the base URL and workspace,
 * forwards incoming messages to OnMessageReceived subscribers, and sends GfxMessage objects as
 * indented JSON.
 */
using System;
using Newtonsoft.Json;
using Lanrilin.OnStage.Graphics.DataPairing.Common;
using System.Windows;
using WebSocketSharp;

namespace Lanrilin.Magma.Playout.AnchorLib
{
    public class WebSocketClient
    {
        private WebSocketSharp.WebSocket ws;
        /// <summary>
        /// False when there is no socket, before Connect or after Disconnect.
        /// </summary>
        public bool IsAlive { get { return ws?.IsAlive ?? false; } }

        public event EventHandler<WebSocketSharp.MessageEventArgs> OnMessageReceived;

        public void Connect(string anchorWs, string workspace)
        {

            try
            {
                string serverPath = anchorWs + workspace;
                ws = new WebSocketSharp.WebSocket(serverPath);
                // The subscriber list is copied at this moment, so handlers added to
                // OnMessageReceived after Connect are not forwarded.
                ws.OnMessage += OnMessageReceived;
                ws.OnClose += OnClose;
                ws.OnError += this.OnError;
                ws.Connect();
            }
            catch (Exception)
            {
                // On failure the socket is cleared, so IsAlive stays false and SendMessage drops
                // messages.
                if (ws != null)
                {
                    ws.Close();
                    ws = null;
                }
            }
        }

        public void Disconnect()
        {
            ws?.Close();
            // After this, SendMessage drops every message until Connect is called again.
            ws = null;
        }

        public void SendMessage(GfxMessage gfxMessage)
        {
            // Without a socket the message is dropped. Otherwise one reconnect attempt is made.
            // If the socket is still not open, the message is dropped without notice.
            if (ws == null)
            {
                return;
            }

            if (ws.ReadyState != WebSocketState.Open)
            {
                ws.Connect();
            }

            if (ws.ReadyState == WebSocketState.Open)
            {
                string command = JsonConvert.SerializeObject(gfxMessage, Formatting.Indented);
                ws.Send(command);
            }
        }

        private void OnClose(object sender, CloseEventArgs e)
        {

        }

        private void OnError(object sender, ErrorEventArgs e)
        {

        }
    }
}
