using System.Collections.Generic;

namespace TeamsSbaConfig.Model.Requests
{
    /// <summary>
    /// Joins the computer to DomainName, optionally renaming it and adding the SBA technicians
    /// group of the domain.
    /// </summary>
    public class DomainJoinRequest
    {
        public string DomainName { get; set; }
        public string NewName { get; set; }
        public string UserName { get; set; }
        public string UserPassword { get; set; }
        public string SbaTechniciansGroupDomainName { get; set; }
        public string SbaTechniciansGroupDomainUser { get; set; }
        public string SbaTechniciansGroupDomainPassword { get; set; }
    }

    /// <summary>
    /// Removes the computer from its domain, with the domain account when one is given.
    /// </summary>
    public class DomainRemoveRequest
    {
        public string UserName { get; set; }
        public string UserPassword { get; set; }
    }

    public class ComputerRenameRequest
    {
        public string NewName { get; set; }
        public string UserName { get; set; }
        public string UserPassword { get; set; }
    }

    /// <summary>
    /// Looks the computer up in the Active Directory of DomainName with the given account.
    /// </summary>
    public class AdComputerInfoRequest
    {
        public string ComputerName { get; set; }
        public string DomainName { get; set; }
        public string UserName { get; set; }
        public string UserPassword { get; set; }
    }

    /// <summary>
    /// Remote addresses of a firewall rule: "Any", single addresses, or address/bits and
    /// address/netmask ranges.
    /// </summary>
    public class FirewallAddressRangesRequest
    {
        public IEnumerable<string> RemoteAddress { get; set; }
    }

    public class SecurityPolicyApplyRequest
    {
        public string SecurityPolicyFile { get; set; }
    }

    public class SyslogConfigRequestResponse
    {
        public bool IsEnabled { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
    }

    /// <summary>
    /// The SNMP service parameters kept in the registry: agent, trap destinations per community,
    /// communities with their rights and permitted managers.
    /// </summary>
    public class SnmpServiceRequestResponse
    {
        public SnmpAgentInfo Agent { get; set; }
        public Dictionary<string, IEnumerable<string>> Traps { get; set; }
        public Dictionary<string, CommunityPermissions> AllowedCommunities { get; set; }
        public IEnumerable<string> PermittedManagers { get; set; }
        public bool SendAuthTrap { get; set; }
    }

    public class SnmpAgentInfo
    {
        public string Contact { get; set; }
        public string Location { get; set; }
        public int Services { get; set; }
    }
}
