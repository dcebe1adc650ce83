/*
 * Drives installation and status checks for the local SQL Server instances and the server MSI
 * packages under api/sbaSetup. GET routes report whether a SQL instance exists and is running, or
 * read an MSI product's deployment status. POST routes launch batch files or msiexec through the
 * ExecuteController base, which receives a ProcessTracker. Installer locations come from the
 * configured sources folder, resolved once when the class is first used. SQL setup first inspects
 * and possibly starts an existing instance before deciding whether to run its batch file, and MSI
 * requests are validated before anything is started.
 */
using NLog;
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Deployment.WindowsInstaller;
using TeamsSbaConfig.Common;
using TeamsSbaConfig.Config;
using TeamsSbaConfig.NativeWin32;
using TeamsSbaConfig.Model.Requests;
using TeamsSbaConfig.Model.Responses;
using TeamsSbaConfig.Util;

namespace TeamsSbaConfig.Controllers
{
	[RoutePrefix("api/sbaSetup")]
	public class SbaSetupCommandController : ExecuteController
	{
		public const string RtcLocalDbInstanceName = "RTCLOCAL";
		public const string LyncLocalDbInstanceName = "LYNCLOCAL";

		/// <summary>
		/// Static readonly, so AppConfig is read once at type initialization, and a configuration
		/// change after that is not seen by this controller.
		/// </summary>
		public static readonly string MsiSourceDir = Path.Combine(AppConfig.Instance.SystemConfig.sourcesFolder, "Setup");

		public static readonly string SqlSetupExe = Path.Combine(AppConfig.Instance.SystemConfig.sourcesFolder, "SQLEXPR_x64.EXE");

		public const string OcsCoreMsi = "ocscore.msi";
		public const string ServerMsi = "Server.msi";
		public const string UcmaRuntimeMsi = "UcmaRuntime.msi";
		public const string MediationserverMsi = "mediationserver.msi";
		public const string Skype4bCu = "SkypeServerUpdateInstaller.exe";

		public SbaSetupCommandController(ProcessTracker processTracker) : base(processTracker) { }

		private static readonly Logger log = LogManager.GetCurrentClassLogger();

		[Route("SqlLogDir")]
		public Task<string> GetSqlInstallLogDir()
		{
			// Reads the version resource of the SQL Express installer itself, so the log path
			// follows whichever installer sits in the sources folder.
			FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(SqlSetupExe);
			log.Info("'{0}' product version number is: '{1}'", SqlSetupExe, fileVersionInfo.ProductVersion);

			var majorVersion = fileVersionInfo.ProductMajorPart;

			// The folder name is the major version followed by a zero: a major part of 13 gives
			// ...\130\Setup Bootstrap\Log. No check is made that the directory exists.
			return Task.FromResult<string>(String.Format(@"C:\Program Files\Microsoft SQL Server\{0}0\Setup Bootstrap\Log", majorVersion)); // 13 = SQL 2016, 12 = SQL 2014			
		}

		[Route("RtcLocalDb")]
		public Task<SqlInstanceResponse> GetRtcLocalDbDeployStatus()
		{
			// A missing or stopped instance surfaces as an HttpResponseException thrown from the
			// verify helpers rather than as a faulted task.
			return Task.FromResult<SqlInstanceResponse>(VerifySqlInstanceInstalledAndRunning(RtcLocalDbInstanceName));
		}

		[HttpPost]
		[Route("RtcLocalDb")]
		public Task<ProcessStatusResponse> SetupRtcLocalDb(bool force = false)
		{
			// force skips the existing-instance check; InstallSqlInstance holds the full decision.
			return InstallSqlInstance(RtcLocalDbInstanceName, "RtcLocalDbSetup.bat", force);
		}

		[Route("LyncLocalDb")]
		public Task<SqlInstanceResponse> GetLyncLocalDbDeployStatus()
		{
			return Task.FromResult<SqlInstanceResponse>(VerifySqlInstanceInstalledAndRunning(LyncLocalDbInstanceName));
		}

		[HttpPost]
		[Route("LyncLocalDb")]
		public Task<ProcessStatusResponse> SetupLyncLocalDb(bool force = false)
		{
			return InstallSqlInstance(LyncLocalDbInstanceName, "LyncLocalDbSetup.bat", force);
		}

		[Route("ocsCore")]
		public Task<MsiProductDeploymentResponse> GetOcsCoreDeployStatus()
		{
			return Task.FromResult(GetDeploymentStatus(Path.Combine(MsiSourceDir, OcsCoreMsi)));
		}


		[HttpPost]
		[Route("ocsCore/install")]
		public Task<MsiInstallProcessStatusResponse> InstallOcsCore(MsiKnownInstallRequest req)
		{
			// Install passes an ADDLOCAL property selecting features, while the uninstall routes
			// pass no extra arguments and always send force as false.
			return InstallServerComponentInternal(OcsCoreMsi, "ADDLOCAL=ALL", false, req.Force, req.InstallLog);
		}

		[HttpPost]
		[Route("ocsCore/uninstall")]
		public Task<MsiInstallProcessStatusResponse> UnInstallOcsCore(MsiKnownInstallRequest req)
		{
			return InstallServerComponentInternal(OcsCoreMsi, null, true, false, req.InstallLog);
		}

		[Route("server")]
		public Task<MsiProductDeploymentResponse> GetServerDeployStatus()
		{
			return Task.FromResult(GetDeploymentStatus(Path.Combine(MsiSourceDir, ServerMsi)));
		}

		[HttpPost]
		[Route("server/install")]
		public Task<MsiInstallProcessStatusResponse> InstallServer(MsiKnownInstallRequest req)
		{
			return InstallServerComponentInternal(ServerMsi, "ADDLOCAL=Feature_Server", false, req.Force, req.InstallLog);
		}

		[HttpPost]
		[Route("server/uninstall")]
		public Task<MsiInstallProcessStatusResponse> UnInstallServer(MsiKnownInstallRequest req)
		{
			return InstallServerComponentInternal(ServerMsi, null, true, false, req.InstallLog);
		}

		[Route("mediationServer")]
		public Task<MsiProductDeploymentResponse> GetMediationServerDeployStatus()
		{
			return Task.FromResult(GetDeploymentStatus(Path.Combine(MsiSourceDir, MediationserverMsi)));
		}

		[HttpPost]
		[Route("mediationServer/install")]
		public Task<MsiInstallProcessStatusResponse> InstallMediationServer(MsiKnownInstallRequest req)
		{
			return InstallServerComponentInternal(MediationserverMsi, "ADDLOCAL=Feature_MediationServer", false, req.Force, req.InstallLog);
		}

		[HttpPost]
		[Route("mediationServer/uninstall")]
		public Task<MsiInstallProcessStatusResponse> UnInstallMediationServer(MsiKnownInstallRequest req)
		{
			return InstallServerComponentInternal(MediationserverMsi, null, true, false, req.InstallLog);
		}

		[Route("ucma")]
		public Task<MsiProductDeploymentResponse> GetUcmaDeployStatus()
		{
			return Task.FromResult(GetDeploymentStatus(Path.Combine(MsiSourceDir, UcmaRuntimeMsi)));
		}

		[HttpPost]
		[Route("test")]
		public Task<ProcessStatusResponse> TestBat()
		{
			VerifyRunningAsService();

			string batchFile = BuildAndVerifyBatchFilePath("Test.bat");

			// The doubled quotes in the verbatim string become literal quotes, so the property
			// value with spaces reaches the command line quoted.
			return StartBat(batchFile, @"/a /b prop=""name and spaces""");
		}

		private SqlInstanceResponse VerifySqlInstanceInstalled(string sqlInstanceName)
		{
			// string.Equals here is an ordinal, case-sensitive comparison, so the instance name
			// must match exactly, and the first match wins if several share a name.
			SqlInstanceResponse sqlInstance = SqlInstancesController.EnumerateSQLInstances().FirstOrDefault(i => i.Name.Equals(sqlInstanceName));

			if (sqlInstance == null)
			{
				// 501 NotImplemented signals a missing instance; InstallSqlInstance treats any
				// exception from this method as not installed.
				throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotImplemented, String.Format(@"'{0}' instance not found", sqlInstanceName)));
			}

			return sqlInstance;
		}

		private void VerifySqlInstanceRunning(SqlInstanceResponse sqlInstanceResponse)
		{
			// Compares against the enum name text, so the status string must be exactly Running,
			// and states such as StartPending fail the check with 503.
			if (sqlInstanceResponse.ServiceStatus != ServiceControllerStatus.Running.ToString())
			{
				throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.ServiceUnavailable, String.Format("'{0}' service status is '{1}'", sqlInstanceResponse.Name, sqlInstanceResponse.ServiceStatus)));
			}
		}

		private SqlInstanceResponse VerifySqlInstanceInstalledAndRunning(string sqlInstanceName)
		{
			SqlInstanceResponse sqlInstance = VerifySqlInstanceInstalled(sqlInstanceName);
			VerifySqlInstanceRunning(sqlInstance);

			return sqlInstance;
		}

		private Task<ProcessStatusResponse> InstallSqlInstance(string sqlInstanceName, string batchFileName, bool force)
		{
			// Checked before any instance inspection or service start, for both the force and
			// non-force paths.
			ExecuteController.VerifyRunningAsService();

			bool needToInstall = false;

			if (!force)
			{
				SqlInstanceResponse sqlInstance = null;

				try
				{
					// When the lookup succeeds needToInstall becomes true, which leads to the 406
					// response at the end; when it throws, the flag stays false and the batch file
					// runs.
					sqlInstance = VerifySqlInstanceInstalled(sqlInstanceName);
					needToInstall = true;
				}
				catch (Exception e)
				{
					log.Info(e, "SQL instance '{0}' not installed", sqlInstanceName);
					// sql instance is not installed - keep default needToInstall = false
				}

				if (sqlInstance != null)
				{
					bool sqlInstanceRunning = false;

					try
					{
						VerifySqlInstanceRunning(sqlInstance);
						sqlInstanceRunning = true;
					}
					catch (Exception e)
					{
						log.Warn(e, "SQL instance '{0}' installed but not running. Trying to start...", sqlInstanceName);

						// sql instance is not running
					}

					if (!sqlInstanceRunning)
					{
						log.Info("Trying to start SQL instance '{0}' service...", sqlInstanceName);
						// Start only requests the service start and returns without waiting for
						// Running; the instance is still reported as already installed afterwards.
						using (ServiceController sc = new ServiceController(sqlInstance.ServiceName))
						{
							sc.Start();
						}
					}
				}
			}
			else
			{
				log.Warn("Forcing install of '{0}'", sqlInstanceName);
			}

			// Reached with false when force is set or the instance was not found, in which case
			// the batch file runs and its process status is returned.
			if (!needToInstall)
			{
				string batchFile = BuildAndVerifyBatchFilePath(batchFileName);

				return StartBat(batchFile);
			}

			// 406 NotAcceptable means the instance exists and force was not set, even if its
			// service was just started above.
			throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotAcceptable, String.Format("'{0}' SQL instance is already installed and 'force' flag is not set", sqlInstanceName)));
		}

		private Task<MsiInstallProcessStatusResponse> InstallServerComponentInternal(string msiFile, string msiExecExtraArgs, bool uninstall, bool force, string installLog)
		{
			// An empty installLog is turned into null before the request is built, so an empty
			// value and a missing one reach validation alike.
			var req = new MsiInstallRequest()
			{
				MsiFullPath = Path.Combine(MsiSourceDir, msiFile),
				Uninstall = uninstall,
				Force = force,
				MsiExecExtraArgs = msiExecExtraArgs,
				InstallLog = installLog == "" ? null : installLog
			};

			// Validate runs the data-annotation rules of MsiInstallRequest into ModelState; any
			// failure returns 400 with the model errors and no msiexec process starts.
			Validate(req);
			if (!ModelState.IsValid)
				throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, ModelState));

			return StartMsi(req);
		}
	}
}
