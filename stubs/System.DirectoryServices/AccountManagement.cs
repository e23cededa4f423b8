// Stand-in Windows host: System.DirectoryServices.AccountManagement over the state file's local
// accounts and groups. No domain controller can be reached, so a Domain context is down.
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;
using Newtonsoft.Json.Linq;
using WindowsStandIn;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
        {
            if (contextType == ContextType.Domain)
                throw new PrincipalServerDownException("The server could not be contacted.");
            if (contextType != ContextType.Machine)
                throw new ArgumentException("Unknown context type.", nameof(contextType));
            ContextType = contextType;
        }

        public ContextType ContextType { get; }

        public void Dispose()
        {
        }
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        internal Principal(PrincipalContext context, JObject entry)
        {
            Context = context;
            Name = (string)entry["Name"];
            Sid = new SecurityIdentifier((string)entry["SID"]);
        }

        public PrincipalContext Context { get; }

        public string Name { get; }

        public string SamAccountName
        {
            get { return Name; }
        }

        public SecurityIdentifier Sid { get; }

        public override string ToString()
        {
            return Name;
        }

        public void Dispose()
        {
        }
    }

    public class GroupPrincipal : Principal
    {
        internal GroupPrincipal(PrincipalContext context, JObject group) : base(context, group)
        {
        }
    }

    public class UserPrincipal : Principal
    {
        private readonly JArray groups;

        private UserPrincipal(PrincipalContext context, JObject account) : base(context, account)
        {
            groups = account["Groups"] as JArray ?? new JArray();
        }

        /// <summary>The local account by name, COMPUTER\name or SID; null when there is none.</summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (identityValue == null)
                throw new ArgumentNullException(nameof(identityValue));
            JObject account = LocalMachine.FindAccount(StandInState.Load(), identityValue);
            return account == null ? null : new UserPrincipal(context, account);
        }

        /// <summary>The account's groups that exist in the state's groups list.</summary>
        public PrincipalSearchResult<Principal> GetAuthorizationGroups()
        {
            JObject state = StandInState.Load();
            List<Principal> found = new List<Principal>();
            foreach (JToken name in groups)
            {
                JObject group = LocalMachine.FindGroup(state, (string)name);
                if (group != null)
                    found.Add(new GroupPrincipal(Context, group));
            }
            return new PrincipalSearchResult<Principal>(found);
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> items;

        internal PrincipalSearchResult(List<T> items)
        {
            this.items = items;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
