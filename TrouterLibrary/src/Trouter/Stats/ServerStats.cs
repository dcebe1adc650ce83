/*
 * Publishes the server's host name and listening ports as a data contract. Each property reads its
 * value from its source on every access. The configured ports come from ITrouterConfiguration. The
 * instance's public SSL and mTLS ports are looked up from IEnvironmentInfo by endpoint.
 */
using System.Runtime.Serialization;
using TrouterLibrary.Interfaces;
using Microsoft.R9.Extensions.Diagnostics;
using Common.Config;

namespace TrouterLibrary.Trouter.Stats
{
    [DataContract]
    public class ServerStats
    {
        private readonly ITrouterConfiguration _config;
        private readonly IEnvironmentInfo _azureInfo;

        public ServerStats(ITrouterConfiguration config, IEnvironmentInfo environmentInfo)
        {
            // Both dependencies are checked here, so the getters can use them without null checks.
            _config = Throws.IfNull(config, nameof(config));
            _azureInfo = Throws.IfNull(environmentInfo, nameof(environmentInfo));
        }

        [DataMember(Name = "host")]
        public string Host
        {
            get
            {
                // Nothing is cached, so each serialization calls the configuration again.
                return _config.DeploymentDefaultCName;
            }
        }

        [DataMember(Name = "port")]
        public int Port
        {
            get
            {
                return _config.Port;
            }
        }

        [DataMember(Name = "portSsl")]
        public int PortSsl
        {
            get
            {
                return _config.PortSsl;
            }
        }

        [DataMember(Name = "portMtls")]
        public int PortMtls
        {
            get
            {
                return _config.PortMtls;
            }
        }

        /// <summary>
        /// This represents the public ssl port of an instance.
        /// </summary>
        [DataMember(Name = "portInstanceSsl")]
        public int PortInstanceSsl
        {
            get
            {
                // This differs from PortSsl, which is the configured port and not the instance's
                // public one.
                return _azureInfo.PublicPort(InstanceEndpoint.Ssl);
            }
        }

        /// <summary>
        /// This represents the public mtls port of an instance.
        /// </summary>
        [DataMember(Name = "portInstanceMtls")]
        public int PortInstanceMtls
        {
            get
            {
                return _azureInfo.PublicPort(InstanceEndpoint.Mtls);
            }
        }
    }
}
