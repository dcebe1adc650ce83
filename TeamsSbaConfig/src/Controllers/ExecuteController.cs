using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using TeamsSbaConfig.Model.Requests;
using TeamsSbaConfig.Model.Responses;
using TeamsSbaConfig.NativeWin32;
using TeamsSbaConfig.PowerShellHosting;
using TeamsSbaConfig.Util;

namespace TeamsSbaConfig.Controllers
{
    /// <summary>
    /// Base of the controllers that start setup programs (batch files, msiexec) as the console user.
    /// A started program is tracked by its ProcessKey; its status, with the exit code once it has
    /// exited, is read at api/execute/{processKey}.
    /// </summary>
    [RoutePrefix("api/execute")]
    public class ExecuteController : ApiController
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private const string c_msiexecCommand = "msiexec";

        private readonly ProcessTracker _processTracker;

        public ExecuteController(ProcessTracker processTracker)
        {
            _processTracker = processTracker;
        }

        [Route("{processKey}")]
        public Task<ProcessStatusResponse> GetProcessStatus(string processKey)
        {
            try
            {
                return Task.FromResult(_processTracker.GetEntry(processKey).ProcessStatusResponse);
            }
            catch (KeyNotFoundException)
            {
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, $"Process '{processKey}' not found"));
            }
        }

        /// <summary>
        /// Programs are started in the console user's session by the service only.
        /// </summary>
        /// <exception cref="InvalidOperationException">This process is not the running service.</exception>
        public static void VerifyRunningAsService()
        {
            if (!Application.IsRunningAsService)
            {
                throw new InvalidOperationException("Not running as a service: programs are started as the console user by the service only");
            }
        }

        /// <summary>
        /// The batch files stand beside the scripts.
        /// </summary>
        /// <exception cref="FileNotFoundException">There is no such batch file.</exception>
        protected string BuildAndVerifyBatchFilePath(string batchFileName)
        {
            string batchFile = Path.Combine(PowerShellHost.ScriptsDirPath, batchFileName);
            if (!File.Exists(batchFile))
            {
                throw new FileNotFoundException($"Batch file '{batchFile}' not found", batchFile);
            }
            return batchFile;
        }

        protected Task<ProcessStatusResponse> StartBat(string batchFile, string arguments = null)
        {
            log.Info("Starting batch file '{0}' with arguments '{1}'", batchFile, arguments);
            return Task.FromResult(Start(batchFile, arguments ?? string.Empty).ProcessStatusResponse);
        }

        /// <summary>
        /// Installs (or, with Uninstall, removes) the package quietly, logging to InstallLog when
        /// given. An installed package is installed again only with Force.
        /// </summary>
        protected Task<MsiInstallProcessStatusResponse> StartMsi(MsiInstallRequest req)
        {
            VerifyRunningAsService();

            string args;
            if (req.Uninstall)
            {
                args = $@"/x ""{req.MsiFullPath}"" /qn";
            }
            else
            {
                if (GetDeploymentStatus(req.MsiFullPath).IsDeployed && !req.Force)
                {
                    throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotAcceptable,
                        $"'{req.MsiFullPath}' is already installed and 'force' flag is not set"));
                }
                args = $@"/i ""{req.MsiFullPath}"" /qn" + (req.Force ? " REINSTALL=ALL REINSTALLMODE=vomus" : string.Empty);
            }
            if (req.InstallLog != null)
            {
                args += $@" /l*v ""{req.InstallLog}""";
            }
            if (!string.IsNullOrEmpty(req.MsiExecExtraArgs))
            {
                args += " " + req.MsiExecExtraArgs;
            }

            log.Info("Running '{0} {1}'", c_msiexecCommand, args);
            ProcessStatusResponse status = Start(c_msiexecCommand, args).ProcessStatusResponse;
            return Task.FromResult(new MsiInstallProcessStatusResponse
            {
                ProcessKey = status.ProcessKey,
                ProcessId = status.ProcessId,
                StartTime = status.StartTime,
                MsiFullPath = req.MsiFullPath,
                InstallLog = req.InstallLog
            });
        }

        /// <summary>
        /// Deployed when a product of the package's upgrade code is installed in the package's
        /// version or a later one.
        /// </summary>
        protected MsiProductDeploymentResponse GetDeploymentStatus(string msiFullPath)
        {
            ProductBasicProperties msiProperties, installedProperties;
            bool installed = MsiHelper.IsMsiInstalled(msiFullPath, out msiProperties, out installedProperties);

            return new MsiProductDeploymentResponse
            {
                IsDeployed = installed && installedProperties.ProductVersion >= msiProperties.ProductVersion,
                ProductName = msiProperties.ProductName,
                MsiVersion = msiProperties.ProductVersion.ToString(),
                InstalledVersion = installed ? installedProperties.ProductVersion.ToString() : null
            };
        }

        /// <summary>
        /// Starts the program as the console user and tracks it; its status is completed when it exits.
        /// </summary>
        private ProcessWrapper Start(string fileName, string arguments)
        {
            ProcessWrapper process = CreateProcessAsUserMethods.StartProcessAsCurrentUser(fileName, arguments);
            _processTracker.AddEntry(process);
            _ = process.WaitForExit();
            return process;
        }
    }
}
