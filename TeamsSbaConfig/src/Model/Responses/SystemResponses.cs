using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace TeamsSbaConfig.Model.Responses
{
    /// <summary>
    /// The computer's name and membership with its operating system.
    /// </summary>
    public class SystemInfoResponse : ComputerNameDomainWorkgroupResponse
    {
        public string OsCaption { get; set; }
        public string OsVersion { get; set; }
        public long TotalPhysicalMemory { get; set; }
        public DateTime LastBootUpTime { get; set; }
    }

    /// <summary>
    /// Versions of this program, of the Teams SBA service, of the SBA installation and of the
    /// Microsoft Teams PowerShell module; "Unknown" where one can't be read.
    /// </summary>
    public class VersionInfoResponse
    {
        public string SbaConfigVersion { get; set; }
        public string SbaServiceVersion { get; set; }
        public string MainSbaVersion { get; set; }
        public string MicrosoftTeamsVersion { get; set; }
    }

    /// <summary>
    /// An msiexec run that was started, with the package and the log it writes.
    /// </summary>
    public class MsiInstallProcessStatusResponse : ProcessStatusResponse
    {
        public string MsiFullPath { get; set; }
        public string InstallLog { get; set; }
    }

    public class TimeZonesResponse
    {
        public IEnumerable<TimezoneInfoResponse> AvailableTimezones { get; set; }
    }

    public class ServiceStatusResponse
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public ServiceControllerStatus Status { get; set; }
    }

    /// <summary>
    /// Users of the Teams SBA service; Users holds those active in the last 24 hours.
    /// </summary>
    public class TeamsSbaServiceUsersResponse
    {
        public TeamsSbaServiceUsersResponse()
        {
            Users = new List<TeamsSbaServiceUser>();
        }

        public int TotalUsers { get; set; }
        public int ActiveUsers { get; set; }
        public List<TeamsSbaServiceUser> Users { get; set; }
    }
}
