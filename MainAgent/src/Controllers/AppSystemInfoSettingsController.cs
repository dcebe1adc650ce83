/*
 * Web API controller under api/adminInfo for administrative settings. It saves and returns the
 * system name and location and copies both into SNMP MIB values. It saves and returns the SBC
 * credentials and hands them to SbcHandler. It lists system components from TopologyHandler and
 * deletes a component from alarms, database, cache and the SNMP topology table, in that order. The
 * restart endpoint clears the admin component's active alarms and raises a Major restart event.
 * Every handler reports caught exceptions through ThrowErrorResponse with status 500.
 */
using MainAgent.Extensions;
using MainAgent.Model.DBObjects;
using MainAgent.Model.Rest;
using MainAgent.ServerLogic;
using MainAgent.SnmpLayer;
using MainAgent.SQLiteDBAccessLayer;
using TeamsSbaConfig.WebServer.Validation;
using NLog;
using RestModel.Model;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;

namespace MainAgent.Controllers
{
    [RoutePrefix("api/adminInfo")]
    public class AppSystemInfoSettingsController : BaseController
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public AppSystemInfoSettingsController() : base("adminInfo") { }

        [HttpPost]
        [Route("")]
        [ValidateModel]
        [CheckModelForNull]
        [AllowAnonymous]
        public Task<IHttpActionResult> SetSystemInfo([FromBody] CBSystemInfoSettings cbInfo)
        {
            log.Info("AppSystemInfoSettingsController: Going to update system info");

            try
            {
                // SystemName is mandatory and is trimmed before saving, so a name sent as "  lab
                // " is stored and published as "lab".
                if (cbInfo.SystemName != null) 
                {
                cbInfo.SystemName = cbInfo.SystemName.Trim();
                DbUtilsWrapper.SaveSetting(DbDefs.SystemNameKey, cbInfo.SystemName, SettingType.Other);
                }

                else
                {
                    string errorMsg = string.Format("Failed to set the system info: Missing mandatory field '{0}'",
                                        DbDefs.SystemNameKey);

                    log.Error($"AppSystemInfoSettingsController: {errorMsg}");
                    // The error carries ErrorCodes.InvalidFormat and names the database key in its
                    // message.
                    ThrowErrorResponse(ErrorCodes.InvalidFormat, errorMsg, HttpStatusCode.InternalServerError);

                }
                // Location is optional !
                if (cbInfo.Location != null)
                {
                    // Location is saved only when it is supplied, but the MIB values below are set
                    // from the request either way. An omitted location therefore sets the location
                    // MIBs to null while the stored location stays unchanged.
                    DbUtilsWrapper.SaveSetting(DbDefs.LocationKey, cbInfo.Location, SettingType.Other);
                }

                // Both MIB pairs receive the trimmed name, because cbInfo.SystemName was
                // overwritten above.
                SnmpEngine.Instance.SetMibValue(SnmpDefs.SysNameMib, cbInfo.SystemName);
                SnmpEngine.Instance.SetMibValue(SnmpDefs.SysLocationMib, cbInfo.Location);

                // for configuration files with .exe usage
                SnmpEngine.Instance.SetMibValue(SnmpDefs.SysName2Mib, cbInfo.SystemName);
                SnmpEngine.Instance.SetMibValue(SnmpDefs.SysLocation2Mib, cbInfo.Location);
            }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed to set the system info " + ex.Message,
                    HttpStatusCode.InternalServerError);
            }

            return Task.FromResult<IHttpActionResult>(Ok());
        }

        [Route("", Name = "GetSystemDetails")]
        [AllowAnonymous]
        public Task<CBSystemInfoSettings> GetSystemInfo()
        {
            log.Info("AppSystemInfoSettingsController: Going to retrieve system info");

            CBSystemInfoSettings info = new CBSystemInfoSettings();

            try
            {
                // Both values are read from the same DbDefs keys that SetSystemInfo writes.
                info.SystemName = DBUtils.GetSettingByName(DbDefs.SystemNameKey);
                info.Location = DBUtils.GetSettingByName(DbDefs.LocationKey);
            }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed retrieving system info from database" + ex.Message, 
                    HttpStatusCode.InternalServerError);

            }

            return Task.FromResult(info);
        }

        // POST /api/adminInfo/restart
        [HttpPost]
        [Route("restart")]
        [AllowAnonymous]
        public Task<IHttpActionResult> ApplicationRestart()
        {
            log.Info("AppSystemInfoSettingsController: Going handle application restart");

            try
            {
                // Only the alarm clearing is inside the try. The product type lookup and the event
                // sending below run outside it.
                AlarmsHandler.Instance.ClearActiveComponentAlarms(ServerLogicDefs.AdminFqdn);
            }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed to handle applicaiton restart " + ex.Message,
                    HttpStatusCode.InternalServerError);
            }

            string productType = DBUtils.GetSettingByName(DbDefs.ProductTypeKey);

            // The event text is SnmpDefs.ManEnvRestartEventText formatted with the stored product
            // type. It is sent with Major severity for the admin FQDN.
            EventsHandler.Instance.SendEvent(SnmpDefs.ManEnvRestartEvent,
                                             String.Format(SnmpDefs.ManEnvRestartEventText, productType),
                                             ESeverityType.Major,
                                             ServerLogicDefs.AdminFqdn);
            return Task.FromResult<IHttpActionResult>(Ok());
        }

        [HttpPost]
        [Route("sbc")]
        [ValidateModel]
        [CheckModelForNull]
        [AllowAnonymous]
        public Task<IHttpActionResult> SetSbcInfo([FromBody] CBSbcInfoSettings cbSbcInfo)
        {
            log.Info("AppSystemInfoSettingsController: Going to update sbc info");

            try
            {
                // Each field is saved only when present, so a null user or password leaves the
                // stored value unchanged.
                if (cbSbcInfo.SbcUser != null)
                {
                    // leading and trailing spaces are not allowed !!
                    cbSbcInfo.SbcUser = cbSbcInfo.SbcUser.Trim();
                    DbUtilsWrapper.SaveSetting(DbDefs.SbcUserKey, cbSbcInfo.SbcUser, SettingType.Other);
                }

                if (cbSbcInfo.SbcPassword != null)
                {
                    DbUtilsWrapper.SaveSetting(DbDefs.SbcPasswordKey, cbSbcInfo.SbcPassword, SettingType.Other);
                }

                // SetCredentials receives the request values, not the stored ones. An omitted
                // field is passed as null even though the database still holds its earlier value.
                SbcHandler.Instance.SetCredentials(cbSbcInfo.SbcUser, cbSbcInfo.SbcPassword);

            }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed to set the sbc info " + ex.Message,
                    HttpStatusCode.InternalServerError);
            }

            return Task.FromResult<IHttpActionResult>(Ok());
        }

        [Route("sbc")]
        [AllowAnonymous]
        public Task<CBSbcInfoSettings> GetSbcInfo()
        {
            log.Info("AppSystemInfoSettingsController: Going to retrieve sbc info");

            CBSbcInfoSettings info = new CBSbcInfoSettings();

            try
            {
                // The user and the password are read from the same keys that SetSbcInfo writes and
                // are returned as stored.
                info.SbcUser = DBUtils.GetSettingByName(DbDefs.SbcUserKey);
                info.SbcPassword = DBUtils.GetSettingByName(DbDefs.SbcPasswordKey);
            }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed retrieving sbc info from database" + ex.Message,
                    HttpStatusCode.InternalServerError);

            }

            return Task.FromResult(info);
        }

        // GET /api/adminInfo/systemComponents
        [Route("systemComponents")]
        [AllowAnonymous]
        public Task<List<SystemComponents>> GetSystemComponents() 
        {
            log.Info("AppSystemInfoSettingsController: Going to retrieve system Components");

            List<SystemComponents> components = new List<SystemComponents>();

            try
            {
                // The empty list is replaced by whatever TopologyHandler returns.
                components = TopologyHandler.Instance.GetSystemComponents();
            }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed retrieving system components" + ex.Message,
                    HttpStatusCode.InternalServerError);

            }

            return Task.FromResult(components);
        }

        // Delete /api/adminInfo/systemComponent/{fqdn}
        [HttpDelete]
        [Route("systemComponent/{fqdn}")]
        [AllowAnonymous]
        public Task<IHttpActionResult> DeleteComponent(string fqdn)
        {

            try
            {
                log.Info("AppSystemInfoSettingsController: DeleteComponent {0}", fqdn);

                // first - remove all alarms for this component
                log.Info("AppSystemInfoSettingsController:  DeleteComponent clear alarms");
                AlarmsHandler.Instance.ClearActiveComponentAlarms(fqdn);

                // second - remove from database
                log.Info("AppSystemInfoSettingsController:  DeleteComponent - remove from database");
                // The component is read before RemoveComponent because its id is needed afterwards
                // to delete the SNMP topology row.
                SystemComponents component = DBUtils.GetComponentByFqdn(fqdn);
                DbUtilsWrapper.RemoveComponent(fqdn);

                // third - cache update
                log.Info("AppSystemInfoSettingsController:  DeleteComponent  - update cache objects");
                // Reloading from the database drops the removed component from the cached objects,
                // so GetSystemComponents no longer returns it.
                TopologyHandler.Instance.LoadComponentsFromDB();

                // four - remove this component from SNMP topology table
                log.Info("AppSystemInfoSettingsController:  DeleteComponent  - remove from topology SNMP table");
                SnmpEngine.Instance.RemoveTopologyRow(component.id);
            }
            catch (Exception ex)
            {
                // A failure at any step skips the steps after it. The message names the fqdn and
                // appends the exception text.
                string errMsg = string.Format("AppSystemInfoSettingsController: DeleteComponent '{0}' failed. ", fqdn);
                ThrowErrorResponse(ex.HResult, errMsg + ex.Message,
                    HttpStatusCode.InternalServerError);
            }

            return Task.FromResult<IHttpActionResult>(Ok());

        }


    }

}
