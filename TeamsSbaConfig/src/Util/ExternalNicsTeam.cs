/*
 * Prepares the external network adapters at startup, with the action chosen by license edition and
 * configuration. On a non-virtual edition it either removes the external team, when
 * disableExternalTeam is set, or builds a team from two external adapters. On the virtual edition
 * it runs a script that renames the adapters instead. Team creation reads adapter mappings from a
 * PowerShell script and keeps those typed External. When an external config file names a MAC
 * address, the matching adapter is moved to the first slot before teaming. Every path blocks on
 * its task inside Start, and exceptions are logged as warnings rather than rethrown.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using NLog;
using TeamsSbaConfig.License;
using System.Collections.Generic;
using TeamsSbaConfig.Model.Requests;
using TeamsSbaConfig.Model.Responses;
using TeamsSbaConfig.PowerShellHosting;
using TeamsSbaConfig.Config;

namespace TeamsSbaConfig.Util
{
    internal class ExternalNicsTeam : IAppComponent
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The same name is passed to both the create and the remove scripts, so both act on the
        /// same team.
        /// </summary>
        public const string ExternalNicsTeamName = "External team";

        public string Name => "External NICs teaming";

        public void Start()
        {
            try
            {
                if (!LicenseManager.Instance.IsVirtualEdition)
                {
                    if (AppConfig.Instance.SystemConfig.disableExternalTeam)
                    {
                        // This is only a test helper
                        log.Warn("'disableExternalTeam' is set. Trying to remove external team");
                        RemoveExternalTeamAsync().Wait();
                    }
                    else
                    {
                        log.Info("Trying to create external NIC team");
                        CreateExternalTeamAsync().Wait();
                    }
                }
                else
                {
                    // In virtual edition we rename the adapters
                    RenameVirtualAdapters().Wait();
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Failed to create external NIC team");
            }
        }

        private async Task CreateExternalTeamAsync()
        {
            var psHost = new PowerShellHost(new PowerShellHostSettings());

            // Get network adapter mapping for all existing network adapters

            var extraParams = new Dictionary<string, object>();
            extraParams.Add("Verbose", true);
            var scriptResponse = await psHost.GetScriptMultiResponse<NetworkAdapterMappingResponse>(@".\Get-NetworkAdapterMapping.ps1", extraParams);
            var extAdapterMappings = scriptResponse.Results.Where(x => x.AdapterType == AdapterType.External).ToArray();

            // The count decides the action. Zero adapters throws. One adapter is treated as
            // nothing to do. Two or four adapters proceed, but only entries [0] and [1] are
            // teamed, so with four adapters the other two are left out. Three, or more than four,
            // throws.
            switch (extAdapterMappings.Length)
            {
                case 0:
                    throw new ApplicationException("No external NICs found ?!");
                case 1:
                    log.Info("Only one external NIC found. Either teaming already exists or cannot be created");
                    break;
                case 2:
                case 4:

                    // Get IP configuration parameters from external config file

                    ExternalIPConfigRequest extIPConfig;
                    string extIPConfigPath;
                    // The file is only read here, never renamed, so ExternalIPConfig can still
                    // find and apply it. Without a valid file, the team uses the adapters in
                    // mapping order.
                    bool hasExtIPConfig = ExternalIPConfigHelper.TryGetExternalIPConfig(out extIPConfig, out extIPConfigPath);

                    if (hasExtIPConfig)
                    {
                        // Try find the respective NIC adapter map using the MAC

                        string extMacAddress = extIPConfig.mac_address;
                        if (string.IsNullOrEmpty(extMacAddress))
                        {
                            throw new ApplicationException($"External team: Null/empty MAC address in external IP config file '{extIPConfigPath}'");
                        }

                        // PhysicalAddress.ToString gives uppercase hex with no separators, so
                        // "00:1A:2B:3C:4D:5E" becomes "001A2B3C4D5E" here. The comparison below is
                        // an ordinal, case-sensitive string match. The file value must therefore
                        // use uppercase hex, either with colons or without separators, to match.
                        extMacAddress = extMacAddress.Replace(":", string.Empty);
                        var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.GetPhysicalAddress().ToString() == extMacAddress);

                        if (nic == null)
                        {
                            throw new ApplicationException($"External team: Failed to find NIC with MAC address '{extMacAddress}'");
                        }

                        // The adapter with that MAC must also be one of the External mappings,
                        // matched by its connection name. A MAC belonging to any other adapter
                        // throws.
                        var extAdapterMapping = extAdapterMappings.FirstOrDefault(x => x.NetConnectionID == nic.Name);

                        if (extAdapterMapping == null)
                        {
                            throw new ApplicationException($"External team: Failed to find NIC from map with NetConnectionID '{nic.Name}'");
                        }

                        // Shuffle adapters so that extAdapterMappings[0] is the one that should host our IP address
                        if (extAdapterMapping != extAdapterMappings[0])
                        {
                            var tmp = extAdapterMappings[0];
                            var idx = Array.IndexOf(extAdapterMappings, extAdapterMapping);
                            extAdapterMappings[0] = extAdapterMapping;
                            extAdapterMappings[idx] = tmp;
                        }
                    }

                    log.Info("Trying to create external NIC team with teams '{0}', '{1}'", extAdapterMappings[0].NetConnectionID, extAdapterMappings[1].NetConnectionID);
                    // The dictionary is cleared so that only the parameters listed next reach the
                    // team creation script.
                    extraParams.Clear();
                    extraParams.Add("Verbose", true);
                    extraParams.Add("Name", ExternalNicsTeamName);
                    extraParams.Add("ExtConnectionId1", extAdapterMappings[0].NetConnectionID);
                    extraParams.Add("ExtConnectionId2", extAdapterMappings[1].NetConnectionID);
                    
                    await psHost.GetScriptResponseNoResult(@".\New-ExternalNicTeam.ps1", extraParams);

                    break;
                default:
                    throw new ApplicationException($"Unexpected number of external NICs ({extAdapterMappings.Length}) found. Aborting external NIC teaming");
            }
        }

        private async Task RemoveExternalTeamAsync()
        {
            var psHost = new PowerShellHost(new PowerShellHostSettings());

            var extraParams = new Dictionary<string, object>();
            extraParams.Add("Verbose", true);
            extraParams.Add("Name", ExternalNicsTeamName);
            await psHost.GetScriptResponseNoResult(@".\Remove-ExternalNicTeam.ps1", extraParams);
        }

        /// <summary>
        /// No edition check is made here; Start calls this only for the virtual edition.
        /// </summary>
        private async Task RenameVirtualAdapters()
        {
            var psHost = new PowerShellHost(new PowerShellHostSettings());

            var extraParams = new Dictionary<string, object>();
            extraParams.Add("Verbose", true);
            log.Info("ExternalNicsTeam: This is virtual edition - RenameVirtualAdapters");
            await psHost.GetScriptResponseNoResult(@".\Set-VirtualAdaptersNames.ps1", extraParams);
        }

        public void Stop()
        {
        }
    }
}
