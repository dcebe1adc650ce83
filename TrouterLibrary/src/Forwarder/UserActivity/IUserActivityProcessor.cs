/*
 * Contract for handling user activity updates and disconnection hints, each passed with a product
 * context and a correlation vector for tracing.
 */
using TrouterLibrary.Trouter.UserActivity;
using Microsoft.CommonSchema.Services.Logging;
using System.Threading.Tasks;

namespace TrouterLibrary.Forwarder.UserActivity
{
    public interface IUserActivityProcessor
    {
        Task ProcessUserActivity(UserActivityUpdate update, string productContext, CorrelationVector cv);
        Task ProcessDisconnectionHint(UserActivityDisconnection disconnection, string productContext, CorrelationVector cv);
    }
}
