// Stand-in for System.Security.Principal.WindowsPrincipal and WindowsBuiltInRole (Windows group
// membership checks): a role is one of the groups that users.txt lists for the account.

using System.Linq;
using System.Security.Claims;

namespace System.Security.Principal
{
    /// <summary>The built-in local groups; each value is the group's relative identifier.</summary>
    public enum WindowsBuiltInRole
    {
        Administrator = 0x220,
        User = 0x221,
        Guest = 0x222,
        PowerUser = 0x223,
        AccountOperator = 0x224,
        SystemOperator = 0x225,
        PrintOperator = 0x226,
        BackupOperator = 0x227,
        Replicator = 0x228
    }

    public class WindowsPrincipal : ClaimsPrincipal
    {
        private readonly WindowsIdentity _identity;

        public WindowsPrincipal(WindowsIdentity ntIdentity)
            : base(ntIdentity ?? throw new ArgumentNullException(nameof(ntIdentity)))
        {
            _identity = ntIdentity;
        }

        public override IIdentity Identity
        {
            get { return _identity; }
        }

        public virtual bool IsInRole(WindowsBuiltInRole role)
        {
            switch (role)
            {
                case WindowsBuiltInRole.Administrator: return IsInRole("BUILTIN\\Administrators");
                case WindowsBuiltInRole.User: return IsInRole("BUILTIN\\Users");
                case WindowsBuiltInRole.Guest: return IsInRole("BUILTIN\\Guests");
                case WindowsBuiltInRole.PowerUser: return IsInRole("BUILTIN\\Power Users");
                case WindowsBuiltInRole.AccountOperator: return IsInRole("BUILTIN\\Account Operators");
                case WindowsBuiltInRole.SystemOperator: return IsInRole("BUILTIN\\Server Operators");
                case WindowsBuiltInRole.PrintOperator: return IsInRole("BUILTIN\\Print Operators");
                case WindowsBuiltInRole.BackupOperator: return IsInRole("BUILTIN\\Backup Operators");
                case WindowsBuiltInRole.Replicator: return IsInRole("BUILTIN\\Replicator");
                default: throw new ArgumentException("Argument must be of type WindowsBuiltInRole.", nameof(role));
            }
        }

        /// <summary>
        /// A group name, with or without a domain (or BUILTIN) in front; when both the role and the
        /// listed group name a domain, the domains must match too.
        /// </summary>
        public override bool IsInRole(string role)
        {
            if (string.IsNullOrEmpty(role))
            {
                return false;
            }
            (string roleDomain, string roleName) = Split(role);
            return _identity.Groups.Any(group =>
            {
                (string groupDomain, string groupName) = Split(group);
                return string.Equals(roleName, groupName, StringComparison.OrdinalIgnoreCase)
                    && (roleDomain == null || groupDomain == null || string.Equals(roleDomain, groupDomain, StringComparison.OrdinalIgnoreCase));
            });
        }

        private static (string Domain, string Name) Split(string name)
        {
            int slash = name.LastIndexOf('\\');
            return slash < 0 ? (null, name) : (name.Substring(0, slash), name.Substring(slash + 1));
        }
    }
}
