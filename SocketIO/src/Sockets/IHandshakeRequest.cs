namespace SocketIO.Sockets
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using TrouterLibrary.Interfaces;

    /// <summary>
    /// The HTTP request of a handshake, as the handshaker reads it.
    /// </summary>
    public interface IHandshakeRequest
    {
        Uri Uri { get; }

        string Method { get; }

        Stream Body { get; }

        string RemoteIpAddress { get; }

        int LocalPort { get; }

        bool IsRemoteIpV6 { get; }

        IEnumerable<KeyValuePair<string, string[]>> Headers { get; }

        /// <summary>Set when the request was authenticated before the handshake, else null.</summary>
        IClientIdentity ClientIdentity { get; }

        ISignatureValidationResult SignatureValidationResult { get; }

        string Query(string key);

        string Cookie(string key);

        string Header(string key);

        string ToDebugString();
    }
}
