/*
 * Holds the outcome of a handshake signature check and why it failed. The default constructor
 * makes an undefined result that is never valid; the other copies validity and failure details
 * from a validation result. IsValid needs the result to be both defined and not failed.
 */
using System;
using Microsoft.R9.Extensions.Diagnostics;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Trouter.Services
{
    public class ServiceHandshakeResult
    {
        private bool _isFailed;
        private readonly bool _isUndefined;

        public bool IsValid => !_isFailed && !_isUndefined;
        public string FailureReason { get; private set; }
        public string FailureDetail { get; private set; }

        public ServiceHandshakeResult()
        {
            _isFailed = false;
            _isUndefined = true;
        }

        public ServiceHandshakeResult(ISignatureValidationResult r)
        {
            _isFailed = !r.IsValid;
            _isUndefined = false;
            FailureReason = r.FailureReason?.ToInvariantString();
            FailureDetail = r.FailureDetail;
        }

        /// <summary>
        /// Throws only for a defined result that has already failed. An undefined result stays
        /// undefined, since that flag is readonly, so repeated calls on it succeed.
        /// </summary>
        public void Fail(string reason, string detail = "")
        {
            if (!_isUndefined && _isFailed)
            {
                throw new InvalidOperationException("Can't be failed twice");
            }
            _isFailed = true;
            FailureReason = Throws.IfNull(reason, nameof(reason));
            FailureDetail = detail;
        }
    }
}
