/*
 * Receives a client agent's system information and registers the machine as a component on first
 * contact. It then updates the machine's stored details and sends a restart event. Returning
 * machines also have their active alarms cleared.
 */
using MainAgent.SnmpLayer;
using MainAgent.SQLiteDBAccessLayer;
using TeamsSbaConfig.WebServer.Validation;
using NLog;
using RestModel.Model;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using MainAgent.ServerLogic;
using Newtonsoft.Json;

namespace MainAgent.Controllers
{
	[RoutePrefix("api/systemInfo")]
	public class ClientSystemInfoController : BaseController
	{
		public ClientSystemInfoController() : base("systemInfo") { }

		private static readonly Logger log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Receives the agent system information
		/// </summary>
		/// <param name="info"></param>
		/// <returns></returns>
		[ValidateModel]
		[CheckModelForNull]
		[Route("")]
		[HttpPost]
		public Task<IHttpActionResult> SysDescription([FromBody]SystemInformation info)
		{
			// Becomes false only when this request adds the machine, so alarm clearing is skipped
			// for it.
			bool wasRegistered = true;
			try
			{
				log.Info("ClientSystemInfoController: Received system info from sender '{0}': {1}",
					info.MachineFqdn, JsonConvert.SerializeObject(info));
				info.MachineFqdn = info.MachineFqdn.ToUpper();

				var comp = DBUtils.GetComponentByFqdn(info.MachineFqdn);
				if (comp == null)
				{
					// The name joins the component type and the host part before the first dot,
					// e.g. HOST1.CORP.LOCAL gives {type}_HOST1. An FQDN without a dot is used
					// whole.
					string name = string.Format("{0}_{1}", info.ComponentType, (info.MachineFqdn.IndexOf('.') != -1 ) ? info.MachineFqdn.Substring(0, info.MachineFqdn.IndexOf('.')) : info.MachineFqdn);
					log.Info("ClientSystemInfoController: Add component {0} {1}", info.MachineFqdn, name);
					DbUtilsWrapper.AddComponent(new Model.DBObjects.SystemComponents()
					{
						fqdn = info.MachineFqdn,
						ip_address = info.IpAddresses[0],
						name = name,
						type = info.ComponentType
					});
					wasRegistered = false;
					// Reloads the topology so it includes the component just added.
					TopologyHandler.Instance.LoadComponentsFromDB();

				}

				DbUtilsWrapper.UpdateComponentInfo(info, null);
			}
			catch (Exception ex)
			{
				// Any failure becomes an error response with the exception's HResult as errcode,
				// including an empty IpAddresses list on first contact. Because that throws,
				// alarms and the event are handled only after success.
				ThrowErrorResponse(ex.HResult, String.Format("Failed to update component '{0}'. ", info.MachineFqdn) + ex.Message);
			}

			// Close all alarms relevant to this machine
			if (wasRegistered)
			{
				AlarmsHandler.Instance.ClearActiveComponentAlarms(info.MachineFqdn);
			}

			EventsHandler.Instance.SendEvent(SnmpDefs.ManEnvRestartEvent, string.Format(SnmpDefs.ManEnvRestartEventText, info.MachineFqdn), ESeverityType.Major, info.MachineFqdn);

			return Task.FromResult<IHttpActionResult>(Ok());
		}
	}
}
