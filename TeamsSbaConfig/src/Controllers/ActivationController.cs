/*
 * Exposes HTTP endpoints under api/activation, each of which runs one PowerShell wrapper script
 * through helpers inherited from PowerShellController and returns that helper's typed response.
 * Every endpoint builds a parameter dictionary, picks a script name and a response shape:
 * properties, single, multi, no-result, or a with-report variant. Most POST endpoints take an
 * HtmlReportRequest whose Report value goes to the script as the "Report" parameter and is also
 * passed separately to the report helper. Endpoints that act on this machine resolve its host name
 * through GetMyFqdn on every call. Database test/install/uninstall and service start/stop share
 * small private or inherited helpers, so their parameter sets stay identical across database types
 * and services.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using NLog;
using TeamsSbaConfig.Model.Requests;
using TeamsSbaConfig.Model.Responses;
using TeamsSbaConfig.PowerShellHosting;

namespace TeamsSbaConfig.Controllers
{
	[RoutePrefixAttribute("api/activation")]
	public class ActivationController : PowerShellController
	{

		#region Private Variables

		private static Logger log = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Chosen by InstallUninstallDatabase from its install flag.
		/// </summary>
		private const string c_InstallScript   = @".\Install-CsDatabase-Wrapper.ps1";
		private const string c_UninstallScript = @".\Uninstall-CsDatabase-Wrapper.ps1";

		/// <summary>
		/// Resolves "localhost" through DNS and returns the resulting entry's HostName, throwing
		/// InvalidOperationException when none comes back; TestDatabase, GetLocalComputerTopology
		/// and GetReplicationStatus call it on each request, so a resolution failure fails those
		/// requests.
		/// </summary>
		private static string GetMyFqdn()
		{
			var hostEntry = System.Net.Dns.GetHostEntry("localhost");
			if (hostEntry == null || string.IsNullOrEmpty(hostEntry.HostName))
			{
				throw new InvalidOperationException("Error getting my FQDN");
			}

			return hostEntry.HostName;
		}

		#endregion Private Variables

		// -------------------------Public Methods------------------------------
		#region Public Methods

		public ActivationController(PowerShellHostSettings settings) : base(settings)
		{
		}

		[Route("managementConnection")]
		public Task<ScriptResponseProperties> GetManagementConnection()   
		{
			// The script runs with a null parameter dictionary and no request body is read.
			return GetScriptResponseProperties(".\\Get-CSManagementConnection-wrapper.ps1", null);
		}

		[HttpPost, Route("database/lyss/test")]
		public Task<ScriptMultiResponseWithReport<TestDatabaseResponse>> TestLysslDatabase(HtmlReportRequest reportReq)
		{
			// Each database type is paired with a fixed SQL instance name: "lyss" with "lynclocal"
			// here, "registrar" with "rtclocal" in TestRegistrarlDatabase.
			return TestDatabase(@"lyss", @"lynclocal", reportReq);
		}

		[HttpPost, Route("database/lyss/install")]
		public Task<ScriptResponseWithReport> InstallLysslDatabase(HtmlReportRequest reportReq)
		{
			return InstallUninstallDatabase(@"lyss", true, reportReq);
		}

		[HttpPost, Route("database/lyss/uninstall")]
		public Task<ScriptResponseWithReport> UninstallLysslDatabase(HtmlReportRequest reportReq)
		{
			return InstallUninstallDatabase(@"lyss", false, reportReq);
		}

		[HttpPost, Route("database/registrar/test")]
		public Task<ScriptMultiResponseWithReport<TestDatabaseResponse>> TestRegistrarlDatabase(HtmlReportRequest reportReq)
		{
			return TestDatabase(@"registrar", "rtclocal", reportReq);
		}

		[HttpPost, Route("database/registrar/install")]
		public Task<ScriptResponseWithReport> InstallRegistrarlDatabase(HtmlReportRequest reportReq)
		{
			return InstallUninstallDatabase(@"registrar", true, reportReq);
		}

		[HttpPost, Route("database/registrar/uninstall")]
		public Task<ScriptResponseWithReport> UninstallRegistrarDatabase(HtmlReportRequest reportReq)
		{
			return InstallUninstallDatabase(@"registrar", false, reportReq);
		}

		/// <summary>
		/// Always targets this machine's SQL server by passing the local FQDN as SqlServerFqdn, so
		/// only the database type and instance name vary between callers.
		/// </summary>
		private Task<ScriptMultiResponseWithReport<TestDatabaseResponse>> TestDatabase(string databaseType, string sqlInstanceName, HtmlReportRequest reportReq)
		{
			string myFqdn = GetMyFqdn();
			var parameters = new Dictionary<string, object>();
			parameters.Add("DatabaseType", databaseType);
			parameters.Add("SqlServerFqdn", myFqdn);
			parameters.Add("SqlInstanceName", sqlInstanceName);
			parameters.Add("Verbose", true);
			// reportReq is dereferenced here, so a request without a body fails with a
			// NullReferenceException before the script runs.
			parameters.Add("Report", reportReq.Report);

			return GetScriptMultiResponseWithReport<TestDatabaseResponse>(@"Test-CsDatabase-Wrapper.ps1", reportReq.Report, parameters);
		}

		[HttpGet, Route("topology/test")]
		async public Task<ScriptSingleResponse<ComputerTopologyResponse>> GetLocalComputerTopology()
		{
			// The Filter parameter limits the computer lookup to this machine's own FQDN.
			var ps = ".\\Get-CsComputer-Wrapper.ps1";

			string myFqdn = GetMyFqdn();

			var parameters = new Dictionary<string, object>();
			parameters.Add("Filter", myFqdn);
			var res = await this.GetScriptSingleResponse<ComputerTopologyResponse>(ps, parameters);

			// The HttpResponseException makes Web API send the 501 error with the FQDN in its
			// message in place of res, so this endpoint never returns a response whose Result is
			// null.
			if (res.Result == null)
			{
				// Local computer not found
				throw new HttpResponseException(
					Request.CreateErrorResponse(HttpStatusCode.NotImplemented, string.Format("Local computer '{0}' not found in topology", myFqdn))
				);
			}
			return res;
		}

		/// <summary>
		/// Unlike TestDatabase, this sends no server FQDN or instance name: only the database type,
		/// Verbose, Report and Confirm.
		/// </summary>
		private Task<ScriptResponseWithReport> InstallUninstallDatabase(string databaseType, bool install, HtmlReportRequest reportReq)
		{

			var parameters = new Dictionary<string, object>();
			parameters.Add("DatabaseType", databaseType);
			parameters.Add("Verbose", true);
			parameters.Add("Report", reportReq.Report );
			// Confirm=false is the standard PowerShell switch value that suppresses confirmation
			// prompts, which an unattended HTTP request could not answer.
			parameters.Add("Confirm", false);


			// For example, InstallRegistrarlDatabase passes install=true and gets c_InstallScript;
			// UninstallRegistrarDatabase passes false and gets c_UninstallScript.
			string script = install ? c_InstallScript : c_UninstallScript;

			return GetScriptResponseWithReport(script, reportReq.Report, parameters);
		}

		[HttpPost, Route("topology")]
		public Task<ScriptResponseProperties> ExportImportConfiguration()
		{
			// A POST without a body; the script gets a null parameter dictionary, as in
			// GetManagementConnection.
			return GetScriptResponseProperties(@".\Export-Import-CSConfiguration-Wrapper.ps1", null);
		}

		/// <summary>
		/// This endpoint and the enable-replica, test-computer and enable-computer endpoints below
		/// send the same two parameters, Verbose and Report, and differ only in the script they
		/// run.
		/// </summary>
		[HttpPost, Route("replica/test")]
		public Task<ScriptResponseWithReport> TestCsReplica(HtmlReportRequest reportReq)
		{
			var parameters = new Dictionary<string, object>();
			parameters.Add("Verbose", true);
			parameters.Add("Report", reportReq.Report);

			return GetScriptResponseWithReport(".\\Test-CsReplica-Wrapper.ps1", 
				reportReq.Report, parameters);
		}

		[HttpPost, Route("replica/enable")]
		public Task<ScriptResponseWithReport> EnableCsReplica(HtmlReportRequest reportReq)
		{
			var parameters = new Dictionary<string, object>();
			parameters.Add("Verbose", true);
			parameters.Add("Report", reportReq.Report);

			return GetScriptResponseWithReport(".\\Enable-CSReplica-Wrapper.ps1", 
				reportReq.Report, parameters);
		}

		[HttpPost, Route("computer/test")]
		public Task<ScriptResponseWithReport> TestCsComputer(HtmlReportRequest reportReq)
		{
			var parameters = new Dictionary<string, object>();
			parameters.Add("Verbose", true);
			parameters.Add("Report", reportReq.Report);

			return GetScriptResponseWithReport(".\\Test-CsComputer-Wrapper.ps1", 
				reportReq.Report, parameters);
		}

		[HttpPost, Route("computer/enable")]
		public Task<ScriptResponseWithReport> EnableCsComputer(HtmlReportRequest reportReq)
		{
			var parameters = new Dictionary<string, object>();
			parameters.Add("Verbose", true);
			parameters.Add("Report", reportReq.Report);

			return GetScriptResponseWithReport(".\\Enable-CSComputer-Wrapper.ps1", 
				reportReq.Report, parameters);
		}

		[HttpPost, Route("service")]
		public Task<ScriptMultiResponseWithReport<CsWindowsServiceResponse>> GetAllSbaServicesStatus(HtmlReportRequest reportReq)
		{
			var parameters = new Dictionary<string, object>();
			parameters.Add("Verbose", true);
			parameters.Add("Report", reportReq.Report);

			// Uses the multi-result helper, so the response carries one CsWindowsServiceResponse
			// entry per item the script returns.
			return GetScriptMultiResponseWithReport<CsWindowsServiceResponse>("Get-CsWindowsService-Wrapper.ps1", 
				reportReq.Report, parameters);
		}

		[HttpPost, Route("service/{name}")]
		public Task<ScriptSingleResponseWithReport<CsWindowsServiceResponse>> GetSbaServiceStatus(HtmlReportRequest reportReq, string name)
		{
			var parameters = new Dictionary<string, object>();
			parameters.Add("Verbose", true);
			parameters.Add("Report",  reportReq.Report);

			// Same script and parameters as GetAllSbaServicesStatus, but read through the
			// single-result helper.
			return GetScriptSingleResponseWithReport<CsWindowsServiceResponse>("Get-CsWindowsService-Wrapper.ps1", 
				reportReq.Report, parameters);
		}

		[HttpPost, Route("service/start")]
		public Task<ScriptResponseNoResultWithReport> StartAllSbaServices(StartSbaServiceRequest startReq)
		{
			var parameters = new Dictionary<string, object>();
			// The request's fields are mapped into parameters before Verbose is added; because
			// Dictionary.Add throws ArgumentException on a duplicate key, a mapped "Verbose" entry
			// would make the next line fail.
			PowerShellHost.MapRequestToPsParams(startReq, parameters);
			parameters.Add("Verbose", true);

			return GetScriptResponseNoResultWithReport("Start-CsWindowsService-Wrapper.ps1", 
				startReq.Report, parameters);
		}

		[HttpPost, Route("service/{name}/start")]
		public Task<ScriptResponseNoResultWithReport> StartSbaService(StartSbaServiceRequest startReq, string name)
		{
			var parameters = new Dictionary<string, object>();
			PowerShellHost.MapRequestToPsParams(startReq, parameters);
			parameters.Add("Verbose", true);

			return GetScriptResponseNoResultWithReport("Start-CsWindowsService-Wrapper.ps1", 
				startReq.Report, parameters);
		}

		[HttpPost, Route("service/stop")]
		public Task<ScriptResponseNoResultWithReport> StopAllSbaServices(StopSbaServiceRequest stopReq)
		{
			var parameters = new Dictionary<string, object>();
			PowerShellHost.MapRequestToPsParams(stopReq, parameters);
			parameters.Add("Verbose", true);

			// The stop endpoints mirror the start endpoints, mapping StopSbaServiceRequest the
			// same way and taking the report flag from the request.
			return GetScriptResponseNoResultWithReport("Stop-CsWindowsService-Wrapper.ps1", 
				stopReq.Report, parameters);
		}

		[HttpPost, Route("service/{name}/stop")]
		public Task<ScriptResponseNoResultWithReport> StopSbaService(StopSbaServiceRequest stopReq, string name)
		{
			var parameters = new Dictionary<string, object>();
			PowerShellHost.MapRequestToPsParams(stopReq, parameters);
			parameters.Add("Verbose", true);

			return GetScriptResponseNoResultWithReport("Stop-CsWindowsService-Wrapper.ps1", 
				stopReq.Report, parameters);
		}

		[HttpGet, Route("replication")]
		public Task<ScriptSingleResponse<ReplicaStateResponse>> GetReplicationStatus()
		{
			string myFqdn = GetMyFqdn();

			var parameters = new Dictionary<string, object>();
			parameters.Add("Verbose", true);
			// Passing the local FQDN as ReplicaFqdn limits the reported replication status to this
			// machine's replica.
			parameters.Add("ReplicaFqdn", myFqdn);

			return GetScriptSingleResponse<ReplicaStateResponse>("Get-CsManagementStoreReplicationStatus-Wrapper.ps1", parameters);
		}

		#endregion
	}
}
