/*
 * Keeps a WebSocket client connection to the configured public address and relays raw packets in
 * both directions. Incoming messages are published as WebSocketRead packet events, and SendPacket
 * pushes outgoing ones. On open, the response headers go out as LocalIP settings, which start the
 * tunnel device. After an unexpected close the handler asks for the device to stop and reconnects
 * with a growing delay, while StopConnection marks a deliberate close so that no reconnect
 * follows.
 */
using NLog;
using PublicOvocConnectorService.Config;
using PublicOvocConnectorService.Model.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using WebSocketSharp;

namespace PublicOvocConnectorService.ServerLogic.Handler
{
    internal class WebSocketHandler: BaseHandler
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Replaced by each StartConnection call, including the reconnects started from OnClose.
        /// </summary>
        private WebSocket _webSocketClient;
        private bool _isRunning;
        /// <summary>
        /// Marks a close started by StopConnection.
        /// </summary>
        private bool _doStop;
        /// <summary>
        /// True while a connection is wanted but not yet open.
        /// </summary>
        private bool _doConnect;
        /// <summary>
        /// Counts consecutive failed attempts, is reset to 0 on open, and scales the reconnect
        /// delay.
        /// </summary>
        private int _nReconnectAttempts;

        /// <summary>
        /// Sets Canceled on a send failure or when no connection is open, so PublishPacketEvent in
        /// the sender returns false.
        /// </summary>
        public void SendPacket(object sender, PacketEventArgs ev)
        {
            if (_isRunning)
            {
                try
                {
                    _webSocketClient.Send(ev.Packet);
                    PublishAlarmEvent(AlarmEventType.WebSocket, ESeverityType.Cleared, ServerLogicDefs.AlarmWsSendSuccTxt);
                    ev.Canceled = false;
                }
                catch(Exception ex)
                {
                    _log.Warn(String.Format("WebSocketHandler: SendPacket failed. Error={0}", ex.Message));
                    PublishAlarmEvent(AlarmEventType.WebSocket, ESeverityType.Major, ServerLogicDefs.AlarmWsSendErrTxt);
                    ev.Canceled = true;
                }
            }
            else
            {
                ev.Canceled = true;
                _log.Warn("WebSocketHandler: SendPacket no active connection");
            }
        }

        public bool StartConnection()
        {
            // The protocol is applied process-wide through ServicePointManager.
            if (AppConfig.Instance.SystemConfig.useTLS)
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            }

            _doConnect = true;

        
            // Built from a scheme chosen by useTLS, then the configured public address, then
            // WsUrlPath.
            string url = (AppConfig.Instance.SystemConfig.useTLS ? ServerLogicDefs.WsUrlSecureProtocol : ServerLogicDefs.WsUrlProtocol) + AppConfig.Instance.SystemConfig.publicOvocIP + ServerLogicDefs.WsUrlPath;
            _webSocketClient = new WebSocket(url, ServerLogicDefs.WsProtocol);

            _webSocketClient.SetCredentials(AppConfig.Instance.SystemConfig.websocketUser, AppConfig.Instance.SystemConfig.websocketPassword, false);
            _webSocketClient.CustomHeaders = new Dictionary<string, string>
            {
                { ServerLogicDefs.WsXHeaderDevice, AppConfig.Instance.SystemConfig.serialNumber }
            };

            // These response headers are collected on connect. OnOpen passes them on as settings,
            // and TunDeviceHandler.StartDevice reads the IP header from them.
            _webSocketClient.GetResCustomHeaderNames = new string[] { ServerLogicDefs.WsXHeaderIp, ServerLogicDefs.WsXHeaderPrefix };


            _webSocketClient.OnOpen += (sender, e) =>
            {
                _log.Info("WebSocketHandler: StartConnection Connection opened");
                System.Console.WriteLine("Client side: Connection opened");

                _isRunning = true;

                // Cleared so that a later close is reported as a disconnect rather than a failed
                // connect.
                if (_doConnect)
                {
                    _doConnect = false;
                }

                PublishAlarmEvent(AlarmEventType.WebSocket, ESeverityType.Cleared, ServerLogicDefs.AlarmWsConnectedTxt);

                // add ovoc controller IP
                Dictionary<string, string> settings = (Dictionary<string, string>)(object)_webSocketClient.ResponseCustomHeaders;

                // Subscribers run on this callback thread before the attempt counter below is
                // reset.
                PublishConfigEvent(ConfigEventType.LocalIP, settings); 
                
                   _nReconnectAttempts = 0;
            };

            _webSocketClient.OnMessage += (sender, e) =>
            {
                System.Console.WriteLine("Client side: Read from web socket " + e.RawData.Length);
                _log.Debug(string.Format("WebSocketHandler: StartConnection Read from web socket {0} bytes", e.RawData.Length));

                PublishAlarmEvent(AlarmEventType.WebSocket, ESeverityType.Cleared, ServerLogicDefs.AlarmWsReadSuccTxt);

                PublishPacketEvent(HandlerEventType.WebSocketRead, e.RawData);
            };

            _webSocketClient.OnError += (sender, e) =>
            {
                System.Console.WriteLine("Client side: Receive error " + e.Message);
                _log.Warn(string.Format("WebSocketHandler: StartConnection receive error {0}", e.Message));
            };

            _webSocketClient.OnClose += (sender, e) =>
            {
                System.Console.WriteLine("Client side: Receive close due to " + e.Reason);
                _log.Warn(string.Format("WebSocketHandler: StartConnection close duo to  {0}", e.Reason));

                // _doConnect still true means the connection never opened, and that picks the
                // alarm text.
                if(_doConnect)
                {
                    PublishAlarmEvent(AlarmEventType.WebSocket, ESeverityType.Major, ServerLogicDefs.AlarmWsUnableConnTxt);
                }
                else
                {
                    PublishAlarmEvent(AlarmEventType.WebSocket, ESeverityType.Major, ServerLogicDefs.AlarmWsDisconenctTxt);
                }

                // An unexpected close while running tells subscribers to stop the device and
                // raises _doConnect so that the block below reconnects.
                if (_isRunning == true)
                {
                    _log.Info("WebSocketHandler: StartConnection Un expected close -> Need to close Tun device first");
                    System.Console.WriteLine("Client side: Un expected close -> Need to close Tun device first");
                    PublishConfigEvent(ConfigEventType.CloseWebSocket, new Dictionary<string, string>());
                    _isRunning = false;
                    _doConnect = true;
                }

                // The delay grows linearly, so the third failure in a row sleeps 3000 ms on this
                // close callback's thread. StartConnection then builds a new client.
                if (_doConnect || _isRunning == true)
                {
                    _nReconnectAttempts++;
                    System.Console.WriteLine("Client side: Connect fail try=" + _nReconnectAttempts.ToString());
                    _log.Warn(string.Format("WebSocketHandler: StartConnection Connect fail try={0}", _nReconnectAttempts));

                    System.Threading.Thread.Sleep(1000 * _nReconnectAttempts);
                    StartConnection();
                }

                // case of stop due to close flow
                if (_doStop)
                {
                    _doStop = false;
                    PublishConfigEvent(ConfigEventType.CloseWebSocket, new Dictionary<string, string>());
                }
            };

            _webSocketClient.Connect();
            return true;
        }

        /// <summary>
        /// Does nothing unless connected. The flags are set before Close so that OnClose takes the
        /// stop path.
        /// </summary>
        public bool StopConnection()
        {
            if (_isRunning)
            {
                _log.Info("WebSocketHandler: StopConnection");
                _isRunning = false;
                _doStop = true;
                _webSocketClient.Close();
            }
            return true;
        }

    }
}
