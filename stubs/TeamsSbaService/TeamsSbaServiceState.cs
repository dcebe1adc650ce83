// Stand-in for the Teams SBA service: the state its answers come from, set by a test through
// TeamsSbaServiceServer.State or by a try through the JSON state file; a PUT of settings stores them.

using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Stubs.TeamsSba
{
    public class TeamsSbaServiceState
    {
        /// <summary>GET diagnostics/state: the service's state and status, e.g. "Active" and "Running".</summary>
        public string State { get; set; } = "Active";

        public string Status { get; set; } = "Running";

        /// <summary>The settings of diagnostics/configurations/basic, configurations/general and configurations/secure.</summary>
        public JsonObject Basic { get; set; } = new JsonObject();

        public JsonObject General { get; set; } = new JsonObject();

        public JsonObject Secure { get; set; } = new JsonObject();

        /// <summary>The registered clients by user and registration id; GET diagnostics/registrations counts them.</summary>
        public Dictionary<string, Dictionary<string, JsonObject>> Registrations { get; set; } = new Dictionary<string, Dictionary<string, JsonObject>>();

        /// <summary>GET diagnostics/users: { userId, sipUri, lastActiveTime, lastSyncTime }.</summary>
        public List<JsonObject> Users { get; set; } = new List<JsonObject>();
    }
}
