using Microsoft.CommonSchema.Services.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

#nullable enable

namespace TrouterLibrary.Trouter.UserActivity
{
    /// Enumerate user's states from calling clients
    public class UserActivityEvent
    {
        internal const string EVENT_NAME = "user.activity";

        /// Active is a user state to say that the user is browsing/using the app. 
        /// <param name="state"> currently client has 2 state, i.e. active and inactive. 
        /// When user is looking at the app, it's in active state and when not, it's in inactive state. 
        /// To implicitly report active as soon as the connection comes in, there is a special nuanced 
        /// state "UserActivityEvent.USE_CURRENT_STATE" that can be used. The effect of this is 
        /// transparent to Clients.<param>

        /// Use this when implicitly reporting active. Transparent to clients; Idea is to have the current state i.e. 
        /// <see cref="UserActivityEvent.USE_CURRENT_STATE"/> so Trouter/Forwarder will add logic to send the last known activity 
        public const string USE_CURRENT_STATE = "$current";

        private const string _activeState = "active";
        private const string _inactiveState = "inactive";

        /// <summary>
        /// Normalized State.
        /// <see cref="UserActivityEvent.State">.
        /// </summary>
        private string? _state;

        /// <summary>
        /// Unique identifier for an event.
        /// </summary>
        public CorrelationVector CorrelationVector { get; set; } = new CorrelationVector(CorrelationVectorVersion.V1);

        /// <summary>
        /// Timestamp is when client initiated the request for posting user activity to us.
        /// </summary>
        public long Timestamp { get; internal set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// User's state, normalized in the setter.
        /// </summary>
        public string? State { 
            get => _state;
            // Any case of "active", "inactive" or "$current" is stored in its canonical lower-case
            // form; anything else, including null, becomes null.
            set => _state = NormalizeState(value);
        }

        public string? Cv {
            get => CorrelationVector.Value;
            // Setting Cv replaces the correlation vector with an extension of the given value, so
            // Cv reads back the extended value, not the string that was set.
            set => CorrelationVector = CorrelationVector.Extend(value);
        }

        /// <summary>
        /// Verify user is active.
        /// </summary>
        internal bool IsUserActive()
            => _activeState.Equals(State, StringComparison.Ordinal);

        /// <summary>
        /// Verify user is not active.
        /// </summary>
        private bool IsUserInactive()
            => _inactiveState.Equals(State, StringComparison.Ordinal);

        public override string ToString()
            => $"{State} (TS={Timestamp}, CV={CorrelationVector})";

        public static bool TryParseFromEventArgsJson(string eventArgsJson, out UserActivityEvent? result)
        {
            result = null;
            if (string.IsNullOrEmpty(eventArgsJson)) return false;

            List<UserActivityEvent> lUserActivity;
            try
            {
                // Parses a JSON array of activity events; a payload that is a single object, not
                // an array, throws a JsonException here and the method returns false.
                lUserActivity = JsonConvert.DeserializeObject<List<UserActivityEvent>>(eventArgsJson);
            } catch (JsonException)
            {
                return false;
            }

            // An empty array or a literal JSON null both end up here and are treated as a failed
            // parse.
            if (lUserActivity is null || lUserActivity.Count < 1) return false;

            result = lUserActivity[0];
            // Only the first element is used, and it counts as valid only if its normalized state
            // is active or inactive; "$current" and unknown states, which normalize to null, are
            // rejected.
            if (result is not null) return result.IsUserActive() || result.IsUserInactive();

            return false;
        }

        /**
         * Normalize the user-specified state (as string) into standard defined states, so we don't need
         * to worry about unknown states later.
         */
        public static string? NormalizeState(string? retrievedState)
        {
            if (_activeState.Equals(retrievedState, StringComparison.OrdinalIgnoreCase))
            {
                return _activeState;
            }
            else if (_inactiveState.Equals(retrievedState, StringComparison.OrdinalIgnoreCase))
            {
                return _inactiveState;
            }
            else if (USE_CURRENT_STATE.Equals(retrievedState, StringComparison.OrdinalIgnoreCase))
            {
                return USE_CURRENT_STATE;
            }
            else
            {
                return null; // unknown user state, currently ignored.
            }

        }

        /// <summary>
        /// Builds an event whose state is "$current" and whose timestamp is the creation time, used
        /// when no explicit activity has been reported yet.
        /// </summary>
        public static UserActivityEvent Implicit()
        {
            return new UserActivityEvent {
                State = USE_CURRENT_STATE
            };
        }
    }
}
