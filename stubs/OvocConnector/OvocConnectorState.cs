// Stand-in for the OVOC connector's REST API: the state its answers come from, set by a test
// through OvocConnectorServer.State or by a try through the JSON state file.

using System.Collections.Generic;

namespace Stubs.Ovoc
{
    public class OvocConnectorState
    {
        /// <summary>The alarms and events GET alarms lists.</summary>
        public List<OvocAlarm> Alarms { get; set; } = new List<OvocAlarm>();

        /// <summary>The public OVOC connection: GET ovocPublicInfo answers it, POST ovocPublicInfo replaces it.</summary>
        public OvocPublicInfo PublicInfo { get; set; } = new OvocPublicInfo();

        /// <summary>The address GET status/assignedIp answers.</summary>
        public string AssignedIp { get; set; } = "";
    }

    /// <summary>Type is "Alarm" or "Event"; Severity a severity name ("Major", "Cleared"...); AlarmTime text.</summary>
    public class OvocAlarm
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Severity { get; set; }
        public string Source { get; set; }
        public string Text { get; set; }
        public string AlarmTime { get; set; }
        public bool IsBoardAlarm { get; set; }
        public string Component { get; set; }
        public string AdditionalInfo1 { get; set; }
    }

    public class OvocPublicInfo
    {
        public string PublicIP { get; set; } = "";
        public string WsUserName { get; set; } = "";
        public string WsPassword { get; set; } = "";
        public string SerialNumber { get; set; } = "";
    }
}
