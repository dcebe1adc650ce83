namespace PublicOvocConnectorService.ServerLogic
{
    /// <summary>
    /// Fixed values of the tunnel: the tun device, the websocket to the public OVOC, the requests to
    /// the monitor agent (MainAgent) and the alarm texts.
    /// </summary>
    public static class ServerLogicDefs
    {
        // Tun device: one read buffer holds a whole packet of the adapter's MTU.
        public const int TunReadBuffSize = 1500;
        public const int TunQueueInitialCapacity = 1000;
        public const int NumOfTunProcessThreads = 4;
        /// <summary>
        /// The description of the tunnel adapter among the network adapters; on Linux an adapter's
        /// description is its interface name, the NetCfgInstanceId of its registry entry.
        /// </summary>
        public const string TunDeviceType = "ovoctap0";
        public const string OvocInternalMask = "255.255.0.0";
        public const string LocalMask = "255.255.0.0";

        // Websocket to the public OVOC: url = protocol + publicOvocIP + path.
        public const string WsUrlProtocol = "ws://";
        public const string WsUrlSecureProtocol = "wss://";
        public const string WsUrlPath = "/tunnel";
        public const string WsProtocol = "tunnel";
        public const string WsXHeaderDevice = "X-Device";
        public const string WsXHeaderIp = "X-IP";
        public const string WsXHeaderPrefix = "X-Prefix";

        // Monitor agent: {0} is monitorAgentUrl.
        public const string UrlRequestForSendAlarm = "{0}alarms";
        public const string UrlRequestForAssignedIp = "{0}ovocConnector/assignedIp";
        /// <summary>
        /// The component of this service's alarms; MainAgent knows the connector by this name
        /// (its OvocConnectorFqdn).
        /// </summary>
        public const string OvocConnectorComponentName = "PublicOvocConnector";

        // Alarm texts.
        public const string AlarmTunCreateSuccTxt = "Tunnel device started";
        public const string AlarmTunCreateErrTxt = "Failed to start the tunnel device";
        public const string AlarmTunReadSuccTxt = "Reading from the tunnel device";
        public const string AlarmTunReadErrTxt = "Failed to read from the tunnel device";
        public const string AlarmTunWriteSuccTxt = "Writing to the tunnel device";
        public const string AlarmTunWriteErrTxt = "Failed to write to the tunnel device";
        public const string AlarmWsSendSuccTxt = "Sending to the public OVOC";
        public const string AlarmWsSendErrTxt = "Failed to send to the public OVOC";
        public const string AlarmWsConnectedTxt = "Connected to the public OVOC";
        public const string AlarmWsReadSuccTxt = "Receiving from the public OVOC";
        public const string AlarmWsUnableConnTxt = "Unable to connect to the public OVOC";
        public const string AlarmWsDisconenctTxt = "Disconnected from the public OVOC";
    }
}
