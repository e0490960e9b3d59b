// Stand-in for the WindowsFirewallHelper library and the Windows Firewall it drives.
// Only the members the program calls; rules live in memory for the life of the process.
using System;
using System.Collections.Generic;
using System.Net;

namespace WindowsFirewallHelper
{
    public class FirewallManager
    {
        public static FirewallManager Instance { get; } = new FirewallManager();

        public List<FirewallRules.FirewallWASRule> Rules { get; } = new List<FirewallRules.FirewallWASRule>();
    }

    public enum FirewallAction
    {
        Block
    }

    public enum FirewallDirection
    {
        Outbound
    }

    [Flags]
    public enum FirewallProfiles
    {
        Domain = 1,
        Private = 2,
        Public = 4
    }

    public enum FirewallProtocol
    {
        UDP
    }

    public interface IAddress
    {
    }
}

namespace WindowsFirewallHelper.FirewallRules
{
    public class FirewallWASRule
    {
        /// <summary>
        /// This stub keeps only the name and drops the action, direction and profiles arguments,
        /// unlike the library's rule, which keeps all of them.
        /// </summary>
        public FirewallWASRule(string name, FirewallAction action, FirewallDirection direction, FirewallProfiles profiles)
        {
            Name = name;
        }

        public string Name { get; }
        public FirewallProtocol Protocol { get; set; }
        public IAddress[] RemoteAddresses { get; set; }
        public ushort[] RemotePorts { get; set; }
    }
}

namespace WindowsFirewallHelper.Addresses
{
    public class SingleIP : IAddress
    {
        public SingleIP(IPAddress address)
        {
            Address = address;
        }

        public IPAddress Address { get; }
    }

    public class NetworkAddress : IAddress
    {
        public NetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            Address = address;
            SubnetMask = subnetMask;
        }

        public IPAddress Address { get; }
        public IPAddress SubnetMask { get; }
    }
}
