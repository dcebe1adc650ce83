// Stand-in support for Windows logon: the accounts of <state>/users.txt, the file that the native
// LogonUserW stand-in (Native/logon.c) checks passwords against. One account per line:
//   DOMAIN\user<TAB>password<TAB>Group1,Group2
// A domain of "." or the machine name means a local account. A logon token is 0x10000 + the line
// number of the account (from 1), which is how WindowsIdentity finds the account again.

using System;
using System.Linq;

namespace WindowsHost
{
    internal sealed class LogonAccount
    {
        public string Domain { get; set; }

        public string User { get; set; }

        public string[] Groups { get; set; }

        /// <summary>DOMAIN\user, with the machine name as the domain of a local account.</summary>
        public string Name
        {
            get { return (LogonUsers.IsLocal(Domain) ? Environment.MachineName : Domain) + "\\" + User; }
        }
    }

    internal static class LogonUsers
    {
        public const long TokenBase = 0x10000;

        public static bool IsLocal(string domain)
        {
            return domain == "." || string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The account a LogonUser token stands for, or null.</summary>
        public static LogonAccount FromToken(IntPtr token)
        {
            long line = token.ToInt64() - TokenBase;
            string[] lines = ReadLines();
            return line >= 1 && line <= lines.Length ? Parse(lines[line - 1]) : null;
        }

        /// <summary>The account listed for a local user name, or null.</summary>
        public static LogonAccount FindLocal(string user)
        {
            return ReadLines().Select(Parse).FirstOrDefault(account => account != null && IsLocal(account.Domain)
                && string.Equals(account.User, user, StringComparison.OrdinalIgnoreCase));
        }

        // Split on '\n' alone, as the native side counts lines.
        private static string[] ReadLines()
        {
            string text = HostState.ReadText(HostState.PathOf("users.txt")) ?? string.Empty;
            string[] lines = text.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
            return lines.Length > 0 && lines[lines.Length - 1].Length == 0 ? lines.Take(lines.Length - 1).ToArray() : lines;
        }

        private static LogonAccount Parse(string line)
        {
            string[] fields = line.Split('\t');
            int slash = fields[0].IndexOf('\\');
            if (fields.Length < 2 || slash < 0)
            {
                return null;
            }
            return new LogonAccount
            {
                Domain = fields[0].Substring(0, slash),
                User = fields[0].Substring(slash + 1),
                Groups = fields.Length > 2
                    ? fields[2].Split(',').Select(group => group.Trim()).Where(group => group.Length > 0).ToArray()
                    : new string[0]
            };
        }
    }
}
