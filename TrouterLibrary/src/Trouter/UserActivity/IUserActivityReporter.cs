/*
 * Declares reporting of user activity, of ticks per transport type and of disconnects; when
 * eventSource is omitted, CallerMemberName fills it with the name of the calling member.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Trouter.UserActivity
{
    public interface IUserActivityReporter
    {
        Task ReportActivity(UserActivityEvent activity, [CallerMemberName]string eventSource = null);
        Task Tick(TransportType transportType, [CallerMemberName]string eventSource = null);
        Task ReportDisconnect(long lastSeenAt, [CallerMemberName]string eventSource = null);
    }
}
