// Stand-in Windows host: System.DirectoryServices.ActiveDirectory Domain.GetComputerDomain, from
// the state file's Win32_ComputerSystem PartOfDomain and Domain.
using Newtonsoft.Json.Linq;
using WindowsStandIn;

namespace System.DirectoryServices.ActiveDirectory
{
    public class Domain
    {
        private Domain(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static Domain GetComputerDomain()
        {
            JObject computer = LocalMachine.ComputerSystem(StandInState.Load());
            if (!((bool?)computer["PartOfDomain"] ?? false))
                throw new ActiveDirectoryObjectNotFoundException("The local computer is not joined to a domain or the domain cannot be contacted.");
            return new Domain((string)computer["Domain"]);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message)
        {
        }
    }
}
