/*
 * Disposable store contract that upserts activity and reports the outcome, tries to mark a
 * connection disconnected, and records a last sending timestamp.
 */
using System;
using System.Threading.Tasks;

namespace TrouterLibrary.Forwarder.UserActivity
{
    public interface IUserActivityStore : IDisposable
    {
        Task<UserActivityUpsertResponse> UpsertUserActivity(UserActivityUpdate activity);
        Task<bool> TrySetDisconnected(UserActivityDisconnection disconnection);

        Task SetLastSendingTime(UserActivityCommon activity, long timestamp);
    }
}
