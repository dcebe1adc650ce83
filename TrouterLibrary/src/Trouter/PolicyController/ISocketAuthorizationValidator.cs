/*
 * Declares a disposable validator whose single asynchronous method checks a socket's
 * authorization.
 */
using System;
using System.Threading.Tasks;

namespace TrouterLibrary.Trouter.PolicyController
{
    public interface ISocketAuthorizationValidator : IDisposable
    {
        Task ValidateAuthorizationAsync();
    }
}
