/*
 * Reports whether a signature passed validation. A valid result comes only from the shared Valid
 * instance, because that constructor is private. Each public construction is a failure carrying a
 * reason code and detail text. All properties are read-only once built.
 */
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Trouter.Model
{
    public class SignatureValidationResult : ISignatureValidationResult
    {
        private SignatureValidationResult()
        {
            IsValid = true;
            FailureReason = null;
            FailureDetail = null;
        }

        /// <summary>
        /// Detail defaults to an empty string, so failures such as InvalidSignature carry an empty
        /// FailureDetail rather than null.
        /// </summary>
        public SignatureValidationResult(ISignatureValidationResult.FailureCode reason, string detail = "")
        {
            IsValid = false;
            FailureReason = reason;
            FailureDetail = detail;
        }

        public bool IsValid { get; }

        public ISignatureValidationResult.FailureCode? FailureReason { get; }

        public string FailureDetail { get; }

        public static readonly SignatureValidationResult Valid = new SignatureValidationResult();

        public static readonly SignatureValidationResult InvalidSignature = new SignatureValidationResult(ISignatureValidationResult.FailureCode.InvalidSignature);
    }
}
