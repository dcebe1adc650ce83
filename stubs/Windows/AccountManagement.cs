// Stand-in for System.DirectoryServices.AccountManagement (local and domain users and groups; the package works
// on Windows only and is left out of the compile, see Directory.Build.targets). This host is in no domain: a
// domain context can't be reached. The local accounts and their groups are those of <state>/users.txt.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WindowsHost;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public enum IdentityType
    {
        SamAccountName = 0,
        Name = 1,
        UserPrincipalName = 2,
        DistinguishedName = 3,
        Sid = 4,
        Guid = 5
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message)
            : base(message)
        {
        }
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
        {
            if (contextType != ContextType.Machine)
            {
                throw new PrincipalServerDownException("The server could not be contacted.");
            }
            ContextType = contextType;
        }

        public ContextType ContextType { get; }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        protected Principal(PrincipalContext context)
        {
            Context = context;
        }

        public PrincipalContext Context { get; }

        public ContextType ContextType
        {
            get { return Context.ContextType; }
        }

        public string Name { get; set; }

        public bool IsMemberOf(GroupPrincipal group)
        {
            return group.Members.Any(member => member.GetType() == GetType() && string.Equals(member.Name, Name, StringComparison.OrdinalIgnoreCase));
        }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context)
            : base(context)
        {
        }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context)
            : base(context)
        {
            Members = new PrincipalCollection();
        }

        public PrincipalCollection Members { get; }

        /// <summary>The local group a users.txt account belongs to, with those accounts as its members; null when none does.</summary>
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            List<LogonAccount> members = LocalAccounts().Where(account => account.Groups.Contains(identityValue, StringComparer.OrdinalIgnoreCase)).ToList();
            if (members.Count == 0)
            {
                return null;
            }
            var group = new GroupPrincipal(context) { Name = identityValue };
            members.ForEach(account => group.Members.Add(new UserPrincipal(context) { Name = account.User }));
            return group;
        }

        /// <summary>Adds the group to users.txt for each local account among the members.</summary>
        public void Save()
        {
            lock (HostState.Lock)
            {
                string path = HostState.PathOf("users.txt");
                string[] lines = HostState.ReadLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] fields = lines[i].Split('\t');
                    LogonAccount account = LocalAccounts().FirstOrDefault(a => fields[0].EndsWith("\\" + a.User, StringComparison.OrdinalIgnoreCase));
                    if (account != null && Members.Any(m => m is UserPrincipal && string.Equals(m.Name, account.User, StringComparison.OrdinalIgnoreCase))
                        && !account.Groups.Contains(Name, StringComparer.OrdinalIgnoreCase))
                    {
                        lines[i] = fields[0] + "\t" + fields[1] + "\t" + string.Join(",", account.Groups.Append(Name));
                    }
                }
                System.IO.File.WriteAllLines(path, lines);
            }
        }

        private static IEnumerable<LogonAccount> LocalAccounts()
        {
            return HostState.ReadLines(HostState.PathOf("users.txt"))
                .Where(line => !line.StartsWith("#")).Select(line => line.Split('\t')[0])
                .Where(name => name.Contains('\\'))
                .Select(name => LogonUsers.FindLocal(name.Substring(name.IndexOf('\\') + 1)))
                .Where(account => account != null);
        }
    }

    public class PrincipalCollection : IEnumerable<Principal>
    {
        private readonly List<Principal> _members = new List<Principal>();

        public void Add(Principal principal)
        {
            _members.Add(principal);
        }

        public IEnumerator<Principal> GetEnumerator()
        {
            return _members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> _results;

        internal PrincipalSearchResult(IEnumerable<T> results)
        {
            _results = results.ToList();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class PrincipalSearcher : IDisposable
    {
        private readonly Principal _queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            _queryFilter = queryFilter;
        }

        /// <summary>The local groups the users.txt accounts belong to, when the filter is a group.</summary>
        public PrincipalSearchResult<Principal> FindAll()
        {
            IEnumerable<string> groups = _queryFilter is GroupPrincipal
                ? HostState.ReadLines(HostState.PathOf("users.txt")).Where(line => !line.StartsWith("#"))
                    .SelectMany(line => line.Split('\t').Skip(2).Take(1)).SelectMany(list => list.Split(','))
                    .Select(group => group.Trim()).Where(group => group.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                : Enumerable.Empty<string>();
            return new PrincipalSearchResult<Principal>(groups.Select(group => GroupPrincipal.FindByIdentity(_queryFilter.Context, IdentityType.Name, group)).Where(group => group != null));
        }

        public void Dispose()
        {
        }
    }
}
