/*
 * Payload types for user activity messages, deserialized with Newtonsoft.Json. A shared base holds
 * the user, endpoint, connection and timing fields; an update subtype adds an activity state and a
 * disconnection subtype adds a last-seen time. JsonRequired fields must be present in the JSON,
 * and the derived Key and ConnectionId are left out of serialization.
 */
using TrouterLibrary.Trouter.UserActivity;
using Microsoft.CommonSchema.Services.Logging;
using Newtonsoft.Json;
using System;

namespace TrouterLibrary.Forwarder.UserActivity
{
    public abstract class UserActivityCommon
    {
        [JsonRequired]
        public string Endpoint { get; set; }
        [JsonRequired]
        public string UserName { get; set; }
        [JsonRequired]
        public string AllocationUrl { get; set; }
        [JsonRequired]
        public string Tcid { get; set; }
        public long StateTimestamp { get; set; }
        public long ConnectionCreatedAt { get; set; }
        [JsonRequired]
        public long Timestamp { get; set; }
        public string TenantId { get; set; }

        [JsonIgnore]
        public string Key { get { return UserName + "/" + Endpoint; } }

        [JsonIgnore]
        public string ConnectionId {
            get {
                if (AllocationUrl != null)
                {
                    if (AllocationUrl.Length >= 2)
                    {
                        // The search starts one character before the end so that a trailing slash
                        // is skipped: a/b/c/ and a/b/c both give c. With no earlier slash the
                        // whole URL is returned, minus any trailing slash.
                        return AllocationUrl.Substring(AllocationUrl.LastIndexOf('/', AllocationUrl.Length - 2) + 1).TrimEnd('/');
                    }
                }

                // A null URL or a one-character URL gives an empty ID.
                return string.Empty;
            } 
        }
    }

    public class UserActivityUpdate : UserActivityCommon
    {
        private string _activityState;

        [JsonRequired]
        public string ActivityState
        {
            get
            {
                return _activityState;
            }
            set
            {
                // The normalized form is what gets stored; when normalization returns null the
                // setter throws, so deserializing an update with an unrecognized state fails.
                _activityState = UserActivityEvent.NormalizeState(value) ?? throw new ArgumentException("Invalid ActivityState: \"" + value + "\"");
            }
        }
    }

    public class UserActivityDisconnection : UserActivityCommon
    {
        [JsonRequired]
        public long LastSeenAt { get; set; }
    }
}
