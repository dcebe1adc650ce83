/*
 * Declares a rate throttler that answers yes or no through IsAllow.
 */
namespace TrouterLibrary.Trouter.Throttlers
{
    public interface IRateThrottler
    {
        bool IsAllow();
    }
}
