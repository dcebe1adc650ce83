/*
 * Applies a one-time external address configuration when the component starts. It asks
 * ExternalIPConfigHelper for a parsed, validated request and the path of the file it came from. It
 * then renames that file with a ".DONE" suffix and only afterwards passes the request to
 * NetworkController. Because the rename comes first, the same file is not picked up again on a
 * later start, even if applying the address fails. Start logs any failure as a warning instead of
 * throwing. Stop has nothing to release.
 */
using System;
using System.IO;
using NLog;
using TeamsSbaConfig.Controllers;
using TeamsSbaConfig.Model.Requests;
using TeamsSbaConfig.Model.Requests.Validators;

namespace TeamsSbaConfig.Util
{
    internal class ExternalIPConfig : IAppComponent
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public string Name => "External IP configuration";

        public void Start()
        {
            try
            {
                if (ExternalIPConfigHelper.TryGetExternalIPConfig(out var externalIPConfigRequest, out var filePath))
                {
                    SetIp(externalIPConfigRequest, filePath);
                }
                else
                {
                    log.Info("External IP config file not found anywhere");
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Failed to set IP address from configuration file");
            }
        }

        /// <summary>
        /// The rename must succeed before any network change is made. If File.Move throws, for
        /// example because a ".DONE" file with that name already exists, the exception is rethrown
        /// and no address is set. Example: "D:\sba.info" becomes "D:\sba.info.DONE".
        /// </summary>
        private void SetIp(ExternalIPConfigRequest externalIPConfigRequest, string configFilePath)
        {
            // Rename the config file -> now we don't want to "test" it over and over
            // We will try only once

            string doneFilename = configFilePath + ".DONE";

            try
            {
                File.Move(configFilePath, doneFilename);
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Failed to rename config file '{0}' --> '{1}'. Aborting IP configuration", configFilePath, doneFilename);
                throw;
            }

            using (var networkController = new NetworkController())
            {
                try
                {
                    // Wait blocks the synchronous caller until the async call ends, and a failure
                    // arrives wrapped in an AggregateException. That exception is logged and
                    // rethrown to Start.
                    networkController.SetExternalIpAddress(externalIPConfigRequest).Wait();
                    log.Info("Successfully set external IP address '{0}'/'{1}'({2}), MAC: '{3}'", externalIPConfigRequest.ip_address, externalIPConfigRequest.subnet_mask, externalIPConfigRequest.default_gateway, externalIPConfigRequest.mac_address);
                }
                catch (Exception ex)
                {
                    log.Warn(ex, "Failed to set external IP address '{0}'/'{1}'({2}), MAC: '{3}'", externalIPConfigRequest.ip_address, externalIPConfigRequest.subnet_mask, externalIPConfigRequest.default_gateway, externalIPConfigRequest.mac_address);
                    throw;
                }
            }
        }

        public void Stop()
        {
        }
    }
}
