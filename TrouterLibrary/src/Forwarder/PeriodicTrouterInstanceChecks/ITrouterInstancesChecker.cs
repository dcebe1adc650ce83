using System.Threading;
using System.Threading.Tasks;
using Common.DataStructures;

namespace TrouterLibrary.Forwarder.PeriodicTrouterInstanceChecks;

/// <summary>
/// Keeps failure counts per discovered instance and reports health from them.
/// </summary>
public interface ITrouterInstancesChecker
{
    /// <summary>
    /// Checks the status of the Trouter instance at the given <paramref name="uri"/>.
    /// </summary>
    InstanceStatus GetInstanceStatus(InstanceUri uri);

    /// <summary>
    /// Checks for and updates failure counts for all Trouter instances
    /// </summary>
    Task RunStatusChecks(CancellationToken cancellationToken);
}
