using MainAgent.Model.Rest;
using MainAgent.ServerLogic;
using NLog;
using System.Threading.Tasks;
using System.Web.Http;
using TeamsSbaConfig.WebServer.Validation;

namespace MainAgent.Controllers
{
	[RoutePrefix("api/ovocConnector")]
	public class AppOvocConnectorController : BaseController
	{
		private static readonly Logger log = LogManager.GetCurrentClassLogger();

		public AppOvocConnectorController() : base("ovocConnector") { }

		/// <summary>
		/// The OVOC connector tells the address the public OVOC assigned to its tunnel
		/// </summary>
		[ValidateModel]
		[CheckModelForNull]
		[Route("assignedIp")]
		[HttpPost]
		[AllowAnonymous]
		public Task<IHttpActionResult> SetAssignedIp([FromBody] OvocControllerIp ipSettings)
		{
			log.Info("AppOvocConnectorController: Received assigned IP {0}", ipSettings.IpAddress);
			OvocConnectorHandler.Instance.HandleAssignedIp(ipSettings);
			return Task.FromResult<IHttpActionResult>(Ok());
		}
	}
}
