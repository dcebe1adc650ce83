using System;

namespace PublicOvocConnectorService.Model.Rest
{
    /// <summary>
    /// The public OVOC connection (GET and POST ovocPublicInfo).
    /// </summary>
    public class OvocPublicInfo
    {
        public string PublicIP { get; set; }
        public string WsUserName { get; set; }
        public string WsPassword { get; set; }
        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// The address the public OVOC assigned to the tunnel (status/assignedIp, and posted to
    /// MainAgent).
    /// </summary>
    public class OvocControllerIp
    {
        public string IpAddress { get; set; }
    }

    /// <summary>
    /// The answer to status/ping: when the service started.
    /// </summary>
    public class PingResponse
    {
        public DateTime ServiceUpTime { get; set; }
    }
}
