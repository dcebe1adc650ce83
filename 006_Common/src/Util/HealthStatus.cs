namespace Common.Util
{
    /// <summary>
    /// Order runs from worst to best; keep it if states are compared.
    /// </summary>
    public enum HealthStatus
    {
        Offline,
        NotEnoughResources,
        Online,
    }
}
