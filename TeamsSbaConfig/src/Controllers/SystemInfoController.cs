/*
 * Serves system and version information, mostly by running PowerShell scripts through the
 * PowerShellController base. GetVersionInfo gathers four independent version strings (the file
 * version of a service executable, an installer version from the registry, one returned by a
 * script, and this assembly's own version), and any that fails falls back to Unknown with a log
 * entry. GetSystemType reads a server version from an MSI file, or from script output when the
 * file is absent, and maps its major version to SbaSystemType. The remaining endpoints report the
 * authenticated user, a network adapter mapping chosen by license edition, and WMI data from a
 * wrapper script. Authorization is required except where AllowAnonymous is set.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Win32;
using NLog;
using TeamsSbaConfig.License;
using TeamsSbaConfig.Model.Responses;
using TeamsSbaConfig.PowerShellHosting;
using TeamsSbaConfig.Util;

namespace TeamsSbaConfig.Controllers
{
    /// <summary>
    /// System information: see: https://code.msdn.microsoft.com/site/view/file/138434/1/NetworkInterfaceProcessing_Workflow.zip
    /// </summary>
    [RoutePrefix("api/sysinfo")]
    [Authorize]
    public class SystemInfoController : PowerShellController
    {
        /// <summary>
        /// Receives the Info-level entries for each failed version probe and the warnings from
        /// system type detection.
        /// </summary>
        static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Group 1 captures the digits after the first '(' together with their dot: output
        /// containing (6.0.1) gives 6., which matches the StartsWith checks in GetSystemType.
        /// </summary>
        static readonly Regex s_VersionRegex = new Regex(@"\((\d+\.)", RegexOptions.Compiled);
        /// <summary>
        /// The executable whose file version is reported as SbaServiceVersion.
        /// </summary>
        static string s_serviceFileName = @"C:\Program Files\Microsoft\Microsoft SBA\Microsoft.Teams.SBA.exe";

        /// <summary>
        /// An uninstall entry under the 32-bit registry view (WOW6432Node); its DisplayVersion
        /// value is reported as MainSbaVersion.
        /// </summary>
        static string s_regUninstallKeyName = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{5403EA0F-15D6-4B12-A07D-B8093BD44D64}_is1";
        static string s_regDisplayVersion = @"DisplayVersion";

        public SystemInfoController(PowerShellHostSettings settings) : base(settings)
        {
        }

        /// <summary>
        /// Gets the local system information.
        /// </summary>
        /// <returns></returns>
        [Route("")]
        [AllowAnonymous]
        public Task<ScriptSingleResponse<SystemInfoResponse>> GetSysInfo()
        {
            // Anonymous like the version endpoints; the script result is bound to a single
            // SystemInfoResponse.
            return GetScriptSingleResponse<SystemInfoResponse>(@".\Get-SysInfo-Wrapper.ps1");
        }

        /// <summary>
        /// Gets the version information for SBA Config and SBA Service
        /// </summary>
        /// <returns></returns>
        [Route("version")]
        [AllowAnonymous]
        public Task<VersionInfoResponse> GetVersionInfo()
        {
            var sba_service_version = "Unknown";
            try
            {
                // Throws when the file is missing, which the catch below turns into Unknown.
                FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(s_serviceFileName);
                sba_service_version = myFileVersionInfo.FileVersion;
            }
            catch (Exception ex)
            {
                log.Info("SystemInfoController: GetVersionInfo get SBA version from {0} err: {1}", s_serviceFileName, ex.Message);
            }

            var installer_version = "Unknown";
            try
            {
                // OpenSubKey returns null when the key is absent, so the chained call throws; the
                // catch leaves the value as Unknown.
                installer_version = Registry.LocalMachine.OpenSubKey(s_regUninstallKeyName).GetValue(s_regDisplayVersion).ToString();
            }
            catch (Exception ex)
            {
                log.Info("SystemInfoController: GetVersionInfo get SBA version from {0} err: {1}", s_regUninstallKeyName, ex.Message);
            }

            var ms_teams_version = "Unknown";
            try
            {
                // Result blocks the request thread until the script finishes, and First throws
                // when the script returns no objects; both cases fall into the catch.
                var task_properties = GetScriptResponseProperties(@".\Get-MicrosoftTeamsVersion.ps1");
                var result_properties = task_properties.Result.ResultProperties.First();
                object value_obj = "";
                // A missing Version property keeps Unknown, and a value that is not a string fails
                // the cast and is caught.
                if (result_properties.TryGetValue("Version", out value_obj))
                {
                    ms_teams_version = (string)value_obj;
                }
            }
            catch (Exception ex)
            {
                log.Info("SystemInfoController: GetVersionInfo get Powershell Microsoft Teams Version failed err: {0}", ex.Message);
            }

            // The only one of the four versions read without a fallback, since it comes from this
            // running assembly.
            var sba_config_version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            return Task.FromResult(new VersionInfoResponse
            {
                SbaConfigVersion = sba_config_version,
                SbaServiceVersion = sba_service_version,
                MainSbaVersion = installer_version,
                MicrosoftTeamsVersion = ms_teams_version
            });
        }

        /// <summary>
        /// Gets the system type.
        /// </summary>
        /// <returns></returns>
        [Route("systemType")]
        [AllowAnonymous]
        public async Task<SbaSystemTypeResponse> GetSystemType()
        {
            // When this MSI exists, its version is preferred over asking PowerShell.
            const string ServerMsi = @"C:\sources\Setup\Server.msi";
            string serverVersion = null;
            if (System.IO.File.Exists(ServerMsi))
            {
                serverVersion = MsiHelper.GetMsiVersion(ServerMsi);
                log.Info("Found version '{0}' for MSI '{1}'", serverVersion, ServerMsi);
            }
            else
            {
                log.Info("File '{0}' not found", ServerMsi);

                // extract version from PowerShell command output
                var powershellResult = await GetScriptPrimitiveOrString<string>(@".\Get-CsServerVersion-Wrapper.ps1");
                // Only the major-version part before the first dot is kept, which is all the
                // mapping below needs.
                var m = s_VersionRegex.Match(powershellResult.Result);
                if (m.Success)
                {
                    serverVersion = m.Groups[1].Value;
                }
                else
                {
                    log.Warn("Version regex match fail");

                    // best we can do... =(
                    serverVersion = powershellResult.Result;
                }
            }

            SbaSystemType type;
            // Only the major version decides the type: 6. → SkypeForBusiness2015, 5. →
            // LyncServer2013, 4. → LyncServer2008, and anything else is logged as Unknown.
            if (serverVersion.StartsWith("6."))
                type = SbaSystemType.SkypeForBusiness2015;
            else if (serverVersion.StartsWith("5."))
                type = SbaSystemType.LyncServer2013;
            else if (serverVersion.StartsWith("4."))
                type = SbaSystemType.LyncServer2008;
            else
            {
                // Hmm... unknown
                log.Warn("Cannot identify system for version '{0}'", serverVersion);
                type = SbaSystemType.Unknown;
            }

            log.Info("Identified system type '{0}'", type);

            return new SbaSystemTypeResponse { SbaSystemType = type };
        }

        #region API Methods

        /// <summary>
        /// Gets the current authenticated user
        /// </summary>
        /// <remarks>Normally C# code will not use impersonated identity, so reveal the actual one via web API method</remarks>
        /// <returns>Current user name, in domain\username format</returns>
        [Route("whoami"), HttpGet]
        public Task<string> GetUser()
        {
            // In this debugging/support call make sure we return the real authenticated user (not impersonated system user)
            if (User == null || User.Identity == null || !User.Identity.IsAuthenticated)
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.Forbidden, "User is not authenticated"));

            var authUsername = User.Identity.Name;
            if (string.IsNullOrEmpty(authUsername))
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, $"Null/empty authenticated user '{authUsername}'"));

            // GetCurrent returns the identity the thread is running under. The two names match
            // only when the request runs as the caller; otherwise a 500 response reports both
            // names.
            var currUsername = WindowsIdentity.GetCurrent().Name;
            if (!authUsername.Equals(currUsername, StringComparison.OrdinalIgnoreCase))
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, $"Current user '{currUsername}' does not match authenticated user '{authUsername}'"));

            return Task.FromResult(authUsername);
        }

        /// <summary>
        /// Gets the mapping between the network adapter name and device name.
        /// (For some reason the hardware manager shows network adapter name + virtualization instance number, e.g:
        /// network adapter name: "Broadcom NetXtremeII 64-bit PCIe"
        /// device name: "Broadcom NetXtremeII 64-bit PCIe #2"
        /// So as a workaround this command does the mapping between the network adapter name to vNIC name shown in the network adapter advanced property)
        /// </summary>
        /// <returns></returns>
        [Route("adapterMap")]
        public Task<ScriptMultiResponse<NetworkAdapterMappingResponse>> GetNetworkAdapterMapping()
        {
            var args = new System.Collections.Generic.Dictionary<string, object>();
            // Passed to the script as its Verbose switch.
            args.Add("Verbose", true);

            // The virtual edition uses its own mapping script; the output is bound to
            // NetworkAdapterMappingResponse in both cases.
            if (LicenseManager.Instance.IsVirtualEdition)
            {
                return GetScriptMultiResponse<NetworkAdapterMappingResponse>(@".\Get-VirtualAdapterMapping.ps1", args);
            }
            else
            {
                return GetScriptMultiResponse<NetworkAdapterMappingResponse>(@".\Get-NetworkAdapterMapping.ps1", args);
            }
        }

        /// <summary>
        /// Gets WMI object.
        /// </summary>
        [Route("{class}")]
        public Task<ScriptResponseProperties> GetWmiObject(string @class)
        {
            return GetScriptResponseProperties(@".\Get-WmiObject-Wrapper.ps1");
        }
        #endregion
    }
}
