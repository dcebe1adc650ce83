namespace TrouterLibrary.Trouter.PolicyController
{
    // ToInvariantString of the enums marked [GeneratedEnumSource], as the R9 enum source generator
    // makes it: the member name for a named value, else the number.
    public static partial class ActionTypeExtensions
    {
        public static string ToInvariantString(this ActionType value) => value.ToString();
    }

    public static partial class RejectionReasonExtensions
    {
        public static string ToInvariantString(this CaeCheckMiddleware.RejectionReason value) => value.ToString();
    }
}
