using System;
using System.Net;
using System.Threading.Tasks;
using SocketIO.Sockets;

namespace TrouterLibrary.Trouter.PolicyController
{
    /// <summary>
    /// Names the step being authorized; throttling receives it as a string, so renaming a member
    /// changes the throttling key.
    /// </summary>
    public enum ActionType
    {
        Sign,
        Request,
        Connect
    }
    
    public interface IThrottlingCache
    {
        Task<bool> IsUserActionThrottledAsync(string userId, string tenantId, string actionType);
    }


    /// <summary>
    /// Allows at most Limit actions per LimitResetPeriod window.
    /// </summary>
    public struct ThrottlingConfig
    {
        public TimeSpan LimitResetPeriod;
        public int Limit;
    }
    
    public interface IPolicyController
    {
        /// <summary>
        /// Returns the status to reply with plus the resolved user names and whether the resource
        /// is anonymous.
        /// </summary>
        Task<(HttpStatusCode statusCode, string username, string upn, bool anonResource)> AuthorizeAsync(IHandshakeRequest handshakeRequest, string ccid, ActionType actionType);
    }
}
