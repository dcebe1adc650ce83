// Stand-in for System.Security.Principal.WindowsIdentity (a Windows logon token as an identity): the
// framework type throws PlatformNotSupportedException on Linux. A token from the LogonUserW stand-in
// names an account of <state>/users.txt (see LogonUsers.cs); its groups become role claims.

using System.Linq;
using System.Security.Claims;
using WindowsHost;

namespace System.Security.Principal
{
    public class WindowsIdentity : ClaimsIdentity, IDisposable
    {
        private bool _disposed;

        /// <summary>The identity of the account a LogonUser token was issued for.</summary>
        public WindowsIdentity(IntPtr userToken)
            : this(LogonUsers.FromToken(userToken) ?? throw new ArgumentException("Invalid token for impersonation - it cannot be duplicated.", nameof(userToken)))
        {
        }

        private WindowsIdentity(LogonAccount account)
            : this(account.Name, account.Groups)
        {
        }

        private WindowsIdentity(string name, string[] groups)
            : base(new[] { new Claim(ClaimTypes.Name, name) }.Concat(groups.Select(group => new Claim(ClaimTypes.Role, group))),
                   "NTLM", ClaimTypes.Name, ClaimTypes.Role)
        {
            Groups = groups;
        }

        /// <summary>DOMAIN\user.</summary>
        public override string Name
        {
            get
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return base.Name;
            }
        }

        internal string[] Groups { get; }

        /// <summary>The user the process runs as; groups as users.txt lists them for that local user.</summary>
        public static WindowsIdentity GetCurrent()
        {
            LogonAccount account = LogonUsers.FindLocal(Environment.UserName);
            return new WindowsIdentity(Environment.UserDomainName + "\\" + Environment.UserName, account?.Groups ?? new string[0]);
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
