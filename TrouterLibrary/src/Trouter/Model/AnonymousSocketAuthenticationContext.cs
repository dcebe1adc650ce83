/*
 * Pairs an anonymous socket authentication request with the metadata of the client that sent it.
 * AnonymousSocketAuthenticationRequestStateParser reads the headers from the request, and the URI
 * and remote IP address from the metadata.
 */
using System.Diagnostics.CodeAnalysis;

namespace TrouterLibrary.Trouter.Model
{
    [ExcludeFromCodeCoverage]
    public record AnonymousSocketAuthenticationContext
    {
        public AnonymousSocketAuthenticationContext(
            AnonymousSocketAuthenticationRequest AuthenticationRequest,
            TrouterClientMetadata TrouterClientMetadata)
        {
            this.AuthenticationRequest = AuthenticationRequest;
            this.TrouterClientMetadata = TrouterClientMetadata;
        }

        public AnonymousSocketAuthenticationRequest AuthenticationRequest { get; init; }

        public TrouterClientMetadata TrouterClientMetadata { get; init; }

        /// <summary>
        /// Lets callers write var (request, metadata) = context; the out parameters come in the
        /// same order as the constructor's.
        /// </summary>
        public void Deconstruct(
            out AnonymousSocketAuthenticationRequest AuthenticationRequest,
            out TrouterClientMetadata TrouterClientMetadata)
        {
            AuthenticationRequest = this.AuthenticationRequest;
            TrouterClientMetadata = this.TrouterClientMetadata;
        }
    }
}
