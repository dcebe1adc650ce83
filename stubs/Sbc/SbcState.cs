// Stand-in for the SBC's REST API: the state its answers come from, set by a test through
// SbcServer.State or by a try through the JSON state file.

using System;
using System.Collections.Generic;

namespace Stubs.Sbc
{
    public class SbcState
    {
        /// <summary>The Basic auth credentials the API accepts.</summary>
        public string User { get; set; } = "admin";
        public string Password { get; set; } = "admin";

        /// <summary>When the SBC started: systemUpTime counts from it; null counts from the stand-in's start. A later time is a restart.</summary>
        public DateTime? BootTime { get; set; }

        public string IpAddress { get; set; } = "";
        public string VersionId { get; set; } = "";
        public string SerialNumber { get; set; } = "";

        /// <summary>The active alarm table.</summary>
        public List<SbcAlarm> Alarms { get; set; } = new List<SbcAlarm>();
    }

    /// <summary>Severity is a severity name ("Major", "Cleared"...); Date is text, e.g. "2025-01-31 10:20:30.5".</summary>
    public class SbcAlarm
    {
        public int Id { get; set; }
        public string Oid { get; set; }
        public string Severity { get; set; }
        public string Source { get; set; }
        public string Description { get; set; }
        public string Date { get; set; }
    }
}
