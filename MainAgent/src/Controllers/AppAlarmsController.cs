/*
 * Exposes the api/alarms REST endpoint for admin alarms. A POST hands alarms produced by the admin
 * to the AdminHandler singleton, and a GET reads the active alarm list from the AlarmsHandler
 * singleton for the GUI. Both actions allow anonymous access and run synchronously, wrapping their
 * result in an already completed Task.
 */
using MainAgent.Model.Rest;
using MainAgent.ServerLogic;
using TeamsSbaConfig.WebServer.Validation;
using NLog;
using RestModel.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;

namespace MainAgent.Controllers
{
	[RoutePrefix("api/alarms")]
	public class AppAlarmsController : BaseController
	{
		public AppAlarmsController() : base("alarms") { }
		private static readonly Logger log = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Sends alarms produced by the admin
		/// </summary>
		/// <param name="alarms"></param>
		/// <returns></returns>
		[ValidateModel]
		[CheckModelForNull]
		[Route("")]
		[HttpPost]
		[AllowAnonymous]
		public Task<IHttpActionResult> SendAlarms([FromBody]AdminAlarms alarms)
		{
			log.Info("AppAlarmsController: Received admin alarms");

			// The action inspects no result: it answers 200 OK as soon as HandleAdminAlarms
			// returns.
			AdminHandler.Instance.HandleAdminAlarms(alarms);
			return Task.FromResult<IHttpActionResult>(Ok());
		}


		/// <summary>
		/// return the active alarms list for GUI
		/// </summary>
		/// <returns></returns>
		[Route("")]
		[AllowAnonymous]
		public Task<IEnumerable<AdminAlarmResponse>> GetAlarms()
		{
			log.Info("AdminAlarmsController: Get Alarms list");

			List<AdminAlarmResponse> alarms = null;

			try
			{
				alarms = AlarmsHandler.Instance.GetActiveAlarmsByAdmin();
				log.Info("AdminAlarmsController: List contains {0} alarms", alarms.Count);
			}
			catch (Exception ex)
			{
				// Any failure in the try, including one raised while reading the list's Count, is
				// passed on with the exception's HResult as the code and its message appended.
				ThrowErrorResponse(ex.HResult, "Failed to get the Active alarm list for GUI " + ex.Message);
			}

			return Task.FromResult<IEnumerable<AdminAlarmResponse>>(alarms.AsEnumerable());
		}
	}
}
