/*
 * Exposes REST endpoints under api/smtpSettings: one stores SMTP settings posted as a
 * SmtpSettingsModel, the other returns the stored ones. SetSmtp checks the required fields and
 * writes each value as its own Smtp-type setting through DbUtilsWrapper. It then asks EmailHandler
 * to reload in the background. GetSmtp reads all settings back in a single call. Every failure
 * leaves through ThrowErrorResponse, which throws, so the first failing check or save ends the
 * request.
 */
using MainAgent.Model.DBObjects;
using MainAgent.Model.Rest;
using MainAgent.SmtpLayer;
using MainAgent.SQLiteDBAccessLayer;
using TeamsSbaConfig.WebServer.Validation;
using NLog;
using RestModel.Model;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;

namespace MainAgent.Controllers
{
	[RoutePrefix("api/smtpSettings")]
	public class AppSmtpSettingsController : BaseController
	{
		/// <summary>
		/// The route segment passed here is reported as the method field of every error body this
		/// controller produces.
		/// </summary>
		public AppSmtpSettingsController() : base("smtpSettings") { }

		/// <summary>
		/// Static, so one logger serves every instance, since Web API creates a controller per
		/// request.
		/// </summary>
		private static readonly Logger log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Sets SMTP settings
		/// </summary>
		/// <param name="smtpSet"></param>
		/// <returns></returns>
		[ValidateModel]
		[CheckModelForNull]
		[Route("")]
		[HttpPost]
		[AllowAnonymous]
		public Task<IHttpActionResult> SetSmtp([FromBody] SmtpSettingsModel smtpSet)
		{
			log.Info("AppSmtpSettingsController: Set Smtp settings ");

			// Each check below ends the request on failure because ThrowErrorResponse throws. Port
			// counts as missing when it is zero, the int default for an absent field. The password
			// and the enabled flag are not checked.
			int errCode;
			#region Mandatory field checking
			if (smtpSet.Email == null)
			{
				string err = string.Format("Failed to set the Smtp settings: Missing mandatory field '{0}'", "SmtpEmail");
				log.Error("AppSmtpSettingsController: " + err);
				ThrowErrorResponse(ErrorCodes.InvalidFormat, err, HttpStatusCode.InternalServerError);
			}
			if (smtpSet.Port == 0)
			{
				string err = string.Format("Failed to set the Smtp settings: Missing mandatory field '{0}'", "SmtpPort");
				log.Error("AppSmtpSettingsController: " + err);
				ThrowErrorResponse(ErrorCodes.InvalidFormat, err, HttpStatusCode.InternalServerError);
			}
			if (smtpSet.Host == null)
			{
				string err = string.Format("Failed to set the Smtp settings: Missing mandatory field '{0}'", "SmtpHost");
				log.Error("AppSmtpSettingsController: " + err);
				ThrowErrorResponse(ErrorCodes.InvalidFormat, err, HttpStatusCode.InternalServerError);
			}

			if (smtpSet.Recips == null)
			{
				string err = string.Format("Failed to set the Smtp settings: Missing mandatory field '{0}'", "SmtpRecips");
				log.Error("AppSmtpSettingsController: " + err);
				ThrowErrorResponse(ErrorCodes.InvalidFormat, err, HttpStatusCode.InternalServerError);
			}
			if (smtpSet.Template == null)
			{
				string err = string.Format("Failed to set the Smtp settings: Missing mandatory field '{0}'", "SmtpTemplate");
				log.Error("AppSmtpSettingsController: " + err);
				ThrowErrorResponse(ErrorCodes.InvalidFormat, err, HttpStatusCode.InternalServerError);
			}

			#endregion
			// Settings are saved one key at a time, in the order host, port, email, password,
			// enabled, recipients, template. A failure stops the remaining saves, and the ones
			// already made are left as written.
			errCode = DbUtilsWrapper.SaveSetting("SmtpHost", smtpSet.Host, SettingType.Smtp);
			if (errCode != ErrorCodes.Success)
			{
				string error = string.Format("Failed to save '{0}' in database", "SmtpHost");
				log.Error("AppSmtpSettingsController: " + error);
				ThrowErrorResponse(errCode, error, HttpStatusCode.InternalServerError);
			}
			// Port and IsEnabled are stored as text via ToString, so readers of these keys must
			// parse them back.
			errCode = DbUtilsWrapper.SaveSetting("SmtpPort", smtpSet.Port.ToString(), SettingType.Smtp);
			if (errCode != ErrorCodes.Success)
			{
				string error = string.Format("Failed to save '{0}' in database", "SmtpPort");
				log.Error("AppSmtpSettingsController: " + error);
				ThrowErrorResponse(errCode, error, HttpStatusCode.InternalServerError);
			}
			errCode = DbUtilsWrapper.SaveSetting("SmtpEmail", smtpSet.Email, SettingType.Smtp);
			if (errCode != ErrorCodes.Success)
			{
				string error = string.Format("Failed to save '{0}' in database", "SmtpEmail");
				log.Error("AppSmtpSettingsController: " + error);
				ThrowErrorResponse(errCode, error, HttpStatusCode.InternalServerError);
			}
			errCode = DbUtilsWrapper.SaveSetting("SmtpPassword", smtpSet.Passward, SettingType.Smtp);
			if (errCode != ErrorCodes.Success)
			{
				string error = string.Format("Failed to save '{0}' in database", "SmtpPassword");
				log.Error("AppSmtpSettingsController: " + error);
				ThrowErrorResponse(errCode, error, HttpStatusCode.InternalServerError);
			}
			errCode = DbUtilsWrapper.SaveSetting("SmtpEnabled", smtpSet.IsEnabled.ToString(), SettingType.Smtp);
			if (errCode != ErrorCodes.Success)
			{
				string error = string.Format("Failed to save '{0}' in database", "SmtpEnabled");
				log.Error("AppSmtpSettingsController: " + error);
				ThrowErrorResponse(errCode, error, HttpStatusCode.InternalServerError);
			}
			errCode = DbUtilsWrapper.SaveSetting("SmtpRecips", smtpSet.Recips, SettingType.Smtp);
			if (errCode != ErrorCodes.Success)
			{
				string error = string.Format("Failed to save '{0}' in database", "SmtpRecips");
				log.Error("AppSmtpSettingsController: " + error);
				ThrowErrorResponse(errCode, error, HttpStatusCode.InternalServerError);
			}
			errCode = DbUtilsWrapper.SaveSetting("SmtpTemplate", smtpSet.Template, SettingType.Smtp);
			if (errCode != ErrorCodes.Success)
			{
				string error = string.Format("Failed to save '{0}' in database", "SmtpTemplate");
				log.Error("AppSmtpSettingsController: " + error);
				ThrowErrorResponse(errCode, error, HttpStatusCode.InternalServerError);
			}

			// Reloads the new Smtp settings
			Task.Run(() => { EmailHandler.Instance.ReloadSettings(); });

			// The reload task is not awaited, so the response is sent as soon as the settings are
			// stored, possibly before EmailHandler has picked them up.
			return Task.FromResult<IHttpActionResult>(Ok());

		}
		/// <summary>
		/// Retrieves the SMTP settings
		/// </summary>
		/// <returns></returns>
		[Route("", Name = "GetSmtpDetails ")]
		[AllowAnonymous]
		public Task<SmtpSettingsModel> GetSmtp()
		{
			// No HTTP verb attribute is set. Web API maps this action to GET because its name
			// starts with Get, so it shares the empty route with SetSmtp.
			log.Info("AppSmtpSettingsController: Going to retrieve Smtp settings");
			return Task.FromResult(DbUtilsWrapper.GetSmtpSettings());
		}
	}
}
