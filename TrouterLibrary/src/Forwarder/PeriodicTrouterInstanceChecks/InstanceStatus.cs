/*
 * Health verdict for one instance; Unknown covers URIs with no recorded check result.
 */
using Microsoft.R9.Extensions.Enums;

namespace TrouterLibrary.Forwarder.PeriodicTrouterInstanceChecks;

[EnumExtensions]
public enum InstanceStatus
{
    Unknown,
    Healthy,
    Unhealthy
}
