namespace Common.RoutingTable
{
    /// <summary>
    /// What one mapping store knows of a connection: the nodes (deployment and node id) that hold
    /// it, and whether the lookup ran to its end.
    /// </summary>
    public sealed class MappingResult
    {
        public MappingResult(bool allResultsFinished, (string Deployment, string TrouterId)[] registeredDeploymentInfos)
        {
            AllResultsFinished = allResultsFinished;
            RegisteredDeploymentInfos = registeredDeploymentInfos;
        }

        /// <summary>False when the lookup was cut short (cancelled or failed).</summary>
        public bool AllResultsFinished { get; }

        /// <summary>Null when the store knows no node for the connection.</summary>
        public (string Deployment, string TrouterId)[] RegisteredDeploymentInfos { get; }
    }
}
