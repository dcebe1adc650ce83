/*
 * Lists the client actions whose invariant string keys throttling, metrics and events.
 */
using System.CodeDom.Compiler;
using R9.Extensions.EnumSourceGenerator;

namespace TrouterLibrary.Trouter.PolicyController
{
    [GeneratedEnumSource(IsFlagsEnum = false)]
    public enum ActionType
    {
        Sign,
        Request,
        Connect
    }
}
