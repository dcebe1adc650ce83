/*
 * Makes sure the configuration names a self-signed certificate present in the local machine store,
 * and keeps the Teams-SBA service's client thumbprint in line with it. Start hands
 * ProcessSelfsignedCertificate to a background task. When the configured thumbprint is empty or
 * not in the store, it creates and saves a new certificate and writes its thumbprint to the
 * service. When the thumbprint differs from the service's first client thumbprint, it only updates
 * the service; otherwise it reports the thumbprint through AlarmsManager. Service calls retry
 * every 2 seconds until they succeed, so that task can wait indefinitely.
 */
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using TeamsSbaConfig.Controllers;
using TeamsSbaConfig.Model.Requests;
using TeamsSbaConfig.PowerShellHosting;
using System;
using System.Net.Http;
using System.Net;
using System.Collections.Generic;
using NLog;
using Newtonsoft.Json;
using TeamsSbaConfig.Config;
using System.Linq;
using System.Threading;
using TeamsSbaConfig.WebServer.Authentication;
using System.Net.Sockets;
using TeamsSbaConfig.Monitor;

namespace TeamsSbaConfig.Util
{
    class SelfSignedCertificateConfig : IAppComponent
    {
        private static readonly NLog.Logger log = LogManager.GetCurrentClassLogger();

        private const string c_name = "SelfSignedCertificate";

        public string Name
        {
            get
            {
                return c_name;
            }
        }

        public SelfSignedCertificateConfig()
        { 
        }        

        /// <summary>
        /// Returns at once; the certificate work runs on the thread pool, and its failures are only
        /// logged.
        /// </summary>
        public void Start()
        {
            Task.Run(() => { ProcessSelfsignedCertificate(); });
        }
               
        public void Stop()
        {
            // no stop action
        }

        /// <summary>
        /// Builds the certificate whitelist. An explicit thumbprint replaces the service's client
        /// thumbprints, and an explicit common name replaces the service's server common name. Then
        /// every LocalMachine My certificate whose subject name matches the common name is added,
        /// expired ones included since validOnly is false. Example: thumbprint AB12 with no common
        /// name anywhere gives CertList [AB12]. The service is still queried when both overrides
        /// are given, and that query retries until it answers.
        /// </summary>
        public static TeamsSbaConfig.Model.Requests.CertWhiteListRequest PrepareInuseCertThumbprint(string newclientCertificateThumbprints, string newCommonName)
        {
            List<string> certificates = new List<string>();

            var teamsSbaServiceCertInfo = GetTeamsSbaServiceCertInfo();

            // if clientCertificateThumbprints specifed in request, add to list
            if (newclientCertificateThumbprints != null)
            {
                certificates.Add(newclientCertificateThumbprints);
                log.Info("SelfSignedCertificateConfig: 'PrepareInuseCertThumbprint' used overrided clientCertificateThumbprints value '{0}'", newclientCertificateThumbprints);
            }
            // add certificates from TeamsSbaService configuration to list of certificates
            else if (teamsSbaServiceCertInfo != null && teamsSbaServiceCertInfo.clientCertificateThumbprints != null && teamsSbaServiceCertInfo.clientCertificateThumbprints.Length > 0)
            {
                certificates.AddRange(teamsSbaServiceCertInfo.clientCertificateThumbprints);
            }

            string commonName = teamsSbaServiceCertInfo != null ? teamsSbaServiceCertInfo.serverCertificateCommonName : null;

            // if commonName specifed in request, use it as Common name
            if (newCommonName != null)
            {
                commonName = newCommonName;
                log.Info("SelfSignedCertificateConfig: 'PrepareInuseCertThumbprint' used overrided serverCertificateCommonName value '{0}'", newCommonName);
            }

            if (commonName != null && commonName.Length > 0)
            {
                X509Store certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                certStore.Open(OpenFlags.ReadOnly);

                foreach (X509Certificate2 cert in certStore.Certificates.Find(X509FindType.FindBySubjectName, commonName, false))
                {
                    certificates.Add(cert.Thumbprint);
                }

                certStore.Close();
            }

            return new TeamsSbaConfig.Model.Requests.CertWhiteListRequest { CertList = certificates, AgentFQDN = GetMachineFqdn() };
        }

        static string GetMachineFqdn()
        {
            string fqdn = string.Empty;

            try
            {
                // Resolves the machine name through DNS to get its fully qualified host name.
                fqdn = Dns.GetHostEntry(Environment.MachineName).HostName;
            }
            catch (Exception e)
            {
                log.Error(e, "SelfSignedCertificateConfig: error in GetMachineFqdn");
            }

            // On failure this stays the empty string, so the whitelist request carries an empty
            // AgentFQDN.
            return fqdn;
        }

        private void ProcessSelfsignedCertificate()
        {
            try
            {
                // fill in selfSignedCertThumbprint if not present or not valid
                if (AppConfig.Instance.SystemConfig.selfsignedCertThumbprint.Length == 0 || !IsThumbprintValid(AppConfig.Instance.SystemConfig.selfsignedCertThumbprint))
                {
                    // Reached when the configured thumbprint is empty or has no single exact match
                    // in the store; the Length test comes first, so an empty value is never looked
                    // up.
                    using (var certController = new CertificatesController(new TeamsSbaConfig.PowerShellHosting.PowerShellHostSettings()))
                    {
                        // The new certificate has subject localhost, lasts 20 years and goes into
                        // the local machine personal store.
                        TeamsSbaConfig.Model.Requests.CertificateSelfSignedRequest psRequest = new TeamsSbaConfig.Model.Requests.CertificateSelfSignedRequest();
                        psRequest.Subject = "localhost";
                        psRequest.YearsTillExpired = 20;
                        psRequest.CertStoreLocation = "Cert:\\LocalMachine\\My";

                        var result = certController.RequestSelfSignCertificate(psRequest);

                        // Blocks the background task until the certificate exists, because its
                        // thumbprint is saved and pushed to the service next.
                        result.Wait();

                        // The thumbprint is saved before the service update, so if that update
                        // fails the next run still compares the saved value with the service.
                        AppConfig.Instance.SystemConfig.selfsignedCertThumbprint = result.Result.Result;
                        AppConfig.Instance.Save();
                    }

                    log.Info("SelfSignedCertificateConfig: 'ProcessSelfsignedCertificate' Need to update Teams-SBA service");

                    // new self signed certificates, update Teams-SBA service config
                    UpdateThumprintInTeamsSbaService();
                }
                // check if cert needs update in TeamsSbaService
                else if (AppConfig.Instance.SystemConfig.selfsignedCertThumbprint != GetTeamsSbaServiceThumbprint())
                {
                    // GetTeamsSbaServiceThumbprint returns an empty string when the service has no
                    // client thumbprints. That never equals the non-empty configured value here,
                    // so the service gets updated.
                    log.Info("SelfSignedCertificateConfig: 'ProcessSelfsignedCertificate' The configuration thumbprint is not equal to Teams-SBA service - need to update Teams-SBA service");

                    UpdateThumprintInTeamsSbaService();
                }
                else
                {
                    // Nothing to change; the current thumbprint is reported with a null common
                    // name override.
                    AlarmsManager.Instance.SendInuseCertListToOvocAgent(AppConfig.Instance.SystemConfig.selfsignedCertThumbprint, null);
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex, "SelfSignedCertificateConfig: Failed to start configuring self signed certificate");
            }

            return;
        }

        private bool IsThumbprintValid(string thumbprint)
        {
            X509Store certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            certStore.Open(OpenFlags.ReadOnly);

            X509Certificate2Collection certList = certStore.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);

            certStore.Close();

            // Requires exactly one match; validOnly false lets an expired certificate count.
            return certList.Count == 1;
        }

        /// <summary>
        /// Replaces the service's client thumbprints with the single configured one, and sets the
        /// server common name to localhost when none is set. Loops until GetBasic returns a value
        /// and Basic succeeds, sleeping 2 seconds between attempts, so it only ever returns true.
        /// </summary>
        private bool UpdateThumprintInTeamsSbaService()
        {
            using (var controller = new TeamsSbaServiceController(new AuthUsersManager()))
            {
                bool needToTry = true;

                while (needToTry)
                {
                    try
                    {
                        // Result blocks this thread, and a failed call throws an
                        // AggregateException whose message is what gets logged.
                        var basic = controller.GetBasic().Result;

                        if (basic != null)
                        {
                            basic.clientCertificateThumbprints = new string[] { AppConfig.Instance.SystemConfig.selfsignedCertThumbprint };

                            if (basic.serverCertificateCommonName == null)
                            {
                                log.Info("SelfSignedCertificateConfig: 'Basic' use override serverCertificateCommonName localhost");
                                basic.serverCertificateCommonName = "localhost";
                            }

                            controller.Basic(basic).Wait();

                            needToTry = false;
                        }
                        else
                        {
                            log.Error("SelfSignedCertificateConfig: 'UpdateThumprintInTeamsSbaService' GetBasic failed");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("SelfSignedCertificateConfig: 'UpdateThumprintInTeamsSbaService' connect Teams Sba service failed {0} - will try again in 2 seconds", ex.Message);
                    }

                    if (needToTry)
                    {
                        System.Threading.Thread.Sleep(2000);
                    }
                }
            }
            
            return true;
        }

        private string GetTeamsSbaServiceThumbprint()
        {
            var basic = GetTeamsSbaServiceCertInfo();

            if (basic == null || basic.clientCertificateThumbprints == null || basic.clientCertificateThumbprints.Length == 0)
            {
                log.Info("SelfSignedCertificateConfig: 'GetTeamsSbaServiceThumbprint' Teams-SBA service has no ceritificate definitions");
                return "";
            }

            log.Info("SelfSignedCertificateConfig: 'GetTeamsSbaServiceThumbprint' Teams-SBA service has ceritificate thumbprint '{0}'", basic.clientCertificateThumbprints[0]);
            // Only the first thumbprint is compared; any further thumbprints the service holds are
            // ignored.
            return basic.clientCertificateThumbprints[0];
        }

        /// <summary>
        /// Retries only on exceptions. A null result from GetBasic ends the loop and is returned,
        /// and callers treat it as having no certificate information.
        /// </summary>
        private static TeamsSbaServiceBasicRequest GetTeamsSbaServiceCertInfo()
        {
            using (var controller = new TeamsSbaServiceController(new AuthUsersManager()))
            {
                TeamsSbaServiceBasicRequest basic = null;

                bool needToTry = true;

                while (needToTry)
                {
                    try
                    {
                        basic = controller.GetBasic().Result;

                        needToTry = false;
                    }
                    catch (Exception ex)
                    {
                        log.Error("SelfSignedCertificateConfig: 'GetTeamsSbaServiceCertInfo' connect Teams Sba service failed {0} - will try again in 2 seconds", ex.Message);
                    }

                    if (needToTry)
                    {
                        System.Threading.Thread.Sleep(2000);
                    }
                }

                return basic;
            }
        }
    }
}
