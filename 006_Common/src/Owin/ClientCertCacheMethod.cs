namespace Common.Owin
{
    /// <summary>
    /// ConnectionId reuses a client certificate already checked for the same connection.
    /// </summary>
    public enum ClientCertCacheMethod {
        NoCache,
        ConnectionId
    }
}
