namespace Common.Owin
{
    /// <summary>
    /// ConnectionId reuses a client certificate already checked for the same connection. The
    /// other methods name the callers' checks; their certificates are validated on each request.
    /// </summary>
    public enum ClientCertCacheMethod {
        NoCache,
        ConnectionId,
        CacheMiss,
        Mtls,
        Backend,
        Fingerprint
    }
}
