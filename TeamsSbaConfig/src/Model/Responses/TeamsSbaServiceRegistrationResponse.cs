/*
 * Models a registration listing as nested plain types: a count plus a two-level dictionary of
 * RegisterClient entries. Each entry holds a transports list, a registration and node id, a client
 * description of strings, and untyped settings.
 */
using System.Collections.Generic;

namespace TeamsSbaConfig.Model.Responses
{
    public class TeamsSbaServiceRegistrationResponse
    {
        public int count { get; set; }
        /// <summary>
        /// Both the outer and the inner keys are strings, so a client is reached as
        /// data[outer][inner]; the property is null until assigned.
        /// </summary>
        public Dictionary<string, Dictionary<string, RegisterClient>> data { get; set; }

    }

    public class Trouter
    {
        public System.DateTime creationTime { get; set; }
        /// <summary>
        /// Typed as object, so it keeps whatever runtime type is assigned, including null.
        /// </summary>
        public object snoozeSeconds { get; set; }
        public int ttl { get; set; }
        public string context { get; set; }
        public string path { get; set; }
    }

    public class Transports
    {
        /// <summary>
        /// A list, so one client can carry several trouter entries.
        /// </summary>
        public List<Trouter> trouter { get; set; }
    }

    public class ClientDescription
    {
        public string aesKey { get; set; }
        public string appId { get; set; }
        public string keyGenerationTime { get; set; }
        public string languageId { get; set; }
        public string platform { get; set; }
        public string platformUIVersion { get; set; }
        public string templateKey { get; set; }
    }

    public class RegisterClient
    {
        public Transports transports { get; set; }
        public string registrationId { get; set; }
        public string nodeId { get; set; }
        public ClientDescription clientDescription { get; set; }
        /// <summary>
        /// Untyped like snoozeSeconds, so callers must check the runtime type before use.
        /// </summary>
        public object clientSettings { get; set; }
    }
}
