using System;

namespace MainAgent.Model.Rest
{
    /// <summary>
    /// The public OVOC connection the OVOC connector keeps (ovocPublicInfo).
    /// </summary>
    public class OvocPublicInfo
    {
        public string PublicIP { get; set; }
        public string WsUserName { get; set; }
        public string WsPassword { get; set; }
        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// The IP address the public OVOC assigned to the connector (status/assignedIp).
    /// </summary>
    public class OvocControllerIp
    {
        public string IpAddress { get; set; }
    }

    /// <summary>
    /// The connector's answer to status/ping: the time its service started.
    /// </summary>
    public class PingResponse
    {
        public DateTime ServiceUpTime { get; set; }
    }
}
