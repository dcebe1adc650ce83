namespace Common.Util
{
    /// <summary>
    /// Offline to Online run from worst to best; keep that order if states are compared.
    /// Unhealthy is set by configuration (a busy instance) and, like every state but Online, takes
    /// no new connections.
    /// </summary>
    public enum HealthStatus
    {
        Offline,
        NotEnoughResources,
        Online,
        Unhealthy,
    }
}
