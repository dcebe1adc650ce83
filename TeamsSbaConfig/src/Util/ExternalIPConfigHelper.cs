/*
 * Locates and loads the external address configuration file "sba.info". It looks first in the
 * configured config directory. Only if the file is absent there does it scan the root directory of
 * each drive that DriveInfo reports, stopping at the first match. Any file it finds goes through
 * ParseFromFile, which deserializes JSON into ExternalIPConfigRequest and runs the
 * FluentValidation validator, so callers receive only requests that passed validation.
 * TryGetExternalIPConfig turns any exception, including an unreadable file or a validation
 * failure, into a false result with both outputs null.
 */
using System;
using System.IO;
using FluentValidation;
using NLog;
using TeamsSbaConfig.Config;
using TeamsSbaConfig.Model.Requests;
using TeamsSbaConfig.Model.Requests.Validators;
using TeamsSbaConfig.NativeWin32;
using TeamsSbaConfig.PowerShellHosting;
using Newtonsoft.Json;

namespace TeamsSbaConfig.Util
{
    internal static class ExternalIPConfigHelper
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read from AppConfig once, when the class is first used, and not refreshed afterwards.
        /// </summary>
        public static readonly string ProConnectConfigDir = AppConfig.Instance.SystemConfig.proConnectConfigDir;
        public const string ProConnectConfigFile = "sba.info";

        public static bool TryGetExternalIPConfig(out ExternalIPConfigRequest externalIPConfigRequest, out string filePath)
        {
            try
            {
                // Check if a file is in a pre-defined drive
                // If not then try to find it on all drives

                string fullPath = Path.Combine(ProConnectConfigDir, ProConnectConfigFile);

                // A file found here that fails to parse does not fall back to the drive roots. The
                // exception goes to the catch below, which returns false.
                if (File.Exists(fullPath))
                {
                    log.Info("ProConnect IP configuration file '{0}' found", fullPath);
                    externalIPConfigRequest = ParseFromFile(fullPath);
                    filePath = fullPath;
                    return true;
                }
                else
                {
                    log.Info("ProConnect IP configuration file '{0}' not found. Checking root directory of all drives", fullPath);
                    return TryGetExternalIPConfigFromRootDrives(out externalIPConfigRequest, out filePath);
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Failed to set IP address from configuration file");
                externalIPConfigRequest = null;
                filePath = null;
                return false;
            }
        }

        /// <summary>
        /// ValidateAndThrow throws on an invalid request, and JSON errors from Newtonsoft propagate
        /// unchanged. The caller's catch handles both.
        /// </summary>
        private static ExternalIPConfigRequest ParseFromFile(string configFilePath)
        {
            var json = File.ReadAllText(configFilePath);
            var extIPConfig = JsonConvert.DeserializeObject<ExternalIPConfigRequest>(json);
            var validator = new ExternalIPConfigRequestValidator();
            validator.ValidateAndThrow(extIPConfig);
            return extIPConfig;
        }

        private static bool TryGetExternalIPConfigFromRootDrives(out ExternalIPConfigRequest externalIPConfigRequest, out string filePath)
        {
            // Drives are checked in the order GetDrives returns them, and the first root holding
            // the file wins. A parse failure there throws out of the loop, so later drives are not
            // checked.
            foreach (var drive in DriveInfo.GetDrives())
            {
                log.Info("Checking root directory of drive '{0}'", drive.Name);

                var fullPath = Path.Combine(drive.RootDirectory.FullName, ProConnectConfigFile);

                if (File.Exists(fullPath))
                {
                    log.Info("Found external IP configuration file '{0}'", fullPath);
                    externalIPConfigRequest = ParseFromFile(fullPath);
                    filePath = fullPath;
                    return true;
                }

                log.Info("External IP configuration file '{0}' not found", fullPath);
            }

            log.Info("External IP configuration file '{0}' not found in any drive root directory", ProConnectConfigFile);
            externalIPConfigRequest = null;
            filePath = null;
            return false;
        }
    }
}
