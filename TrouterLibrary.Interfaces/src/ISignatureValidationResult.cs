/*
 * Result of checking a signature: validity, an optional failure code and detail text.
 */
namespace TrouterLibrary.Interfaces
{
    public interface ISignatureValidationResult
    {
        bool IsValid { get; }
        FailureCode? FailureReason { get; }
        string FailureDetail { get; }

        /// <summary>
        /// FailureCodeExtensions maps these by position, so reordering the first six changes their
        /// strings.
        /// </summary>
        public enum FailureCode
        {
            MissingFields,
            NoPermission,
            InvalidExpiration,
            Expired,
            UnknownSigner,
            InvalidSignature,
            MissingContent,
            WrongPermissions,
            UnknownIssuer,
            ExpiringSoon
        }
    }
}
