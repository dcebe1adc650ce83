/*
 * Contract for signing signature data and for validating a signature against data, a required
 * permission and a warning interval.
 */
using TrouterLibrary.Trouter.Model;
using System;

namespace TrouterLibrary.Trouter.Core
{
    public interface INotary
    {
        SignatureValidationResult Validate(SignatureData sigData, string signature, NotarizedPermission permission, TimeSpan warningInterval);
        string Sign(SignatureData data);
    }
}
