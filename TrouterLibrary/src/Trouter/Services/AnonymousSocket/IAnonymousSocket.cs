/*
 * Declares anonymous socket authentication: given the OWIN context and client metadata,
 * AuthenticateAsync returns the socket, its client identity and the signature data together as one
 * tuple.
 */
using SocketIO.Sockets;
using System.Threading.Tasks;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Model;
using Microsoft.Owin;

namespace TrouterLibrary.Trouter.Services.AnonymousSocket
{
    public interface IAnonymousSocket
    {
        Task<(ISocketInternal socket, IClientIdentity identity, SignatureData signatureData)> AuthenticateAsync(IOwinContext context, TrouterClientMetadata trouterClientData);
    }
}
