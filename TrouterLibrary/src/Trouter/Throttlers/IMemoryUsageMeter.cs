/*
 * Declares readings of available physical memory and of GC total memory.
 */
namespace TrouterLibrary.Trouter.Throttlers
{
    public interface IMemoryUsageMeter
    {
        long AvailablePhysicalMemory();
        long GCTotalMemory(bool forceFullCollection);
    }
}
