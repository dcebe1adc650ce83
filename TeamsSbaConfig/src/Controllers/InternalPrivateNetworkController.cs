using FluentValidation;
using NLog;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using TeamsSbaConfig.Config;
using TeamsSbaConfig.Model.Requests;
using TeamsSbaConfig.Model.Requests.Validators;
using TeamsSbaConfig.Model.Responses;
using TeamsSbaConfig.PowerShellHosting;

namespace TeamsSbaConfig.Controllers
{
    /// <summary>
    /// The internal private network: the address, netmask and VLAN of the internal adapter, and the
    /// address pinged to check it. The parameters are saved in the configuration and applied again
    /// at every start.
    /// </summary>
    [RoutePrefix("api/internalPrivateNetwork")]
    public class InternalPrivateNetworkController : PowerShellController
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public InternalPrivateNetworkController(PowerShellHostSettings settings) : base(settings) { }

        [Route("")]
        public Task<ScriptSingleResponse<InternalPrivateNetworkResponse>> GetInternalPrivateNetwork()
        {
            return GetScriptSingleResponse<InternalPrivateNetworkResponse>(@".\Get-InternalPrivateNetwork.ps1");
        }

        /// <summary>
        /// Saves the parameters, then applies them.
        /// </summary>
        [HttpPost]
        [Route("")]
        public Task<ScriptSingleResponse<InternalPrivateNetworkResponse>> SetInternalPrivateNetwork(InternalPrivateNetworkRequest req)
        {
            AppConfig.Instance.SystemConfig.internalPrivateAddress = req.IpAddress;
            AppConfig.Instance.SystemConfig.internalPrivateNetMask = req.IpNetmask;
            AppConfig.Instance.SystemConfig.internalPrivateVlanId = req.VlanId;
            AppConfig.Instance.SystemConfig.internalPrivatePingAddress = req.PingIpAddress;
            AppConfig.Instance.Save();

            return Configure(req);
        }

        /// <summary>
        /// Applies the parameters saved in the configuration.
        /// </summary>
        public Task<ScriptSingleResponse<InternalPrivateNetworkResponse>> ConfigureSavedParams()
        {
            var req = new InternalPrivateNetworkRequest
            {
                IpAddress = AppConfig.Instance.SystemConfig.internalPrivateAddress,
                IpNetmask = AppConfig.Instance.SystemConfig.internalPrivateNetMask,
                VlanId = AppConfig.Instance.SystemConfig.internalPrivateVlanId,
                PingIpAddress = AppConfig.Instance.SystemConfig.internalPrivatePingAddress
            };
            new InternalPrivateNetworkRequestValidator().ValidateAndThrow(req);

            log.Info("Configuring internal private network {0}/{1}, VLAN {2}", req.IpAddress, req.IpNetmask, req.VlanId);
            return Configure(req);
        }

        private Task<ScriptSingleResponse<InternalPrivateNetworkResponse>> Configure(InternalPrivateNetworkRequest req)
        {
            var hashArgs = new Dictionary<string, object>
            {
                {"Verbose", true},
                {"IpAddress", req.IpAddress},
                {"IpNetmask", req.IpNetmask},
                {"VlanId", req.VlanId},
                {"PingIpAddress", req.PingIpAddress}
            };
            return GetScriptSingleResponse<InternalPrivateNetworkResponse>(@".\Set-InternalPrivateNetwork.ps1", hashArgs);
        }
    }
}
