/*
 * Thin production meter over the runtime's GC heap size and the machine's available physical
 * memory; passing true to GCTotalMemory forces a full collection before it measures.
 */
using System;
using Common.Sys;

namespace TrouterLibrary.Trouter.Throttlers
{
    public class MemoryUsageMeter : IMemoryUsageMeter
    {
        public long GCTotalMemory(bool forceFullCollection)
        {
            return GC.GetTotalMemory(forceFullCollection);
        }

        public long AvailablePhysicalMemory()
        {
            return Common.Sys.Environment.AvailablePhysicalMemory;
        }
    }
}
