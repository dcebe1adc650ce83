/*
 * Declares sending of user activity events, flagged when they are resends, and of a disconnect
 * that reports success.
 */
using System.Threading.Tasks;

namespace TrouterLibrary.Trouter.UserActivity
{
    public interface IUserActivityClient
    {
        Task SendActivity(UserActivityEvent activity, bool isResend);
        Task<bool> SendDisconnect(long lastSeenAt, UserActivityEvent lastUserActivityEvent);
    }
}
