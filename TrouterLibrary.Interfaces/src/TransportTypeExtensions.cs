/*
 * Long poll means XhrPolling only; WebSocket, its alias and Unknown are not.
 */
namespace TrouterLibrary.Interfaces
{
    public static class TransportTypeExtensions
    {
        public static bool IsLongPoll(this TransportType transportType)
        {
            return transportType == TransportType.XhrPolling;
        }
    }
}
