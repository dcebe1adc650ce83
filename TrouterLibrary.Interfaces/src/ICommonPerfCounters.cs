/*
 * Performance counter contract shared by node and forwarder, counting status requests.
 */
namespace TrouterLibrary.Interfaces
{
    public interface  ICommonPerfCounters
    {
        void StatusRequest();

    }
}
