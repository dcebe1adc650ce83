/*
 * Exposes HTTP endpoints under api/serverConfig that report on or change the local Windows
 * computer: reboot, domain membership, renaming, the local Administrator password, clock and time
 * zone, local Administrators membership, syslog settings, remote desktop and its firewall allow
 * list, PowerShell remoting, the SNMP service and security policies. Most endpoints build a
 * dictionary of named arguments and pass it, with a script file name, to helpers inherited from
 * PowerShellController, which return the script's typed result. Others work directly through
 * directory services, the registry, the service controller or the native helper classes. Many
 * failures are turned into HttpResponseException with an error response, while some plain
 * exceptions are left to the framework. The SNMP endpoints share one set of registry names and
 * stop the service around registry rewrites, so the settings are rewritten while it is not
 * running.
 */
using Microsoft.Win32;
using System.Linq;
using NLog;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Threading.Tasks;
using System.Web.Http;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.ServiceProcess;
using TeamsSbaConfig.Config;
using TeamsSbaConfig.Model.Requests;
using TeamsSbaConfig.Model.Requests.Validators;
using TeamsSbaConfig.Model.Responses;
using TeamsSbaConfig.NativeWin32;
using TeamsSbaConfig.PowerShellHosting;
using TeamsSbaConfig.Util;
using JWT;

namespace TeamsSbaConfig.Controllers
{
    /// <summary>
    /// Major operations with the computer itself.
    /// 
    /// Rename, join/leave domain, date/time, etc.
    /// </summary>
    [RoutePrefix("api/serverConfig")] 
    public class ServerConfigController : PowerShellController
    {
        /// <summary>
        /// One static logger serves every controller instance, even though Web API creates a new
        /// controller for each request.
        /// </summary>
        private static readonly NLog.Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The settings object is only handed to PowerShellController; this class keeps no copy of
        /// it.
        /// </summary>
        public ServerConfigController(PowerShellHostSettings settings) : base(settings) { }

        /// <summary>
        /// Fourteen digits with no separators: a four-digit year, then two digits each for month,
        /// day, 24-hour hour, minute and second. It is used both to parse incoming times and to
        /// format every time this controller returns.
        /// </summary>
        public const string LocalTimeFormat = "yyyyMMddHHmmss";

        #region rebot

        [HttpPost]
        [Route("restart")]
        public Task<IHttpActionResult> RestartServer()
        {
            log.Warn("Rebooting computer due to explicit request");
            // The OK result is built only after RebootMethods.Reboot returns; if it throws, the
            // exception propagates instead.
            RebootMethods.Reboot();
            log.Warn("Reboot command issued");
            return Task.FromResult((IHttpActionResult) Ok());
        }

        #endregion

        #region pending reboot

        [HttpGet]
        [Route("pendingRestart")]
        public Task<ScriptSingleResponse<PendingRestartResponse>> GetPendingReboot()
        {
            // The script is asked only about this machine, with its own name passed as a
            // one-element array.
            var hashArgs = new Dictionary<string, object>
            {
                {"Verbose", true},
                {"ComputerName", new []{Environment.MachineName}}
            };
            return GetScriptSingleResponse<PendingRestartResponse>("Get-PendingReboot.ps1", hashArgs);
        }

        #endregion

        #region domain/workgroup

        [Route("domain")]
        public Task<ScriptSingleResponse<ComputerNameDomainWorkgroupResponse>> GetComputerNameDomain()
        {
            // No arguments are passed; the wrapper's output is mapped onto
            // ComputerNameDomainWorkgroupResponse.
            return GetScriptSingleResponse<ComputerNameDomainWorkgroupResponse>(@".\Get-SysInfo-Wrapper.ps1");
        }

        /// <summary>
        /// Add PC to the domain
        /// </summary>
        [HttpPost]
        [Route("domain/join")]
        public Task<ScriptSingleResponse<ComputerDomainAddRemoveResponse>> DomainJoin(DomainJoinRequest domainJoinRequest)
        {
            // DomainName is always sent. Every other argument is added only when present, so the
            // script sees it as not supplied rather than as an empty string.
            var hashArgs = new Dictionary<string, object>
            {
                {"Verbose", true},
                {"DomainName", domainJoinRequest.DomainName},
            };

            if (!String.IsNullOrEmpty(domainJoinRequest.NewName))
            {
                hashArgs.Add("NewName", domainJoinRequest.NewName);
            }

            // Credentials go only as a pair: if either the user name or the password is missing,
            // neither is passed.
            if (!String.IsNullOrEmpty(domainJoinRequest.UserName) &&
                !String.IsNullOrEmpty(domainJoinRequest.UserPassword))
            {
                hashArgs.Add("UserName", domainJoinRequest.UserName);
                hashArgs.Add("UserPassword", domainJoinRequest.UserPassword);
            }

            // Only the group domain name is tested. Its user and password are added whenever it is
            // set, even if they are null or empty themselves.
            if (!String.IsNullOrEmpty(domainJoinRequest.SbaTechniciansGroupDomainName))
            {
                hashArgs.Add("SbaTechniciansGroupDomainName", domainJoinRequest.SbaTechniciansGroupDomainName);
                hashArgs.Add("SbaTechniciansGroupDomainUser", domainJoinRequest.SbaTechniciansGroupDomainUser);
                hashArgs.Add("SbaTechniciansGroupDomainPassword", domainJoinRequest.SbaTechniciansGroupDomainPassword);
            }

            return GetScriptSingleResponse<ComputerDomainAddRemoveResponse>(@".\Add-computerWrapper.ps1", hashArgs);
        }

        [HttpPost]
        [Route("domain/remove")]
        public Task<ScriptSingleResponse<ComputerDomainAddRemoveResponse>> DomainRemove(DomainRemoveRequest domainRemoveRequest)
        {
            // Without a complete credential pair, only Verbose reaches the removal script.
            var hashArgs = new Dictionary<string, object>
            {
                {"Verbose", true}
            };

            if (!String.IsNullOrEmpty(domainRemoveRequest.UserName) &&
                !String.IsNullOrEmpty(domainRemoveRequest.UserPassword))
            {
                hashArgs.Add("UserName", domainRemoveRequest.UserName);
                hashArgs.Add("UserPassword", domainRemoveRequest.UserPassword);
            }

            return GetScriptSingleResponse<ComputerDomainAddRemoveResponse>(@".\Remove-computerWrapper.ps1", hashArgs);
        }

        #endregion

        #region Active Directory

        [HttpPost]
        [Route("activeDirectory/computer")]
        public async Task<ScriptSingleResponse<AdComputerInfoResponse>> GetAdComputerEntry(AdComputerInfoRequest req)
        {
            // All four request values are passed unchecked, including nulls.
            var hashArgs = new Dictionary<string, object> {{"Verbose", true}};
            hashArgs.Add("ComputerName", req.ComputerName);
            hashArgs.Add("DomainName", req.DomainName);
            hashArgs.Add("UserName", req.UserName);
            hashArgs.Add("UserPassword", req.UserPassword);
            return await GetScriptSingleResponse<AdComputerInfoResponse>(@".\Get-ADComputerInfo.ps1", hashArgs);
        }
        #endregion

        #region rename

        /// <summary>
        /// Rename the computer.
        /// 
        /// NOTE: A reboot would be required.
        /// </summary>
        [HttpPost]
        [Route("computer/rename")]
        public Task<ScriptSingleResponse<ComputerRenameResponse>> ComputerRename(ComputerRenameRequest computerRenameRequest)
        {
            // Unlike domain join, every field is always passed here, even when it is empty.
            var hashArgs = new Dictionary<string, object>
            {
                {"Verbose", true},
                {"NewName", computerRenameRequest.NewName},
                {"UserName", computerRenameRequest.UserName},
                {"UserPassword", computerRenameRequest.UserPassword},
            };

            return GetScriptSingleResponse<ComputerRenameResponse>(@".\Rename-Computer-Wrapper.ps1", hashArgs);
        }

        #endregion

        #region Local administrator password

        /// <summary>
        /// Reset local password of users in the local Administrators group.
        /// 
        /// Typically used for the standard Administrator user to set its password.
        /// </summary>
        [HttpPost]
        [Route("password")]
        public Task<ScriptResponseProperties> ResetLocalAdministratorPassword([FromBody]string password)
        {
            // An empty body is rejected before anything is logged or run. The ArgumentException is
            // not wrapped in an HTTP error response.
            if (String.IsNullOrEmpty(password))
                throw new ArgumentException("Password");

            log.Info("Changing local administrator password");
            // The "./" prefix selects a local account, and the target is always the Administrator
            // account, whatever the request holds.
            var domainUser = "./Administrator";

            // The key is spelled "verbose" in lower case; PowerShell parameter names are matched
            // without regard to case.
            var hashArgs = new Dictionary<string, object>
            {
                {"DomainUser", domainUser},
                {"Password", password},
                {"verbose", true}
            };
            return GetScriptResponseProperties(@".\Reset-PasswordWrapper.ps1", hashArgs);
        }

        #endregion

        #region date/time setting

        /// <summary>
        /// Set local date time
        /// 
        /// Return the set date time
        /// </summary>
        [HttpPost]
        [Route("dateTime")]
        public Task<string> SetLocalDateTime(string yyyyMMddHHmmss)
        {
            // The outer try turns every failure, including empty input, a parse error or a failure
            // to set the clock, into a 500 response with the exception attached.
            try
            {
                if (String.IsNullOrEmpty(yyyyMMddHHmmss))
                    throw new ArgumentException("Null/empty DateTime");

                DateTime dt;
                try
                {
                    // An exact parse with the invariant culture requires all fourteen digits. A
                    // missing digit, a month of 13 or an hour of 24 throws FormatException.
                    dt = DateTime.ParseExact(yyyyMMddHHmmss, LocalTimeFormat, CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    // The exception is logged and rethrown so the outer catch still produces the
                    // 500 response.
                    log.Warn(ex, "Cannot parse DateTime '{0}'", yyyyMMddHHmmss);
                    throw;
                }

                log.Warn("Setting local date time '{0}; as '{1}'", yyyyMMddHHmmss, dt.ToString());
                try
                {
                    // The parsed value has DateTimeKind.Unspecified and is passed to the helper
                    // unchanged.
                    SystemTimeMethods.SetLocalTimeHelper(dt);
                }
                catch (Exception ex)
                {
                    log.Warn(ex, "Failed to set local time");
                    throw;
                }

                // The clock is read back after being set, so the reply shows what the system now
                // reports. It can differ from the input by any time that has passed.
                var newLocalTime = DateTime.Now;
                var newLocalTimeString = newLocalTime.ToString(LocalTimeFormat);
                log.Info("Local time successfully set to '{0}'", newLocalTimeString);
                return Task.FromResult(newLocalTimeString);
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, "Failed to set local time", ex));
            }
        }

        [Route("dateTimeTz")]
        public Task<LocalDateTimeTzResponse> GetLocalDateTimeTz()
        {
            // TimeZoneInfo.Local is cached for the process. Clearing the cache makes a zone change
            // visible here, whether it came from SetTimezone or from outside the process.
            TimeZoneInfo.ClearCachedData();
            var tz = TimeZoneInfo.Local;

            var dateTimeTzResponse = new LocalDateTimeTzResponse()
            {
                LocalDateTime = DateTime.Now.ToString(LocalTimeFormat),
                TimeZoneId = tz.Id,
                TimeZoneDisplayName = tz.DisplayName
            };

            return Task.FromResult(dateTimeTzResponse);
        }

        [Route("dateTimeByTz")]
        public Task<String> GetDateTimeByTz(string timezoneId)
        {
            if (String.IsNullOrEmpty(timezoneId))
            {
                // This check sits outside the try, so an empty id gives 400 rather than 500.
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, "null/empty timezoneId"));
            }
            try
            {
                TimeZoneInfo.ClearCachedData();
                // DateTime.Now has kind Local, so the current local time is converted into the
                // requested zone. An unknown id throws TimeZoneNotFoundException, which the catch
                // turns into a 500.
                var newTime = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, timezoneId);
                return Task.FromResult(newTime.ToString(LocalTimeFormat));
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, ex));
            }
        }

        #endregion

        #region Timezones

        [Route("tz")]
        public Task<TimeZonesResponse> GetTimezones()
        {
            // The cache is cleared so the list reflects the system's current time zone data.
            TimeZoneInfo.ClearCachedData();
            ReadOnlyCollection<TimeZoneInfo> tzs = TimeZoneInfo.GetSystemTimeZones();
            // The projection is lazy and runs when the response is serialized. Only the id and the
            // display name of each zone are exposed.
            IEnumerable<TimezoneInfoResponse> tziNew = tzs.Select(tz => new TimezoneInfoResponse
            {
                TimeZoneId = tz.Id,
                TimeZoneDisplayName = tz.DisplayName
            });

            var timeZones = new TimeZonesResponse {AvailableTimezones = tziNew};

            return Task.FromResult(timeZones);
        }

        [HttpPost]
        [Route("tz")]
        public Task<IHttpActionResult> SetTimezone(string timezoneId)
        {
            try
            {
                // The exception is thrown inside the try, so an empty id also ends up as a 500
                // response rather than a 400.
                if (string.IsNullOrEmpty(timezoneId))
                    throw new ArgumentException("timezoneId");

                log.Warn("Setting timezone to: '{0}'", timezoneId);

                // The read endpoints clear the time zone cache, so they report the new zone right
                // after this call.
                SetSystemTimezoneHelper.SetTimezone(timezoneId);

                return Task.FromResult((IHttpActionResult)Ok());
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, ex));
            }
        }

        #endregion

        #region Domain groups

        [Route("domainGroups")]
        public Task<IEnumerable<string>> GetDomainGroups()
        {
            // Collects the names of all groups in the computer's domain. If no domain context can
            // be created, PrincipalContext throws and the exception is not wrapped.
            var groups = new List<string>();

            // An empty GroupPrincipal used as the query filter matches every group.
            using (var ctx = new PrincipalContext(ContextType.Domain))
            using (var groupPrincipal = new GroupPrincipal(ctx))
            using (var principalSearcher = new PrincipalSearcher(groupPrincipal))
            {
                var princs = principalSearcher.FindAll();
                foreach (var princ in princs)
                {
                    // Each principal is disposed right after its name is read.
                    using (princ)
                    {
                        groups.Add(princ.Name);
                    }
                }
            }

            return Task.FromResult(groups.AsEnumerable());
        }

        #endregion

        #region Local Administrators group members

        [Route("localAdminDomainGroups")]
        public Task<IEnumerable<string>> GetLocalAdminDomainGroups()
        {
            // Lists only direct members of the local Administrators group that are groups from a
            // domain context. Users, local groups and groups without a name are skipped.
            var groups = new List<string>();

            using (var ctx = new PrincipalContext(ContextType.Machine))
            {
                // The local group is found by its name, "Administrators".
                using (var admGroup = GroupPrincipal.FindByIdentity(ctx, IdentityType.Name, "Administrators"))
                {
                    foreach (var mmb in admGroup.Members)
                    {
                        using (mmb)
                        {
                            var grp = mmb as GroupPrincipal;
                            if (grp != null &&
                                grp.ContextType == ContextType.Domain &&
                                !String.IsNullOrEmpty(grp.Name))
                            {
                                groups.Add(grp.Name);
                            }
                        }
                    }
                }
            }
            return Task.FromResult(groups.AsEnumerable());
        }

        [HttpPut]
        [Route("localAdminDomainGroups")]
        public IHttpActionResult AddLocalAdminDomainGroups(string domainGroup)
        {
            // An empty name throws ArgumentException, which is not wrapped in an HTTP error
            // response.
            if (string.IsNullOrEmpty(domainGroup))
                throw new ArgumentException("domainGroup");

            using (var ctx = new PrincipalContext(ContextType.Machine))
            using (var admGroup = GroupPrincipal.FindByIdentity(ctx, IdentityType.Name, "Administrators"))
            {
                // A 404 is returned when the local Administrators group cannot be found.
                if (admGroup == null)
                {
                    throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, @"Cannot find Administrators"));
                }

                // The domain group is resolved by name in the computer's domain; if it is not
                // found, the response is a 404.
                using (var domainCtx = new PrincipalContext(ContextType.Domain))
                using (var group = GroupPrincipal.FindByIdentity(domainCtx, IdentityType.Name, domainGroup))
                {
                    if (group == null)
                    {
                        throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, $@"Cannot find domain group '{domainGroup}"));
                    }

                    using (group)
                    {
                        // If the group is already a member, the call returns 200 and changes
                        // nothing, so repeating it is harmless.
                        if (group.IsMemberOf(admGroup)) // NOTE: Nested group membership
                        {
                            return Ok();
                        }

                        // The member is added and then Save commits the change. The 201 Created
                        // response tells the caller that membership actually changed.
                        admGroup.Members.Add(group);
                        admGroup.Save();

                        return StatusCode(HttpStatusCode.Created);
                    }
                }
            }
        }

        #endregion
        #region Syslog

        [HttpGet]
        [Route("syslog")]
        public Task<SyslogConfigRequestResponse> GetSyslogConfig()
        {
            // The values come straight from the shared AppConfig singleton; no script is run.
            return
                Task.FromResult(new SyslogConfigRequestResponse
                {
                    IsEnabled = AppConfig.Instance.SystemConfig.syslogEnabled,
                    Server = AppConfig.Instance.SystemConfig.syslogServer,
                    Port = AppConfig.Instance.SystemConfig.syslogPort
                });
        }

        [HttpPost]
        [Route("syslog")]
        public Task SetSyslogConfig(SyslogConfigRequestResponse req)
        {
            // The request values are copied into the shared AppConfig without checks. They are
            // saved first, and only then is NlogUtils.ConfigureSyslogTarget called.
            AppConfig.Instance.SystemConfig.syslogEnabled = req.IsEnabled;
            AppConfig.Instance.SystemConfig.syslogServer = req.Server;
            AppConfig.Instance.SystemConfig.syslogPort = req.Port;

            AppConfig.Instance.Save();
            NlogUtils.ConfigureSyslogTarget();

            return Task.FromResult(true);
        }

        #endregion

        #region Remote desktop

        [HttpGet]
        [Route("remoteDesktop")]
        public Task<ScriptResponsePrimitiveOrString<bool>> GetAllowRemoteDesktop()
        {
            // The script's output is read as a single bool.
            return GetScriptPrimitiveOrString<bool>(@"Get-AllowRemoteDesktop.ps1");
        }

        [HttpPost]
        [Route("remoteDesktop/enable")]
        public Task<ScriptResponseNoResult> EnableRemoteDesktop()
        {
            // Enable and disable share one helper and differ only in the Allow flag.
            return EnableDisableRemoteDesktopInternal(true);
        }

        [HttpPost]
        [Route("remoteDesktop/disable")]
        public Task<ScriptResponseNoResult> DisableRemoteDesktop()
        {
            return EnableDisableRemoteDesktopInternal(false);
        }

        [AllowAnonymous]
        [HttpGet]
        [Route("remoteDesktopWhiteList")]
        public async Task<ScriptSingleResponse<RdpWhiteListStatusResponse>> GetFirewallRdpWhitelist()
        {
            // The remote desktop state is awaited first, and its bool result becomes Enabled; only
            // then is the allow-list script run.
            var response = new RdpWhiteListStatusResponse{ Enabled = (await GetAllowRemoteDesktop()).Result };
            var res = await GetScriptMultiResponse<FirewallAddressRangeResponse>("Get-RdpFirewallWhitelist.ps1");
            // Only the first result's addresses are used. A null list is reported as the single
            // entry "Any", which IsIpInRangeInternal treats as no restriction.
            response.RemoteAddress  = res.Results.First().RemoteAddress;
            if (response.RemoteAddress == null)
                response.RemoteAddress = new[] { "Any" };

            // Only the allow-list script's logs are returned; the logs from the remote desktop
            // query are not included.
            return new ScriptSingleResponse<RdpWhiteListStatusResponse>
            {
                ScriptLogs=res.ScriptLogs,
                Result = response
            };
        }

        [AllowAnonymous]
        [HttpGet]
        [Route("remoteDesktopWhiteList/check")]
        public async Task<bool> IsRdpWhiteListAddress(string ipAddress)
        {
            // The address is parsed only to reject malformed input. The original string, not the
            // parsed value, is used afterwards, so single-address entries are matched by exact
            // text.
            System.Net.IPAddress dummy;
            if (!System.Net.IPAddress.TryParse(ipAddress, out dummy))
            {
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Illegal input IP address"));
            }

            var rdpWl = await GetFirewallRdpWhitelist();
            // An empty address list is answered with 500. A null list cannot come back from
            // GetFirewallRdpWhitelist, because it substitutes "Any".
            if (rdpWl == null || rdpWl.Result == null || rdpWl.Result.RemoteAddress == null ||
                rdpWl.Result.RemoteAddress.Count() == 0)
            {
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, "Failed to get RDP white list"));
            }
            return IsIpInRangeInternal(ipAddress, rdpWl.Result.RemoteAddress);
        }

        [HttpPost]
        [Route("remoteDesktopWhiteList/enable")]
        public async Task<ScriptResponseNoResult> EnableRemoteDesktopWhiteList(FirewallAddressRangesRequest req)
        {
            // Remote desktop is enabled first, and that result is not checked. The address list
            // then goes to the script as the WhiteList argument.
            await EnableRemoteDesktop();
            var hashArgs = new Dictionary<string, object> { { "WhiteList", req.RemoteAddress } };
            return await GetScriptResponseNoResult("Set-RdpFirewallWhitelist.ps1", hashArgs);
        }

        [AllowAnonymous]
        [HttpPost]
        [Route("addressRangeCheck")]
        public bool IsIpInRange(string ipAddress, FirewallAddressRangesRequest req)
        {
            // Uses the same matching as the check endpoint, but against ranges supplied by the
            // caller.
            return IsIpInRangeInternal(ipAddress, req.RemoteAddress);
        }

        private bool IsIpInRangeInternal(string ipAddress, IEnumerable<string> ranges)
        {
            // Only a list that is exactly the single entry "Any" means no restriction. "Any" mixed
            // with other entries is compared as if it were a literal address.
            if (ranges.Count() == 1 && ranges.First() == "Any")
            {
                return true; // No access restrictions
            }

            foreach (var range in ranges)
            {
                var tokens = range.Split('/');
                int partCount = tokens.Length;
                switch (partCount)
                {
                    case 1:
                        // This is plain string equality, so the same address written differently
                        // will not match.
                        if (ipAddress == range)
                        {
                            return true; // Single address matched
                        }
                        break;
                    case 2:
                        // The part after the slash is first tried as a prefix length. If that
                        // fails, it is treated as a dotted mask in the else branch.
                        int netmaskBits;
                        if (Int32.TryParse(tokens[1], out netmaskBits))
                        {
                            // A prefix length outside 0 to 32 is reported as 400 Bad Request.
                            if (netmaskBits < 0 || netmaskBits > 32)
                            {
                                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Illegal number of netmask bits"));
                            }

                            // Example for 24 bits: -1 << 8 gives 0xFFFFFF00. On a little-endian
                            // host, NetworkToHostOrder swaps it to 0x00FFFFFF, and GetBytes
                            // returns FF FF FF 00, so the mask is 255.255.255.0. For 32 bits, -1
                            // << 0 stays all ones, giving 255.255.255.255.
                            var netmask = new System.Net.IPAddress(BitConverter.GetBytes(
                                        System.Net.IPAddress.NetworkToHostOrder(
                                                netmaskBits == 0 ? 0 : -1 << (32 - netmaskBits))));
                            // The mask is passed as dotted text, together with the network address
                            // from the part before the slash.
                            if (ValidatorHelper.IsAddressInSubnet(ipAddress, netmask.ToString(), tokens[0]))
                            {
                                return true; // address and netmask matched
                            }
                        }
                        else
                        {
                            // This mask is parsed only to validate it. Text that is neither a
                            // number nor an address gives a 500 response, not a 400.
                            System.Net.IPAddress netmask;
                            if (!System.Net.IPAddress.TryParse(tokens[1], out netmask))
                            {
                                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, $"Unexpected RDP RemoteAddress entry '{tokens[1]}'"));
                            }

                            // The original mask text is passed on, not the parsed address.
                            if (ValidatorHelper.IsAddressInSubnet(ipAddress, tokens[1], tokens[0]))
                            {
                                return true; // address and netmask matched
                            }
                        }

                        break;
                    default:
                        // An entry with two or more slashes splits into more than two parts and is
                        // rejected here.
                        throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, $"Unexpected RDP RemoteAddress entry '{range}'"));
                }
            }
            return false;
        }

        private Task<ScriptResponseNoResult> EnableDisableRemoteDesktopInternal(bool allow)
        {
            // The same script both allows and blocks remote desktop; only the Allow value differs.
            var hashArgs = new Dictionary<string, object> { { "Verbose", true }, { "Allow", allow } };
            return GetScriptResponseNoResult(@"Set-AllowRemoteDesktop.ps1", hashArgs);
        }

        #endregion

        #region PSRemoting

        [HttpGet]
        [Route("psRemoting")]
        public Task<ScriptResponsePrimitiveOrString<bool>> GetPsRemotingStatus()
        {
            // PowerShell remoting is reported as a bool by the script. Enable and disable each run
            // their own wrapper script with no arguments.
            return GetScriptPrimitiveOrString<bool>(@"Test-PSRemoting.ps1");
        }

        [HttpPost]
        [Route("psRemoting/enable")]
        public Task<ScriptResponseNoResult> EnablePsRemoting()
        {
            return GetScriptResponseNoResult(@"Enable-PSRemoting-Wrapper.ps1");
        }

        [HttpPost]
        [Route("psRemoting/disable")]
        public Task<ScriptResponseNoResult> DisablePsRemoting()
        {
            return GetScriptResponseNoResult(@"Disable-PSRemoting-Wrapper.ps1");
        }

        #endregion

        #region SNMP

        /// <summary>
        /// The SNMP service name and the registry names below are shared by the read and write
        /// endpoints. Everything lives under the service's Parameters key in HKLM.
        /// </summary>
        private const string c_SnmpServiceName = "SNMP";
        private const string c_snmpParamsRootKey = @"SYSTEM\CurrentControlSet\Services\SNMP\Parameters";
        private const string c_AgentKey = "RFC1156Agent";

        private const string c_ContactName = "sysContact";
        private const string c_LocationName = "sysLocation";
        private const string c_ServicesName = "sysServices";
        private const string c_TrapConfigurationKey = "TrapConfiguration";
        private const string c_ValidCommunitiesKey = "ValidCommunities";
        private const string c_PermittedManagersKey = "PermittedManagers";
        private const string c_EnableAuthenticationTrapsName = "EnableAuthenticationTraps";

        [Route("snmp")]
        public Task<SnmpServiceResponse> GetSnmpServiceInfo()
        {
            // GetSnmpService throws InvalidOperationException if the service is not installed,
            // before any registry access.
            var res = new SnmpServiceResponse();
            using (var svcCtl = GetSnmpService())
            {
                res.ServiceStatus = svcCtl.Status;
                // The key is opened read-only. If it is missing, the response carries only
                // ServiceStatus.
                var snmpKey = Registry.LocalMachine.OpenSubKey(c_snmpParamsRootKey);
                if (snmpKey != null)
                {
                    using (snmpKey)
                    {
                        var agentKey = snmpKey.OpenSubKey(c_AgentKey);
                        if (agentKey != null)
                        {
                            using (agentKey)
                            {
                                // The casts are not guarded. A missing sysServices value, or one
                                // that is not a DWORD, throws here, and the exception is not
                                // caught in this method.
                                res.Agent = new SnmpAgentInfo
                                {
                                    Contact = (string)agentKey.GetValue(c_ContactName),
                                    Location = (string)agentKey.GetValue(c_LocationName),
                                    Services = (int)agentKey.GetValue(c_ServicesName)
                                };
                            }
                        }

                        // Traps is always set when the Parameters key exists. Each trap subkey
                        // name maps to its list of values; the value names themselves are dropped.
                        res.Traps = new Dictionary<string, IEnumerable<string>>();
                        var trapsKey = snmpKey.OpenSubKey(c_TrapConfigurationKey);
                        if (trapsKey != null)
                        {
                            using (trapsKey)
                            {
                                foreach (var trapConfigName in trapsKey.GetSubKeyNames())
                                {
                                    var trapConfigKey = trapsKey.OpenSubKey(trapConfigName);
                                    if (trapConfigKey != null)
                                    {
                                        using (trapConfigKey)
                                        {
                                            var trapList = GetRegValues<string>(trapConfigKey);
                                            res.Traps.Add(trapConfigName, trapList.Values);
                                        }
                                    }
                                }
                            }
                        }

                        var validComunitiesKey = snmpKey.OpenSubKey(c_ValidCommunitiesKey);
                        if (validComunitiesKey != null)
                        {
                            using (validComunitiesKey)
                            {
                                // Each community value is cast from its stored registry value to
                                // CommunityPermissions. Values that cannot be cast are logged and
                                // skipped by GetRegValues.
                                var allowedCommunities = GetRegValues<CommunityPermissions>(validComunitiesKey);
                                res.AllowedCommunities = allowedCommunities;
                            }
                        }

                        var permittedManagersKey = snmpKey.OpenSubKey(c_PermittedManagersKey);
                        if (permittedManagersKey != null)
                        {
                            using (permittedManagersKey)
                            {
                                var permittedManagersRegArr = GetRegValues<string>(permittedManagersKey);
                                // Only the manager values are kept; their numbered value names are
                                // discarded.
                                res.PermittedManagers = permittedManagersRegArr.Values;
                            }
                        }

                        try
                        {
                            // A missing value comes back as null, and casting that to int throws.
                            // The catch logs it, and SendAuthTrap keeps its default.
                            var sendAuthTrap = (int)snmpKey.GetValue(c_EnableAuthenticationTrapsName);
                            res.SendAuthTrap = sendAuthTrap == 0 ? false : true;
                        }
                        catch (Exception ex)
                        {
                            log.Warn(ex, "Failed to read 'EnableAuthenticationTraps'");
                        }
                    }
                }
            }
            return Task.FromResult(res);
        }

        [Route("snmp")]
        [HttpPost]
        public Task SetSnmpServiceInfo(SnmpServiceRequestResponse req)
        {
            // The service is stopped before the registry is rewritten. Whether it was running is
            // remembered, so the same state can be restored at the end.
            var wasRunning = StopSnmpServiceInternal();

            // Opened writable, because every section below deletes and recreates its entries.
            var snmpKey = Registry.LocalMachine.OpenSubKey(c_snmpParamsRootKey, true);
            var agentKey = snmpKey.OpenSubKey(c_AgentKey, true);
            if (agentKey != null)
            {
                using (agentKey)
                {
                    agentKey.SetValue(c_ContactName, req.Agent.Contact, RegistryValueKind.String);
                    agentKey.SetValue(c_LocationName, req.Agent.Location, RegistryValueKind.String);
                    agentKey.SetValue(c_ServicesName, req.Agent.Services, RegistryValueKind.DWord);
                }
            }

            var trapsKey = snmpKey.OpenSubKey(c_TrapConfigurationKey, true);
            if (trapsKey != null)
            {
                using (trapsKey)
                {
                    foreach (var trapConfigName in trapsKey.GetSubKeyNames())
                    {
                        // The whole trap tree is cleared and rebuilt from the request. A null
                        // Traps therefore leaves no trap configurations at all.
                        trapsKey.DeleteSubKeyTree(trapConfigName, false); // We are going to re-create all the sub-keys
                    }

                    if (req.Traps != null)
                    {
                        foreach (var trapConfiguration in req.Traps)
                        {
                            using (
                                var thisTrapConfigKey = trapsKey.CreateSubKey(trapConfiguration.Key,
                                    RegistryKeyPermissionCheck.ReadWriteSubTree))
                            {
                                // Values are named "1", "2" and so on, in list order. For example,
                                // two addresses are stored under "1" and "2", which the read side
                                // then drops.
                                int addrIndex = 0;
                                foreach (var addr in trapConfiguration.Value)
                                {
                                    addrIndex++;
                                    thisTrapConfigKey.SetValue(addrIndex.ToString(), addr, RegistryValueKind.String);
                                }
                            }
                        }
                    }
                }
            }

            var validCommunities = snmpKey.OpenSubKey(c_ValidCommunitiesKey, true);
            if (validCommunities != null)
            {
                using (validCommunities)
                {
                    foreach (var allowedCommunityName in validCommunities.GetValueNames())
                    {
                        // GetValueNames returns an array, so values are deleted one by one from
                        // that list of names while the loop runs.
                        validCommunities.DeleteValue(allowedCommunityName); // We are going to re-create all the values
                    }

                    if (req.AllowedCommunities != null)
                    {
                        foreach (var allowedCommunity in req.AllowedCommunities)
                        {
                            // Each enum value is stored as a DWORD, the form the read side casts
                            // back to CommunityPermissions.
                            validCommunities.SetValue(allowedCommunity.Key, (int)allowedCommunity.Value, RegistryValueKind.DWord);
                        }
                    }
                }
            }

            var permittedManagersKey = snmpKey.OpenSubKey(c_PermittedManagersKey, true);
            if (permittedManagersKey != null)
            {
                using (permittedManagersKey)
                {
                    foreach (string valueName in permittedManagersKey.GetValueNames())
                    {
                        permittedManagersKey.DeleteValue(valueName); // We are going to re-create all the values
                    }

                    if (req.PermittedManagers != null)
                    {
                        // Permitted managers use the same "1", "2", ... numbering as the trap
                        // addresses.
                        int addrIndex = 0;
                        foreach (var permittedManager in req.PermittedManagers)
                        {
                            addrIndex++;
                            permittedManagersKey.SetValue(addrIndex.ToString(), permittedManager, RegistryValueKind.String);
                        }
                    }
                }
            }

            // Stored as 1 or 0; when reading, any nonzero value counts as true.
            snmpKey.SetValue(c_EnableAuthenticationTrapsName, req.SendAuthTrap ? 1 : 0, RegistryValueKind.DWord);

            // The service is restarted only if this method stopped it. Starting does not wait for
            // the service to reach Running.
            if (wasRunning)
            {
                StartSnmpServiceInternal();
            }
            else
            {
                log.Info(@"*Not* starting SNMP service because it was not running before");
            }

            return Task.FromResult(true);
        }

        [Route("snmp/stop")]
        [HttpPost]
        public Task StopSnmpService()
        {
            // The result is ignored, so stopping a service that is not running is a no-op that
            // still succeeds.
            StopSnmpServiceInternal();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Start SNMP service
        /// </summary>
        [Route("snmp/start")]
        [HttpPost]
        public Task StartSnmpService()
        {
            StartSnmpServiceInternal();
            return Task.FromResult(true);
        }

        private static ServiceController GetSnmpService()
        {
            // The service is matched by name without regard to case, across all installed
            // services.
            var svcCtl = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals(c_SnmpServiceName, StringComparison.OrdinalIgnoreCase));
            if (svcCtl == null)
            {
                throw new InvalidOperationException(@"SNMP service is not installed");
            }
            return svcCtl;
        }

        /// <summary>
        /// Start SNMP service
        /// </summary>
        private static bool StartSnmpServiceInternal()
        {
            // Start is called only from the Stopped state; any other state, such as StartPending,
            // returns false. The method does not wait for the service to reach Running.
            using (var svcCtl = GetSnmpService())
            {
                if (svcCtl.Status == ServiceControllerStatus.Stopped)
                {
                    log.Info(@"Starting SNMP service");
                    svcCtl.Start();
                    log.Info(@"SNMP service started");
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Stop SNMP service
        /// </summary>
        private static bool StopSnmpServiceInternal()
        {
            using (var svcCtl = GetSnmpService())
            {
                // Stop is called only from the Running state, and then waits up to 30 seconds. If
                // the service has not stopped by then, WaitForStatus throws
                // System.ServiceProcess.TimeoutException. In SetSnmpServiceInfo, that exception
                // escapes before any registry change is made.
                if (svcCtl.Status == ServiceControllerStatus.Running)
                {
                    log.Info(@"Stopping SNMP service");
                    svcCtl.Stop();
                    svcCtl.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    log.Info(@"SNMP service stopped");
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Builds a map from value name to value. A value that cannot be cast to T is logged and
        /// skipped, and a failure to list the names yields an empty map; nothing is rethrown.
        /// </summary>
        private static Dictionary<string, T> GetRegValues<T>(RegistryKey regKey)
        {
            var dic = new Dictionary<string, T>();
            try
            {
                foreach (var valueName in regKey.GetValueNames())
                {
                    try
                    {
                        var val = (T)regKey.GetValue(valueName);
                        dic.Add(valueName, val);
                    }
                    catch (Exception ex)
                    {
                        log.Warn(ex, "Failed to read reg key:'{0}', name: '{1}', type: '{2}'", regKey.Name, valueName, typeof(T).ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Failed to read reg '{0}' value names", regKey.Name);
            }
            return dic;
        }

        #endregion

        #region security policies

        /// <summary>
        /// The same executable name is used for both commands and appears in their error messages.
        /// </summary>
        const string c_scwcmdExe = @"scwcmd";

        /// <summary>
        /// Apply local security policy file using SCWCMD
        /// </summary>
        [Route("securityPolicy/apply")]
        [HttpPost]
        public async Task ApplySecurityPolicy(SecurityPolicyApplyRequest req)
        {
            log.Info(@"Applying security policy file '{0}'", req.SecurityPolicyFile);
            // Double quotes are rejected because the file name is wrapped in quotes on the command
            // line, and a quote inside it would end the argument. A null or empty name passes and
            // produces /p:"".
            if (!String.IsNullOrEmpty(req.SecurityPolicyFile) && req.SecurityPolicyFile.Contains("\""))
            {
                throw new ArgumentException("Illegal security policy file name");
            }
            var scwcmdArgs = $@"configure /p:""{req.SecurityPolicyFile}""";
            // The tool is started through CreateProcessAsUserMethods, and the request waits until
            // the process exits.
            var scwProcess = CreateProcessAsUserMethods.StartProcessAsCurrentUser(c_scwcmdExe, scwcmdArgs);
            await scwProcess.WaitForExit();
            // A nonzero exit code throws InvalidOperationException with the command line, the code
            // and the error text. This exception is not wrapped in an HTTP error response.
            if (scwProcess.ProcessStatusResponse.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $@"{c_scwcmdExe} {scwcmdArgs} returned error {scwProcess.ProcessStatusResponse.ExitCode} ('{scwProcess.ProcessStatusResponse.WinErrorText}')");
            }
        }

        [Route("securityPolicy/rollback")]
        [HttpPost]
        public async Task RollbackSecurityPolicy()
        {
            log.Info(@"Rolling back last security policy file");
            // The rollback targets this computer by its own machine name.
            var scwcmdArgs = $@"rollback /m:{Environment.MachineName}";
            var scwProcess = CreateProcessAsUserMethods.StartProcessAsCurrentUser(c_scwcmdExe, scwcmdArgs);
            await scwProcess.WaitForExit();
            if (scwProcess.ProcessStatusResponse.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $@"{c_scwcmdExe} {scwcmdArgs} returned error {scwProcess.ProcessStatusResponse.ExitCode} ('{scwProcess.ProcessStatusResponse.WinErrorText}')");
            }
        }

        #endregion
    }
}
