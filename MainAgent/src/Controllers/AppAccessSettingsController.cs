/*
 * Web API controller under api/accessSettings that stores and returns the login URL. POST writes
 * the URL to the settings database and pushes it to the SNMP login URL MIB. GET reads the URL back
 * from the database. Failures in either call are reported through ThrowErrorResponse with the
 * exception's HResult and status 500.
 */
using MainAgent.Extensions;
using MainAgent.Model.DBObjects;
using MainAgent.Model.Rest;
using MainAgent.ServerLogic;
using MainAgent.SnmpLayer;
using MainAgent.SQLiteDBAccessLayer;
using TeamsSbaConfig.WebServer.Validation;
using NLog;
using System;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;

namespace MainAgent.Controllers
{
    [RoutePrefix("api/accessSettings")]
    public class AppAccessSettingsController : BaseController
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public AppAccessSettingsController() : base("accessSettings") { }

        // POST /api/accessSettings
        [HttpPost]
        [Route("")]
        [ValidateModel]
        [CheckModelForNull]
        [AllowAnonymous]
        public Task<IHttpActionResult> SetSystemInfo([FromBody] CBAccessSettings cbAccess)
        {
            log.Info("AppAccessSettingsController: Going to update access settings");

            try
            {
                // newUrl starts as the submitted value. When LoginUrl is null, nothing is saved,
                // but the MIB below is still set, to null.
                string newUrl = cbAccess.LoginUrl;
                if (cbAccess.LoginUrl != null)
                {
                    // keep assigned IP and update URL in favor of URL changes made by the user
                    string ipAddress = DBUtils.GetSettingByName(DbDefs.AssignedIpKey);
                    // A stored assigned IP that is empty or one character long counts as absent,
                    // and the URL is saved as submitted.
                    if (ipAddress != null && ipAddress.Length > 1)
                    {
                        // url was previously set with assigned ip so this time we will keep that ip
                        // and set instead of url host the url value that was sent from gui
                        UriBuilder builder = new UriBuilder(cbAccess.LoginUrl);
                        // Only the host is replaced. The scheme, port, path and query of the
                        // submitted URL are kept, so the saved URL points at the assigned IP.
                        builder.Host = ipAddress;
                        Uri targetUri = builder.Uri;
                        newUrl = targetUri.ToString();
                    }

                    DbUtilsWrapper.SaveSetting(DbDefs.LoginUrlKey, newUrl, SettingType.Other);
                }
 
                // This runs after the database write, so the MIB receives the same adjusted URL
                // that was saved.
                SnmpEngine.Instance.SetMibValue(SnmpDefs.LoginUrlMib, newUrl);
            }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed to set the access settings " + ex.Message,
                    HttpStatusCode.InternalServerError);
            }

            return Task.FromResult<IHttpActionResult>(Ok());
        }


        [Route("", Name = "GetAccessSettings ")]
        [AllowAnonymous]
        public Task<CBAccessSettings> GetSystemInfo()
        {
            log.Info("AppAccessSettingsController: Going to retrieve access settings");

            CBAccessSettings info = new CBAccessSettings();

            try
            {
                // This reads the same key that SetSystemInfo writes, so it returns the URL with
                // the assigned IP already applied.
                info.LoginUrl = DBUtils.GetSettingByName(DbDefs.LoginUrlKey);

          }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed retrieving access settings from database" + ex.Message,
                    HttpStatusCode.InternalServerError);

            }

            return Task.FromResult(info);
        }

    }

}
