/*
 * Checks the source address and port in a request header and, when both pass, turns them into the
 * HTTPS URL of that source's tunnel endpoint. The address must match the first-level hostname
 * pattern alone, with no domain, and the base class decides whether the port is valid. The URL
 * template adds CNameDomain only when nodes are not addressed by IP.
 */
using Common.Config;
using Common.DataStructures;
using JetBrains.Annotations;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using TrouterLibrary.Interfaces;

namespace Common.WebSocketTunnel
{
    public sealed class TrouterRequestSourceUriProcessor : BackTunnelUrisValidator
    {
        private readonly Regex _regex;
        private readonly string _tunnelUrlTemplate;

        public TrouterRequestSourceUriProcessor(ICommonConfiguration config, IEnvironmentInfo environmentInfo)
            : base(config, environmentInfo)
        {
            _regex = new Regex(
                GetSourceAddressValidationPattern(config, environmentInfo),
                RegexOptions.Compiled);
            _tunnelUrlTemplate = GetTunnelUrlTemplate(config);
        }

        public bool TryGetValidTunnelUri(
            TrouterRequestHeader header,
            string path,
            [CanBeNull, NotNullWhen(true)] ref Uri tunnelUri)
        {
            // tunnelUri is reset to null on failure, so a value passed in never survives a false
            // result.
            if (!IsSourceInRequestValid(header))
            {
                tunnelUri = null;
                return false;
            }

            tunnelUri = GetTunnelUrlBasedOnSourceAddress(header, path);
            return true;
        }

        private bool IsSourceInRequestValid([CanBeNull] TrouterRequestHeader header)
        {
            return IsSourceAddressValid(header?.SourceAddress) && IsPortValid(header?.Port);
        }

        private bool IsSourceAddressValid([CanBeNull] string sourceAddress)
        {
            return sourceAddress != null && _regex.IsMatch(sourceAddress);
        }

        private Uri GetTunnelUrlBasedOnSourceAddress(TrouterRequestHeader requestHeader, string path)
        {
            return new Uri(string.Format(_tunnelUrlTemplate, requestHeader.SourceAddress, requestHeader.Port, path));
        }

        private static string GetSourceAddressValidationPattern(ICommonConfiguration config, IEnvironmentInfo envInfo)
        {
            return "^" + GetFirstLevelTunnelHostnamePattern(config, envInfo) + "$";
        }

        private static string GetTunnelUrlTemplate(ICommonConfiguration config)
        {
            return config.AddressNodesByIpAddress
                ?
                      "https://{0}:{1}{2}"
                :
          "https://{0}." + config.CNameDomain + ":{1}{2}";
        }
    }
}
