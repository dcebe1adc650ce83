// Stand-in for the admin application MainAgent polls: the state its answers come from, set by a
// test through AdminAppServer.State or by a try through the JSON state file.

using System.Collections.Generic;

namespace Stubs.Admin
{
    public class AdminAppState
    {
        /// <summary>The answer to GET adminInfo.</summary>
        public AdminInfo AdminInfo { get; set; } = new AdminInfo();

        /// <summary>The alarms and events GET activeAlarms lists.</summary>
        public List<AdminAlarm> Alarms { get; set; } = new List<AdminAlarm>();

        /// <summary>The answer to GET certWhiteList.</summary>
        public List<CertWhiteListEntry> CertWhiteList { get; set; } = new List<CertWhiteListEntry>();

        /// <summary>When true every request is answered 500, as an admin application that fails.</summary>
        public bool Refuse { get; set; }
    }

    public class AdminInfo
    {
        public string SerialNum { get; set; } = "";
        public string ProductVer { get; set; } = "";
        public string ProductType { get; set; } = "";
    }

    /// <summary>Type is "Alarm" or "Event"; Severity a severity name ("Major", "Cleared"...); AlarmTime text.</summary>
    public class AdminAlarm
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

    public class CertWhiteListEntry
    {
        public string AgentFQDN { get; set; }
        public List<string> CertList { get; set; } = new List<string>();
    }
}
