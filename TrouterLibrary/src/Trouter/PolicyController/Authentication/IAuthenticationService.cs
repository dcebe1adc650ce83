/*
 * Declares an authentication contract that is generic over the context type. AuthenticateAsync
 * yields a ValidationResult, RetrieveClientIdentity turns such a result into an IClientIdentity,
 * and RecordAuthenticationMetric reports timing and outcome.
 */
using System.Threading.Tasks;
using Microsoft.IC3.Auth.Seal.Core;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Trouter.PolicyController.Authentication
{
    public interface IAuthenticationService<TAuthContext>
        where TAuthContext : class
    {
        Task<ValidationResult> AuthenticateAsync(TAuthContext authenticationContext);
        IClientIdentity RetrieveClientIdentity(ValidationResult validationResult);
        void RecordAuthenticationMetric(long elapsedMilliseconds, string result, string protocol, string errorInfo, string source);
    }
}
