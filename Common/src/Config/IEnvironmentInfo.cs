/*
 * Describes the running instance by identity, role, address and hosting flags, and maps each named
 * endpoint to a public port and a private port.
 */
using System.Net;


namespace Common.Config
{
    public interface IEnvironmentInfo
    {
        bool IsInCloud { get; }
        string InstanceId { get; }
        int InstanceNumber { get; }
        string RoleName { get; }
        int PublicPort(InstanceEndpoint endpoint);
        int PrivatePort(InstanceEndpoint endpoint);
        IPAddress IPAddress { get; }
        bool IsCosmic { get; }
    }

    /// <summary>
    /// The endpoint names accepted by PublicPort and PrivatePort.
    /// </summary>
    public enum InstanceEndpoint
    {
        Mtls,
        NonMtls,
        Ssl,
        SslIncoming,
        SslCp,
        Secondary,
        WssNonAuthExternal
    }
}
