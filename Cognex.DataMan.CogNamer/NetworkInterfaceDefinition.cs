/*
 * Mutable settings for one adapter, passed between the configuration file managers and their
 * callers; address fields are set only for static adapters.
 */
using System.Net;

namespace Cognex.DataMan.CogNamer
{
    public class NetworkInterfaceDefinition
    {
        public string Name { get; set; }
        public bool IsDhcpEnabled { get; set; }
        public IPAddress IpAddress { get; set; }
        public IPAddress SubnetMask { get; set; }
        public IPAddress DefaultGateway { get; set; }
        public IPAddress NameServer { get; set; }
    }
}
