// Stand-in for the R9 resource utilization tracker (Microsoft.R9.Extensions.Diagnostics): CPU and memory use of the container over a window.
using System;

namespace Microsoft.R9.Extensions.Diagnostics
{
    public sealed class SystemResources
    {
        public SystemResources(ulong guaranteedMemoryInBytes)
        {
            GuaranteedMemoryInBytes = guaranteedMemoryInBytes;
        }

        public ulong GuaranteedMemoryInBytes { get; }
    }

    public sealed class ResourceUtilization
    {
        public ResourceUtilization(double cpuUsedPercentage, ulong memoryUsedInBytes, SystemResources systemResources)
        {
            CpuUsedPercentage = cpuUsedPercentage;
            MemoryUsedInBytes = memoryUsedInBytes;
            SystemResources = systemResources;
        }

        public double CpuUsedPercentage { get; }

        public ulong MemoryUsedInBytes { get; }

        public SystemResources SystemResources { get; }
    }

    public interface IResourceUtilizationTracker
    {
        ResourceUtilization GetUtilization(TimeSpan window);
    }
}
