/*
 * Declares a contravariant parser that turns a reference-type input into a RequestState.
 */
using Microsoft.IC3.Auth.Seal.Core;

namespace TrouterLibrary.Trouter.PolicyController.Authentication
{
    public interface IRequestStateParser<in T>
        where T : class
    {
        RequestState Parse(T input);
    }
}
