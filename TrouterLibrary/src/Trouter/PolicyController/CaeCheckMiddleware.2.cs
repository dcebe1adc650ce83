using R9.Extensions.EnumSourceGenerator;

namespace TrouterLibrary.Trouter.PolicyController
{
    /// <summary>
    /// Holds the reasons a CAE check can reject a request.
    /// </summary>
    public class CaeCheckMiddleware
    {
        /// <summary>
        /// Member names are exposed as strings through the generated source, so renaming a member
        /// changes the emitted value.
        /// </summary>
        [GeneratedEnumSource(IsFlagsEnum = false)]
        public enum RejectionReason
        {
            /// <summary>
            /// Signature was found to be invalid and there was no valid bearer token.
            /// </summary>
            InvalidSignatureAndNoValidToken,
            /// <summary>
            /// There was no valid bearer token.
            /// </summary>
            NoValidToken,
            /// <summary>
            /// There was a mismatch between the signature and bearer tokens.
            /// </summary>
            IdentityMismatchSignatureToken,
            /// <summary>
            /// There is no socket id in the signature.
            /// </summary>
            SocketIdMissingSignature,
            /// <summary>
            /// The socket id in the signature is invalid.
            /// </summary>
            SocketIdInvalidSignature,
            /// <summary>
            /// The identity in the signature and socket id do not match.
            /// </summary>
            IdentityMismatchSocketIdSignature,
        }
    }
}
