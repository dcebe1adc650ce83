/*
 * Exposes two anonymous Web API endpoints that store and return agent settings: EMS/SNMP
 * connection settings and license server connection details. The EMS POST checks the posted model
 * field by field, with the required fields depending on the chosen SNMP protocol, and writes each
 * value through DbUtilsWrapper.SaveSetting under SettingType.EMS. It then either signals SNMP
 * initialization or reloads SNMP and SBC management in background tasks, and always refreshes the
 * public OVOC connector. The license POST hands the settings to LicenseHandler, mirrors them into
 * SNMP MIB values and starts a background license update. All work runs synchronously and is
 * wrapped in already-completed tasks.
 */
using MainAgent.Config;
using MainAgent.LicenseManager;
using MainAgent.Model.DBObjects;
using MainAgent.Model.Rest;
using MainAgent.ServerLogic;
using MainAgent.SnmpLayer;
using MainAgent.SQLiteDBAccessLayer;
using MainAgent.WebServerForAgents;
using TeamsSbaConfig.WebServer.Validation;
using NLog;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace MainAgent.Controllers
{
    /// <summary>
    /// Handles reading and writing the EMS settings under api/emsSettings; the two actions share
    /// the route and are told apart by HTTP method.
    /// </summary>
    [RoutePrefix("api/emsSettings")]
    public class AppEmsSettingsController : BaseController
    {
        /// <summary>
        /// One logger shared by all instances of the controller.
        /// </summary>
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Passes "emsSettings", the same text as the route prefix, to BaseController.
        /// </summary>
        public AppEmsSettingsController() : base("emsSettings") { }

        /// <summary>
        /// Runs in three phases: validate every required field, save each setting one key at a
        /// time, then push the new values to the running SNMP, SBC and OVOC components. Every
        /// validation failure is reported with ErrorCodes.InvalidFormat. Every save failure is
        /// reported with the code SaveSetting returned.
        /// </summary>
        [HttpPost]
        [Route("")]
        [ValidateModel]
        [CheckModelForNull]
        [AllowAnonymous]
        public Task<IHttpActionResult> SetSNMP([FromBody]EmsSettingsModel emsSet)
        {
            log.Info("AppEmsSettingsController: Set EMS SNMP settings ");
            // These two flags are set only for SNMPv3 when a protocol other than None is chosen.
            // The save phase uses them to write a key only when validation required it.
            bool authKeyPresent = false;
            bool privateKeyPresent = false;
            int result;
            string errMsg;

            if (emsSet.EmsAddress == null)
            {
                errMsg = string.Format("Failed to set the EMS settings: Missing mandatory field '{0}'", "EmsAddress");
                log.Error("AppEmsSettingsController: " + errMsg);
                ThrowErrorResponse(ErrorCodes.InvalidFormat, errMsg, HttpStatusCode.InternalServerError);
            }

            // A trap port of 0 counts as not supplied, so 0 can never be stored as a port.
            if (emsSet.EmsTrapPort == 0)
            {
                errMsg = string.Format("Failed to set the EMS settings: Missing mandatory field '{0}'", "EmsTrapPort");
                log.Error("AppEmsSettingsController: " + errMsg);
                ThrowErrorResponse(ErrorCodes.InvalidFormat, errMsg, HttpStatusCode.InternalServerError);
            }

            // Uses the same rule as the trap port: a keep-alive port of 0 counts as missing.
            if (emsSet.EmsKeepAlivePort == 0)
            {
                errMsg = string.Format("Failed to set the EMS settings: Missing mandatory field '{0}'", "EmsKeepAlivePort");
                log.Error("AppEmsSettingsController: " + errMsg);
                ThrowErrorResponse(ErrorCodes.InvalidFormat, errMsg, HttpStatusCode.InternalServerError);
            }

            if (emsSet.SnmpProtocol == null)
            {
                errMsg = string.Format("Failed to set the EMS settings: Missing mandatory field '{0}'", "SnmpProtocol");
                log.Error("AppEmsSettingsController: " + errMsg);
                ThrowErrorResponse(ErrorCodes.InvalidFormat, errMsg, HttpStatusCode.InternalServerError);
            }

            // Only the exact values of SnmpDefs.Version2Key and Version3Key are accepted. Every
            // later branch assumes one of these two.
            if (!emsSet.SnmpProtocol.Equals(SnmpDefs.Version2Key) && !emsSet.SnmpProtocol.Equals(SnmpDefs.Version3Key))
            {
                errMsg = string.Format("Failed to set the EMS settings: Invalid {0} value '{1}'", "SnmpProtocol", emsSet.SnmpProtocol);
                log.Error("AppEmsSettingsController: " + errMsg);
                ThrowErrorResponse(ErrorCodes.InvalidFormat, errMsg, HttpStatusCode.InternalServerError);
            }

            // Version 2 needs only the read and write community strings. Any other value reaching
            // this point is Version3Key, which needs the v3 user fields instead.
            if (emsSet.SnmpProtocol.Equals(SnmpDefs.Version2Key))
            {
                if (emsSet.CommunityRead == null)
                {
                    errMsg = string.Format("Failed to set the EMS settings: Missing mandatory field '{0}'", "CommunityRead");
                    log.Error("AppEmsSettingsController: " + errMsg);
                    ThrowErrorResponse(ErrorCodes.InvalidFormat, errMsg, HttpStatusCode.InternalServerError);
                }
                if (emsSet.CommunityWrite == null)
                {
                    errMsg = string.Format("Failed to set the EMS settings: Missing mandatory field '{0}'", "CommunityWrite");
                    log.Error("AppEmsSettingsController: " + errMsg);
                    ThrowErrorResponse(ErrorCodes.InvalidFormat, errMsg, HttpStatusCode.InternalServerError);
                }
            }
            else
            {
                if (emsSet.SecurityName == null)
                {
                    errMsg = string.Format("Failed to set the EMS settings: Missing mandatory field '{0}'", "SecurityName");
                    log.Error("AppEmsSettingsController: " + errMsg);
                    ThrowErrorResponse(ErrorCodes.InvalidFormat, errMsg, HttpStatusCode.InternalServerError);
                }

                // AuthenticationProtocol is checked against null and against
                // AuthenticationProtocolType.None, so it can be unset as well as set to None.
                if (emsSet.AuthenticationProtocol == null)
                {
                    errMsg = string.Format("Failed to set the EMS settings: Missing mandatory field '{0}'", "AuthenticationProtocol");
                    log.Error("AppEmsSettingsController: " + errMsg);
                    ThrowErrorResponse(ErrorCodes.InvalidFormat, errMsg, HttpStatusCode.InternalServerError);
                }

                // Any protocol other than None makes AuthenticationKey mandatory. For example,
                // with None the key is neither checked nor written by this request.
                if (emsSet.AuthenticationProtocol != AuthenticationProtocolType.None)
                {
                    authKeyPresent = true;
                    if (emsSet.AuthenticationKey == null)
                    {
                        errMsg = string.Format("Failed to set the EMS settings: Missing mandatory field '{0}'", "AuthenticationKey");
                        log.Error("AppEmsSettingsController: " + errMsg);
                        ThrowErrorResponse(ErrorCodes.InvalidFormat, errMsg, HttpStatusCode.InternalServerError);
                    }
                }

                if (emsSet.PrivateProtocol == null)
                {
                    errMsg = string.Format("Failed to set the EMS settings: Missing mandatory field '{0}'", "PrivateProtocol");
                    log.Error("AppEmsSettingsController: " + errMsg);
                    ThrowErrorResponse(ErrorCodes.InvalidFormat, errMsg, HttpStatusCode.InternalServerError);
                }

                // This follows the same rule as authentication: a privacy protocol other than None
                // requires PrivateKey and marks it for saving.
                if (emsSet.PrivateProtocol != PrivateProtocolType.None)
                {
                    privateKeyPresent = true;
                    if (emsSet.PrivateKey == null)
                    {
                        errMsg = string.Format("Failed to set the EMS settings: Missing mandatory field '{0}'", "PrivateKey");
                        log.Error("AppEmsSettingsController: " + errMsg);
                        ThrowErrorResponse(ErrorCodes.InvalidFormat, errMsg, HttpStatusCode.InternalServerError);
                    }
                }
            }

            // ManagedSBC must be present. It is saved later and, once SNMP is initialized, passed
            // by .Value to SbcHandler, which relies on this check.
            if (emsSet.ManagedSBC == null)
            {
                errMsg = string.Format("Failed to set the EMS settings: Missing mandatory field '{0}'", "ManagedSBC");
                log.Error("AppEmsSettingsController: " + errMsg);
                ThrowErrorResponse(ErrorCodes.InvalidFormat, errMsg, HttpStatusCode.InternalServerError);
            }

            // A non-empty OvocPublicIp replaces the client's EmsAddress with publicOvocInternalIp
            // from the system config. That internal address is what gets stored and passed on to
            // the OVOC connector. In this mode the OVOC user and password become mandatory. A null
            // or empty OvocPublicIp leaves EmsAddress as sent.
            if (emsSet.OvocPublicIp != null && emsSet.OvocPublicIp != string.Empty)
            {
                emsSet.EmsAddress = AppConfig.Instance.SystemConfig.publicOvocInternalIp;
                log.Info("AppEmsSettingsController: EmsAddress uses publicOvocInternalIp " + emsSet.EmsAddress);
                if (emsSet.OvocPublicUser == null)
                {
                    errMsg = string.Format("Failed to set the EMS settings: Missing mandatory field '{0}'", "OvocPublicUser");
                    log.Error("AppEmsSettingsController: " + errMsg);
                    ThrowErrorResponse(ErrorCodes.InvalidFormat, errMsg, HttpStatusCode.InternalServerError);
                }

                if (emsSet.OvocPublicPassword == null)
                {
                    errMsg = string.Format("Failed to set the EMS settings: Missing mandatory field '{0}'", "OvocPublicPassword");
                    log.Error("AppEmsSettingsController: " + errMsg);
                    ThrowErrorResponse(ErrorCodes.InvalidFormat, errMsg, HttpStatusCode.InternalServerError);
                }
            }

            // The save phase writes the common keys first, then the protocol-specific ones. Each
            // SaveSetting result is checked right away, and this method does no rollback of keys
            // already written.
            result = DbUtilsWrapper.SaveSetting("EmsAddress", emsSet.EmsAddress, SettingType.EMS);
            if (result != ErrorCodes.Success)
            {
                errMsg = string.Format("Failed to save '{0}' in database", "EmsAddress");
                log.Error("AppEmsSettingsController: " + errMsg);
                ThrowErrorResponse(result, errMsg, HttpStatusCode.InternalServerError);
            }

            // Ports are stored as their decimal text, for example 162 becomes "162".
            result = DbUtilsWrapper.SaveSetting("EmsTrapPort", emsSet.EmsTrapPort.ToString(), SettingType.EMS);
            if (result != ErrorCodes.Success)
            {
                errMsg = string.Format("Failed to save '{0}' in database", "EmsTrapPort");
                log.Error("AppEmsSettingsController: " + errMsg);
                ThrowErrorResponse(result, errMsg, HttpStatusCode.InternalServerError);
            }
            
            result = DbUtilsWrapper.SaveSetting("EmsKeepAlivePort", emsSet.EmsKeepAlivePort.ToString(), SettingType.EMS);
            if (result != ErrorCodes.Success)
            {
                errMsg = string.Format("Failed to save '{0}' in database", "EmsKeepAlivePort");
                log.Error("AppEmsSettingsController: " + errMsg);
                ThrowErrorResponse(result, errMsg, HttpStatusCode.InternalServerError);
            }
            
            result = DbUtilsWrapper.SaveSetting("SnmpProtocol", emsSet.SnmpProtocol, SettingType.EMS);
            if (result != ErrorCodes.Success)
            {
                errMsg = string.Format("Failed to save '{0}' in database", "SnmpProtocol");
                log.Error("AppEmsSettingsController: " + errMsg);
                ThrowErrorResponse(result, errMsg, HttpStatusCode.InternalServerError);
            }
            
            // ManagedSBC is stored as its ToString text.
            result = DbUtilsWrapper.SaveSetting("ManagedSBC", emsSet.ManagedSBC.ToString(), SettingType.EMS);
            if (result != ErrorCodes.Success)
            {
                errMsg = string.Format("Failed to save '{0}' in database", "ManagedSBC");
                log.Error("AppEmsSettingsController: " + errMsg);
                ThrowErrorResponse(result, errMsg, HttpStatusCode.InternalServerError);
            }

            // Null OVOC fields are written as empty strings, so these three keys are written on
            // every request, whether or not OVOC is in use.
            result = DbUtilsWrapper.SaveSetting("OvocPublicIp", emsSet.OvocPublicIp == null? "" : emsSet.OvocPublicIp, SettingType.EMS);
            if (result != ErrorCodes.Success)
            {
                errMsg = string.Format("Failed to save '{0}' in database", "OvocPublicIp");
                log.Error("AppEmsSettingsController: " + errMsg);
                ThrowErrorResponse(result, errMsg, HttpStatusCode.InternalServerError);
            }

            result = DbUtilsWrapper.SaveSetting("OvocPublicUser", emsSet.OvocPublicUser == null ? "" : emsSet.OvocPublicUser, SettingType.EMS);
            if (result != ErrorCodes.Success)
            {
                errMsg = string.Format("Failed to save '{0}' in database", "OvocPublicUser");
                log.Error("AppEmsSettingsController: " + errMsg);
                ThrowErrorResponse(result, errMsg, HttpStatusCode.InternalServerError);
            }

            result = DbUtilsWrapper.SaveSetting("OvocPublicPassword", emsSet.OvocPublicPassword == null ? "" : emsSet.OvocPublicPassword, SettingType.EMS);
            if (result != ErrorCodes.Success)
            {
                errMsg = string.Format("Failed to save '{0}' in database", "OvocPublicPassword");
                log.Error("AppEmsSettingsController: " + errMsg);
                ThrowErrorResponse(result, errMsg, HttpStatusCode.InternalServerError);
            }

            // Only the keys of the selected protocol are written. Keys of the other protocol are
            // not touched by this request.
            if (emsSet.SnmpProtocol.Equals(SnmpDefs.Version2Key))
            {
                result = DbUtilsWrapper.SaveSetting("CommunityRead", emsSet.CommunityRead, SettingType.EMS);
                if (result != ErrorCodes.Success)
                {
                    errMsg = string.Format("Failed to save '{0}' in database", "CommunityRead");
                    log.Error("AppEmsSettingsController: " + errMsg);
                    ThrowErrorResponse(result, errMsg, HttpStatusCode.InternalServerError);
                }

                result = DbUtilsWrapper.SaveSetting("CommunityWrite", emsSet.CommunityWrite, SettingType.EMS);
                if (result != ErrorCodes.Success)
                {
                    errMsg = string.Format("Failed to save '{0}' in database", "CommunityWrite");
                    log.Error("AppEmsSettingsController: " + errMsg);
                    ThrowErrorResponse(result, errMsg, HttpStatusCode.InternalServerError);
                }
            }
            else
            {
                result = DbUtilsWrapper.SaveSetting("SecurityName", emsSet.SecurityName, SettingType.EMS);
                if (result != ErrorCodes.Success)
                {
                    errMsg = string.Format("Failed to save '{0}' in database", "SecurityName");
                    log.Error("AppEmsSettingsController: " + errMsg);
                    ThrowErrorResponse(result, errMsg, HttpStatusCode.InternalServerError);
                }
                // Enum-typed protocols are stored by their ToString name, not by a number.
                result = DbUtilsWrapper.SaveSetting("AuthenticationProtocol", emsSet.AuthenticationProtocol.ToString(), SettingType.EMS);
                if (result != ErrorCodes.Success)
                {
                    errMsg = string.Format("Failed to save '{0}' in database", "AuthenticationProtocol");
                    log.Error("AppEmsSettingsController: " + errMsg);
                    ThrowErrorResponse(result, errMsg, HttpStatusCode.InternalServerError);
                }

                // The key is written only when the authentication protocol needs one, as recorded
                // during validation.
                if (authKeyPresent)
                {
                    result = DbUtilsWrapper.SaveSetting("AuthenticationKey", emsSet.AuthenticationKey, SettingType.EMS);
                    if (result != ErrorCodes.Success)
                    {
                        errMsg = string.Format("Failed to save '{0}' in database", "AuthenticationKey");
                        log.Error("AppEmsSettingsController: " + errMsg);
                        ThrowErrorResponse(result, errMsg, HttpStatusCode.InternalServerError);
                    }
                }

                result = DbUtilsWrapper.SaveSetting("PrivateProtocol", emsSet.PrivateProtocol.ToString(), SettingType.EMS);
                if (result != ErrorCodes.Success)
                {
                    errMsg = string.Format("Failed to save '{0}' in database", "PrivateProtocol");
                    log.Error("AppEmsSettingsController: " + errMsg);
                    ThrowErrorResponse(result, errMsg, HttpStatusCode.InternalServerError);
                }

                // The same rule applies here: PrivateKey is saved only when the privacy protocol
                // is not None.
                if(privateKeyPresent)
                {
                    result = DbUtilsWrapper.SaveSetting("PrivateKey", emsSet.PrivateKey, SettingType.EMS);
                    if (result != ErrorCodes.Success)
                    {
                        errMsg = string.Format("Failed to save '{0}' in database", "PrivateKey");
                        log.Error("AppEmsSettingsController: " + errMsg);
                        ThrowErrorResponse(result, errMsg, HttpStatusCode.InternalServerError);
                    }
                }
            }
           
            // If SNMP has not been initialized yet, setting the event lets whatever waits on it go
            // ahead, presumably using the newly saved values. Otherwise the running engine reloads
            // its configuration and the SBC managed-by-EMS state is applied, each in its own
            // background task.
            if (!Application.isSnmpInitilized)
            {
                Application.oSignalInitEvent.Set();
            }
            else
            {
                // These background tasks are not awaited. Their order is not guaranteed, and any
                // exception from them does not reach this response.
                Task.Run(() => SnmpEngine.Instance.LoadConfigurationValues());
                Task.Run(() => SbcHandler.Instance.HandleManagedByEMS(emsSet.ManagedSBC.Value));
            }
            // This runs in both branches. It receives the whole model, including an EmsAddress
            // that the OVOC rule may have replaced.
            Task.Run(() => OvocConnectorHandler.Instance.UpdatePublicOvocConnector(emsSet));
            // Ok is returned as soon as the settings are saved, before the background updates
            // finish.
            return Task.FromResult<IHttpActionResult>(Ok());
        }

        /// <summary>
        /// Shares the empty route with SetSNMP. Web API picks this action for GET because of its
        /// Get name prefix.
        /// </summary>
        [Route("", Name = "GetEMSDetails ")]
        [AllowAnonymous]
        public Task<EmsSettingsModel> GetSNMP()
        {
            log.Info("AppEmsSettingsController: Going to retrieve EMS settings");
            // Returns whatever GetSnmpSettings yields. Unlike the license GET, there is no null
            // check here.
            return Task.FromResult(DbUtilsWrapper.GetSnmpSettings());
        }
    }

    /// <summary>
    /// Handles reading and writing the license server connection details under api/licenseManager.
    /// </summary>
    [RoutePrefix("api/licenseManager")]
    public class AppLicenseManagerSettingsController : BaseController
    {
        /// <summary>
        /// One logger shared by all instances of this controller.
        /// </summary>
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
       
        /// <summary>
        /// Passes "licenseManager", the same text as the route prefix, to BaseController.
        /// </summary>
        public AppLicenseManagerSettingsController() : base("licenseManager") { }

        /// <summary>
        /// Updates license server connection details, reflects them in SNMP and starts a background
        /// capacity update. Steps run in a fixed order. If one throws, the later steps are skipped
        /// and the earlier ones are not undone.
        /// </summary>
        [HttpPost]
        [Route("")]
        [ValidateModel]
        [CheckModelForNull]
        [AllowAnonymous]
        public Task<IHttpActionResult> SetLicenseManager([FromBody]LicenseManagerSettings licenseSettings)
        {
            log.Info("AppLicenseManagerSettingsController: Going to update license server connection details");
            // Any exception from the update or the MIB writes becomes an error response. Its code
            // is the exception's HResult and its message is the exception message.
            try
            {
                //save the settings in the database
                LicenseHandler.Instance.UpdateServerConnection(licenseSettings, false);
                //reflect the new settings in the snmp
                SnmpEngine.Instance.SetMibValue(SnmpDefs.LicenseServerIpMib, licenseSettings.LicenseManagerAddress);
                // The port MIB is filled from EmsPort.
                SnmpEngine.Instance.SetMibValue(SnmpDefs.LicenseServerPortMib, licenseSettings.EmsPort);
                // The user and password MIBs receive the values exactly as posted.
                SnmpEngine.Instance.SetMibValue(SnmpDefs.LicenseServerUserMib, licenseSettings.UserName);
                SnmpEngine.Instance.SetMibValue(SnmpDefs.LicenseServerPasswordMib, licenseSettings.Password);
                //start a command to get updated capacity from license server
                Task.Run(() => LicenseHandler.Instance.StartLicenseUpdate());
            }
            catch (Exception e)
            {
                // Catches every exception type, so the client always gets InternalServerError
                // here, whatever the cause.
                ThrowErrorResponse(e.HResult, e.Message, HttpStatusCode.InternalServerError);
            }

            // Ok does not wait for StartLicenseUpdate, which runs in the background.
            return Task.FromResult<IHttpActionResult>(Ok());
        }

        /// <summary>
        /// Shares the empty route with SetLicenseManager and is chosen for GET by its Get name
        /// prefix.
        /// </summary>
        [Route("", Name = "GetLicenseDetails ")]
        [AllowAnonymous]
        public Task<LicenseManagerSettings> GetLicenseSettings()
        {
            log.Info("AppLicenseManagerSettingsController: Going to retrieve license manager settings");
            // A null result means the database read failed. It is reported as ErrorCodes.DBFailure
            // with InternalServerError rather than returned as an empty body.
            LicenseManagerSettings settings = DbUtilsWrapper.GetLicenseManagerSettings();
            if (settings == null)
            {
                ThrowErrorResponse(ErrorCodes.DBFailure, "Failed retrieving license manager details from database", HttpStatusCode.InternalServerError);
            }
            return Task.FromResult(settings);
        }
    }
}
