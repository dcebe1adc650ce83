/*
 * Immutable result of an upsert: flags describing what changed, together with the state and state
 * timestamp returned with them.
 */
namespace TrouterLibrary.Forwarder.UserActivity
{
    public class UserActivityUpsertResponse
    {
        public UserActivityUpsertResults Results { get; private set; }
        public string State { get; private set; }
        public long StateTimestamp { get; private set; }

        public UserActivityUpsertResponse(UserActivityUpsertResults results, string state, long stateTimestamp)
        {
            this.Results = results;
            this.State = state;
            this.StateTimestamp = stateTimestamp;
        }
    }
}
