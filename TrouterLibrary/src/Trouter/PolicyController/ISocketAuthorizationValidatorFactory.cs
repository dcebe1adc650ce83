/*
 * Declares a factory that builds an authorization validator for one socket from that socket's
 * properties, its client info, a logging context and the handshake request.
 */
using SocketIO.Sockets;
using TrouterLibrary.Trouter.Logging;
using TrouterLibrary.Trouter.UserActivity;

namespace TrouterLibrary.Trouter.PolicyController
{
    public interface ISocketAuthorizationValidatorFactory
    {
        ISocketAuthorizationValidator CreateSocketAuthorizationValidator(ISocketProperties socket, IClientFilter.ClientInfo clientInfo, LogContext logCtx, IHandshakeRequest request);
    }
}
