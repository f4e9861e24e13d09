// Stand-in for WindowsFirewallHelper: the Windows firewall is a host these machines lack, and no
// registry here serves the package. Only the members that CVApp.UpdateFirewall calls; the rules
// are kept in memory for the life of the process.
using System.Collections.Generic;

namespace WindowsFirewallHelper
{
    public enum FirewallAction { Block, Allow }

    public enum FirewallDirection { Inbound, Outbound }

    public enum FirewallProtocol { TCP, UDP }

    public enum FirewallProfiles { Domain, Private, Public }

    public interface IRule
    {
        string Name { get; }
        bool IsEnable { get; }
        FirewallDirection Direction { get; }
        FirewallAction Action { get; }
        FirewallProtocol Protocol { get; }
        ushort[] LocalPorts { get; }
    }

    public class FirewallProfile
    {
        public FirewallProfiles Type { get; } = FirewallProfiles.Private;
    }

    public class FirewallManager
    {
        public static FirewallManager Instance { get; } = new FirewallManager();

        public ICollection<IRule> Rules { get; } = new List<IRule>();

        public FirewallProfile GetProfile()
        {
            return new FirewallProfile();
        }

        public IRule CreatePortRule(FirewallProfiles profiles, string name, FirewallAction action, ushort port, FirewallProtocol protocol)
        {
            return new PortRule { Name = name, Action = action, Protocol = protocol, LocalPorts = new[] { port } };
        }

        private class PortRule : IRule
        {
            public string Name { get; set; }
            public bool IsEnable => true;
            public FirewallDirection Direction => FirewallDirection.Inbound;
            public FirewallAction Action { get; set; }
            public FirewallProtocol Protocol { get; set; }
            public ushort[] LocalPorts { get; set; }
        }
    }
}
