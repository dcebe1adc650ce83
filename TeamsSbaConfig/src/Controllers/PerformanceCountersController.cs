/*
 * Exposes HTTP POST endpoints under api/perfcount that sample performance counters by running
 * PowerShell scripts through the PowerShellController base. Each action builds a named-argument
 * dictionary from the request, which always holds the sample interval plus Verbose and ErrorAction
 * settings. It hands that dictionary, with a relative script path, to GetScriptMultiResponse and
 * returns that task unchanged. Only the custom route forwards a caller-chosen counter list; the
 * other three run fixed-purpose scripts with the interval alone.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using Newtonsoft.Json;
using NLog;
using System.DirectoryServices.AccountManagement;
using System.Net.Http;
using System.ServiceProcess;
using TeamsSbaConfig.Common;
using TeamsSbaConfig.Model.Requests;
using TeamsSbaConfig.Model.Responses;
using TeamsSbaConfig.PowerShellHosting;
using TeamsSbaConfig.Util;
using TeamsSbaConfig.NativeWin32;

namespace TeamsSbaConfig.Controllers
{
	[RoutePrefix("api/perfcount")]
	public class PerformanceCountersController : PowerShellController
	{
		public PerformanceCountersController(PowerShellHostSettings settings) : base(settings)
		{
		}

		[HttpPost]
		[Route("custom")]
		public Task<ScriptMultiResponse<PerformanceCounterResponse>> GetPerfCounters(PerformanceCountersRequest req)
		{
			// Keys are the script's parameter names, and ErrorAction set to Ignore is the
			// PowerShell common-parameter value that discards non-terminating errors rather than
			// reporting them.
			Dictionary<string, object> args = new Dictionary<string, object>();
			args.Add("SampleInterval", req.SampleInterval);
			// Counter is passed through as received, so whatever counter paths the caller lists
			// reach the wrapper script unchanged.
			args.Add("Counter", req.Counter);
			args.Add("Verbose", true);
			args.Add("ErrorAction", "Ignore");

			return GetScriptMultiResponse<PerformanceCounterResponse>(@".\Get-Counter-Wrapper.ps1", args);
		}

		[HttpPost]
		[Route("khi")]
		public Task<ScriptMultiResponse<PerformanceCounterResponse>> GetKhiCounters(PerformanceCountersIntervalRequest req)
		{
			// Same argument set as the custom route minus Counter, so the script path alone
			// decides which counters are read.
			Dictionary<string, object> args = new Dictionary<string, object>();
			args.Add("SampleInterval", req.SampleInterval);
			args.Add("Verbose", true);
			args.Add("ErrorAction", "Ignore");

			return GetScriptMultiResponse<PerformanceCounterResponse>(@".\GetKeyHealthIndications-Wrapper.ps1", args);
		}

		[HttpPost]
		[Route("mediation/calls")]
		public Task<ScriptMultiResponse<PerformanceCounterResponse>> GetMediationServerCallCounters(PerformanceCountersIntervalRequest req)
		{
			Dictionary<string, object> args = new Dictionary<string, object>();
			args.Add("SampleInterval", req.SampleInterval);
			args.Add("Verbose", true);
			args.Add("ErrorAction", "Ignore");

			return GetScriptMultiResponse<PerformanceCounterResponse>(@".\Get-MediationServerCallCounters.ps1", args);
		}

		[HttpPost]
		[Route("registration/users")]
		public Task<ScriptMultiResponse<PerformanceCounterResponse>> GetUserRegistrationCounters(PerformanceCountersIntervalRequest req)
		{
			Dictionary<string, object> args = new Dictionary<string, object>();
			args.Add("SampleInterval", req.SampleInterval);
			args.Add("Verbose", true);
			args.Add("ErrorAction", "Ignore");

			return GetScriptMultiResponse<PerformanceCounterResponse>(@".\Get-UserRegistrationCounters.ps1", args);
		}
	}
}
