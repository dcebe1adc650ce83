/*
 * Declares the policy contracts: a throttling cache that answers whether a user's action is
 * throttled, a reset-period-and-limit configuration, and a controller whose AuthorizeAsync returns
 * an HTTP status, skype and tenant ids, and an enforceCae flag.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using SocketIO.Sockets;

namespace TrouterLibrary.Trouter.PolicyController
{
    public interface IThrottlingCache
    {
        Task<bool> IsUserActionThrottledAsync(string userId, string tenantId, string actionType);
    }


    public struct ThrottlingConfig
    {
        public TimeSpan LimitResetPeriod;
        public int Limit;
    }
    
    public interface IPolicyController
    {
        Task<(HttpStatusCode httpCode, string skypeId, string tenantId, bool enforceCae)> AuthorizeAsync(IHandshakeRequest handshakeRequest, string ccid, ActionType actionType);
    }
}
