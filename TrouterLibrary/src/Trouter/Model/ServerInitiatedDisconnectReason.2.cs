/*
 * Reasons for a server-initiated disconnect, with None as the default value.
 */
namespace TrouterLibrary.Trouter.Model
{
    public enum ServerInitiatedDisconnectReason
    {
        None,
        Duplicate,
        Expired,
        ShutDown,
        VMPause,
        AdminRequest,
        AuthRevoked,
    }
}
