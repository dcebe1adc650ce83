/*
 * Declares a yes-or-no check that a signed resource matches a given client identity.
 */
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Trouter.PolicyController.Authentication
{
    public interface IIdentityValidator
    {
        bool SignatureIdentityMatches(string signedResource, IClientIdentity clientIdentity);
    }
}
