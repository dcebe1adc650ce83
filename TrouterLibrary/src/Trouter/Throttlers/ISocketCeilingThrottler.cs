/*
 * Declares a check for admitting a new connection, optionally with a recovery resource margin,
 * plus SetServices to supply services.
 */
using TrouterLibrary.Trouter.Services;

namespace TrouterLibrary.Trouter.Throttlers
{
    public interface ISocketCeilingThrottler
    {
        bool IsAllowNewConnection(bool applyRecoveryResourceMargin);
        void SetServices(IService[] services);
    }
}
