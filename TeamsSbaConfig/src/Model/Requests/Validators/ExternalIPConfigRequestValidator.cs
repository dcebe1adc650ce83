using FluentValidation;

namespace TeamsSbaConfig.Model.Requests.Validators
{
    public class ExternalIPConfigRequestValidator : AbstractValidator<ExternalIPConfigRequest>
    {
        public ExternalIPConfigRequestValidator()
        {
            // 1) Valid format: IP address and netmask
            RuleFor(x => x.ip_address).ValidIp4Address();
            RuleFor(x => x.subnet_mask).ValidIp4Netmask();

            // 2) Default gatway in same subnet as ext
            RuleFor(x => x.default_gateway).Must(ReachableDefaultGateway).When(x => !string.IsNullOrEmpty(x.default_gateway)).WithMessage("Unreachable default gateway");

            // 3) dns_server must be a valid ip address if specified
            RuleFor(x => x.dns_server).ValidIp4Address().When(x => !string.IsNullOrEmpty(x.dns_server));
        }

        /// <summary>
        /// Runs only when a gateway is given. The address and mask rules do not stop it, so the
        /// helper may receive a malformed ip_address or subnet_mask.
        /// </summary>
        private bool ReachableDefaultGateway(ExternalIPConfigRequest externalIPConfigRequest, string defaultGatewayStr)
        {
            return ValidatorHelper.IsAddressInSubnet(externalIPConfigRequest.ip_address,
                                                    externalIPConfigRequest.subnet_mask, defaultGatewayStr);
        }
    }
}
