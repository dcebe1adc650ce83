using System;
using System.Threading;
using NLog;
using PublicOvocConnectorService.Config;
using PublicOvocConnectorService.RestServer;
using PublicOvocConnectorService.ServerLogic.Handler;

namespace PublicOvocConnectorService.ServerLogic
{
    /// <summary>
    /// The service: the alarm, tun device and websocket handlers joined by their events, the REST
    /// API, and the connection to the public OVOC when publicOvocIP is set. Stop closes the
    /// connection, which stops the tun device, then the REST API.
    /// </summary>
    public class ConnectorService
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly object _sync = new object();
        private WebServiceStarter _webService;
        private Thread _connecting;

        internal AlarmHandler AlarmHandler { get; private set; }
        internal TunDeviceHandler TunDeviceHandler { get; private set; }
        internal WebSocketHandler WebSocketHandler { get; private set; }

        /// <summary>
        /// When Start ran; status/ping answers it.
        /// </summary>
        public DateTime ServiceUpTime { get; private set; }

        public void Start()
        {
            ServiceUpTime = DateTime.Now;
            SystemConfig config = AppConfig.Instance.SystemConfig;

            AlarmHandler = new AlarmHandler();
            TunDeviceHandler = new TunDeviceHandler();
            WebSocketHandler = new WebSocketHandler();

            TunDeviceHandler.EventAlarm += AlarmHandler.AlarmEvent;
            WebSocketHandler.EventAlarm += AlarmHandler.AlarmEvent;
            // Packets from the public OVOC go to the tun device, packets from the tun device to the
            // public OVOC; the websocket's open and close start and stop the tun device.
            WebSocketHandler.EventRead += TunDeviceHandler.PacketEvent;
            TunDeviceHandler.EventRead += WebSocketHandler.SendPacket;
            WebSocketHandler.EventConfig += TunDeviceHandler.ConfigEventAction;

            _webService = new WebServiceStarter(this);
            _webService.Start(config.listeningUrl);

            StartConnection();
        }

        public void Stop()
        {
            log.Info("ConnectorService: stopping");
            WebSocketHandler?.StopConnection();
            _webService?.Stop();
        }

        /// <summary>
        /// Closes the connection and opens it again with the values now in the configuration.
        /// </summary>
        public void RestartConnection()
        {
            WebSocketHandler.StopConnection();
            StartConnection();
        }

        /// <summary>
        /// Connects on a background thread, which keeps trying until the public OVOC accepts;
        /// nothing when publicOvocIP is empty or that thread still tries.
        /// </summary>
        private void StartConnection()
        {
            if (string.IsNullOrEmpty(AppConfig.Instance.SystemConfig.publicOvocIP))
            {
                log.Info("ConnectorService: no public OVOC is set, the tunnel is not started");
                return;
            }
            lock (_sync)
            {
                if (_connecting != null && _connecting.IsAlive)
                {
                    return;
                }
                _connecting = new Thread(() => WebSocketHandler.StartConnection()) { IsBackground = true, Name = "OvocConnect" };
                _connecting.Start();
            }
        }
    }
}
