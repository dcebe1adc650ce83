using Common.Config;
using TrouterLibrary.Trouter.Core;
using System;
using System.Net;

namespace TrouterLibrary.Trouter.Bootstrap
{
    /// <summary>
    /// Environment info for running on a local machine.
    /// </summary>
    public class LocalEnvironmentInfo : IEnvironmentInfo
    {
        private readonly int _portMtls;
        private readonly int _portNonMTLS;

        public LocalEnvironmentInfo(int portMtls, int portSslInternal)
        {
            this.IPAddress = Trouter.Core.Util.LocalIPAddress();
            this._portMtls = portMtls;
            this._portNonMTLS = portSslInternal;
        }

        public bool IsInCloud => false;

        /// <summary>
        /// Fixed instance id "0" and number 0, since only one local instance runs.
        /// </summary>
        public string InstanceId => "0";

        public IPAddress IPAddress { get; private set; }

        public int InstanceNumber => 0;

        public string RoleName => "local";

        public bool IsCosmic => false;

        /// <summary>
        /// Private ports are always 0 locally.
        /// </summary>
        public int PrivatePort(InstanceEndpoint endpoint)
        {
            return 0;
        }

        /// <summary>
        /// The mTLS endpoints map to the mTLS port and the TLS endpoints to the internal SSL port;
        /// any other endpoint throws.
        /// </summary>
        public int PublicPort(InstanceEndpoint endpoint)
        {
            switch (endpoint)
            {
                case InstanceEndpoint.SslIncoming:
                case InstanceEndpoint.Mtls:
                    return this._portMtls;

                case InstanceEndpoint.SslCp:
                case InstanceEndpoint.Ssl:
                case InstanceEndpoint.WssNonAuthExternal:
                    return this._portNonMTLS;

                default:
                    throw new ArgumentException($"Unknown endpoint {endpoint}");
            }
        }
    }
}
