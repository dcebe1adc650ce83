/*
 * Exposes REST actions under api/windowServiceStatus that read and change the Windows service
 * state on a remote agent through the ClientAgentHandler singleton. The GET looks an agent up by
 * FQDN and returns its service list. The POST forwards a change request and gets back an
 * EAlarmAgentActionRes code. In both actions, agent failure codes are mapped to an HTTP status and
 * a message, which are handed to ThrowErrorResponse. Codes with no case of their own keep the
 * ServiceUnavailable status.
 */
using MainAgent.Model.Rest;
using MainAgent.ServerLogic;
using TeamsSbaConfig.WebServer.Validation;
using NLog;
using RestModel.Model;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;

/// <summary>
/// Add commands for windows status service specific
/// </summary>
namespace MainAgent.Controllers
{
	/// <summary>
	/// Windows service status
	/// </summary>
	[RoutePrefix("api/windowServiceStatus")]
	public class AppServiceStatusController : BaseController
	{
		public AppServiceStatusController() : base("windowServiceStatus") { }
		private static readonly Logger log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Retrieves the windows services in the remote server
		/// </summary>
		/// <param name="fqdn"></param>
		/// <returns></returns>
		[Route("windowServiceStatus/{fqdn}")]
		[AllowAnonymous]
		public Task<List<ServiceStatus>> GetServicesStatus(string fqdn)
		{
			// Because of the class route prefix, the full path of this action is
			// api/windowServiceStatus/windowServiceStatus/{fqdn}.
			log.Info("AppServiceStatusController: Going to retrieve services status of agent in {0}", fqdn);
			List<ServiceStatus> servicesStatus = new List<ServiceStatus>();

			// Only AgentActionException is caught here, so any other exception type leaves the
			// method without going through ThrowErrorResponse.
			try
			{
				servicesStatus = ClientAgentHandler.Instance.GetServiceStatus(fqdn);
			}
			catch (AgentActionException ex)
			{
				// ServiceUnavailable is the fallback status for any error code that falls to the
				// default case below.
				HttpStatusCode code = HttpStatusCode.ServiceUnavailable;
				string error = string.Empty;
				switch (ex.ErrorCode)
				{
					case EAlarmAgentActionRes.AgentNotFound:
						code = HttpStatusCode.NotFound;
						error = string.Format("Agent {0} not found in the component list of the MainAgent.", fqdn);
						break;
					case EAlarmAgentActionRes.AgentRequestTimeout:
						code = HttpStatusCode.RequestTimeout;
						error = string.Format("Timeout access agent {0}.", fqdn);
						break;
					case EAlarmAgentActionRes.AgentRetrieveFailure:
						code = HttpStatusCode.InternalServerError;
						error = string.Format("Agent {0} failed to retrieve the services list.", fqdn);
						break;
					case EAlarmAgentActionRes.InvalidFormat:
						code = HttpStatusCode.InternalServerError;
						error = string.Format("Agent {0} failed to parse the agent response due to competability.", fqdn);
						break;
					default:
						error = "error unknown";
						break;
				}

				// The status chosen in the switch is passed explicitly, for example 404 NotFound
				// for AgentNotFound, together with the exception's HResult.
				ThrowErrorResponse(ex.HResult, "Failed to get agent windows services list " + error, code);


			}

			return Task.FromResult(servicesStatus);

		}
		/// <summary>
		/// Sets the status for windows service
		/// </summary>
		/// <param name="windowStatusReq"></param>
		/// <returns></returns>
		[ValidateModel]
		[CheckModelForNull]
		[Route("")]
		[HttpPost]
		[AllowAnonymous]
		public Task<IHttpActionResult> SetServicesStatus([FromBody] SetWindowStatusRequest windowStatusReq)
		{
			log.Info("AppServiceStatusController: Going to change the windows service status for {0}", windowStatusReq.AgentFQDN);

			// This is declared outside the try so that the catch below can use the status picked
			// in the switch. An exception thrown by SetWindowsServiceStatus itself keeps
			// ServiceUnavailable.
			HttpStatusCode code = HttpStatusCode.ServiceUnavailable;
			try
			{
				EAlarmAgentActionRes errorCode = ClientAgentHandler.Instance.SetWindowsServiceStatus(windowStatusReq);
				if (errorCode != EAlarmAgentActionRes.Success)
				{
					string error = string.Empty;
					switch (errorCode)
					{
						case EAlarmAgentActionRes.AgentNotFound:
							code = HttpStatusCode.NotFound;
							error = string.Format("Agent {0} not found in the component list of the MainAgent.",
								windowStatusReq.AgentFQDN);
							break;
						case EAlarmAgentActionRes.AgentRequestTimeout:
							code = HttpStatusCode.RequestTimeout;
							error = string.Format("Timeout access agent {0}.", windowStatusReq.AgentFQDN);
							break;
						case EAlarmAgentActionRes.AgentUpdateFailure:
							code = HttpStatusCode.InternalServerError;
							error = string.Format("Agent {0} failed to update the windows service status.", windowStatusReq.AgentFQDN);
							break;
						default:
							error = "error unknown";
							break;
					}
					// A non-success code is turned into an exception so that agent error codes and
					// handler exceptions both reach the same catch, where this text becomes
					// ex.Message. For example, AgentRequestTimeout yields HTTP 408 with the
					// timeout message.
					throw new Exception(error);
				}

			}
			catch (Exception ex)
			{
				ThrowErrorResponse(ex.HResult, "Failed to update window service status" + ex.Message, code);
			}

			return Task.FromResult<IHttpActionResult>(Ok());

		}
	}
}
