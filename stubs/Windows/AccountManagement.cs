// Stand-in for System.DirectoryServices.AccountManagement (local and domain users and groups; the package works
// on Windows only and is left out of the compile, see Directory.Build.targets). The local accounts and their groups
// are those of <state>/users.txt; the domain groups that are members of a local group are listed in
// <state>/localgroups.json (local group name -> domain group names). The domain this host reaches is
// <state>/domain.json ({ "Name": "corp.example", "Groups": [ "SBA Admins", ... ] }); without it a domain context
// can't be reached.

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
            : this(contextType, true)
        {
        }

        private PrincipalContext(ContextType contextType, bool connect)
        {
            if (connect && contextType != ContextType.Machine && Domain.Read() == null)
            {
                throw new PrincipalServerDownException("The server could not be contacted.");
            }
            ContextType = contextType;
        }

        /// <summary>The domain's context of the domain groups a local group lists, reached or not.</summary>
        internal static PrincipalContext DomainOfMembers { get; } = new PrincipalContext(ContextType.Domain, false);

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

        /// <summary>
        /// A domain group of domain.json, or the local group users.txt accounts or localgroups.json domain groups
        /// belong to, with them as its members; null when there is none.
        /// </summary>
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            if (context.ContextType != ContextType.Machine)
            {
                Domain domain = Domain.Read();
                return domain?.Groups?.Contains(identityValue, StringComparer.OrdinalIgnoreCase) == true ? new GroupPrincipal(context) { Name = identityValue } : null;
            }
            List<LogonAccount> members = LocalAccounts().Where(account => account.Groups.Contains(identityValue, StringComparer.OrdinalIgnoreCase)).ToList();
            List<string> domainMembers = LocalGroups().GetValueOrDefault(identityValue) ?? new List<string>();
            if (members.Count == 0 && domainMembers.Count == 0)
            {
                return null;
            }
            var group = new GroupPrincipal(context) { Name = identityValue };
            members.ForEach(account => group.Members.Add(new UserPrincipal(context) { Name = account.User }));
            domainMembers.ForEach(name => group.Members.Add(new GroupPrincipal(PrincipalContext.DomainOfMembers) { Name = name }));
            return group;
        }

        /// <summary>
        /// Adds the group to users.txt for each local account among the members, and the domain groups among
        /// them to the group in localgroups.json.
        /// </summary>
        public void Save()
        {
            lock (HostState.Lock)
            {
                Dictionary<string, List<string>> localGroups = LocalGroups();
                List<string> domainMembers = localGroups.GetValueOrDefault(Name) ?? new List<string>();
                domainMembers.AddRange(Members.Where(m => m is GroupPrincipal && m.ContextType == ContextType.Domain).Select(m => m.Name)
                    .Where(name => !domainMembers.Contains(name, StringComparer.OrdinalIgnoreCase)).ToList());
                if (domainMembers.Count > 0)
                {
                    localGroups[Name] = domainMembers;
                    HostState.WriteJson(HostState.PathOf("localgroups.json"), localGroups);
                }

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

        private static Dictionary<string, List<string>> LocalGroups()
        {
            return new Dictionary<string, List<string>>(HostState.ReadJson<Dictionary<string, List<string>>>(HostState.PathOf("localgroups.json")), StringComparer.OrdinalIgnoreCase);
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

        /// <summary>The groups of the filter's context when the filter is a group: the domain's, or the local ones the users.txt accounts belong to.</summary>
        public PrincipalSearchResult<Principal> FindAll()
        {
            IEnumerable<string> groups = !(_queryFilter is GroupPrincipal) ? Enumerable.Empty<string>()
                : _queryFilter.ContextType != ContextType.Machine ? Domain.Read()?.Groups ?? new List<string>()
                : HostState.ReadLines(HostState.PathOf("users.txt")).Where(line => !line.StartsWith("#"))
                    .SelectMany(line => line.Split('\t').Skip(2).Take(1)).SelectMany(list => list.Split(','))
                    .Select(group => group.Trim()).Where(group => group.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);
            return new PrincipalSearchResult<Principal>(groups.Select(group => GroupPrincipal.FindByIdentity(_queryFilter.Context, IdentityType.Name, group)).Where(group => group != null));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The domain of domain.json.</summary>
    internal sealed class Domain
    {
        public string Name { get; set; }

        public List<string> Groups { get; set; }

        /// <summary>Null when this host reaches no domain.</summary>
        public static Domain Read()
        {
            return System.IO.File.Exists(HostState.PathOf("domain.json")) ? HostState.ReadJson<Domain>(HostState.PathOf("domain.json")) : null;
        }
    }
}
