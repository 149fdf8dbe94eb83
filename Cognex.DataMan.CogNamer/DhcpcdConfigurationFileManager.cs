/*
 * Reads /etc/dhcpcd.conf once at construction and turns each "interface eth..." section with a
 * valid static ip_address into a static NetworkInterfaceDefinition. Every other adapter the system
 * reports whose name starts with "eth" is added as DHCP-enabled. Callers change the returned
 * definition objects through InterfaceDefinitions, then call Save. Save re-reads the file, drops
 * the eth sections and appends one static section per non-DHCP definition. A DHCP definition is
 * written as no section at all, which is how GetInterfaces reads an eth adapter that is missing
 * from the file. The result goes to a temp file that is then copied over the original.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace Cognex.DataMan.CogNamer
{
    public class DhcpcdConfigurationFileManager : INetworkConfigurationFileManager
    {
        /// <summary>
        /// The Logger instance for this class.
        /// </summary>
        private readonly Logging.ILogger _logger = CogNamerEnvironment.Logger.ForType<DhcpcdConfigurationFileManager>();

        /// <summary>
        /// The path to the network interface configuration file.
        /// </summary>
        private const string _interfacesFileName = "/etc/dhcpcd.conf";

        /// <summary>
        /// The temp /etc/dhcpcd.conf file.
        /// </summary>
        private const string _interfacesTempFileName = _interfacesFileName + ".tmp";

        /// <summary>
        /// Stores the file sections.
        /// </summary>
        private readonly List<NetworkInterfaceDefinition> _interfaces = new List<NetworkInterfaceDefinition>();

        /// <inheritdoc />
        public IEnumerable<NetworkInterfaceDefinition> InterfaceDefinitions
        {
            get { return _interfaces; }
        }

        /// <summary>
        /// Creates a new DhcpcdConfigurationFileManager object.
        /// </summary>
        public DhcpcdConfigurationFileManager()
        {
            // Replaces the empty list from the field initializer with the parsed one. This throws
            // if /etc/dhcpcd.conf cannot be opened, so no instance exists without a readable file.
            _interfaces = GetInterfaces();
        }

        /// <inheritdoc />
        public void Save()
        {
            // The file is read again here rather than reusing what the constructor saw, so non-eth
            // lines changed on disk since then are kept.
            var orgLines = File.ReadAllLines(_interfacesFileName);
            var sb = new StringBuilder();
            var inEthSection = false;

            foreach (var line in orgLines)
            {
                // The eth sections, each up to its first empty line as GetInterfaces reads them,
                // are dropped and regenerated below; all other lines are kept.
                if (line.StartsWith("interface eth"))
                {
                    // The flag is set before the keep check below, so the header line itself is
                    // dropped too.
                    inEthSection = true;
                }
                else if (inEthSection && string.IsNullOrEmpty(line))
                {
                    // For example, "interface eth0", then "static ip_address=...", then "" drops
                    // all three lines; the blank line is skipped by the continue, and the lines
                    // after it are kept again.
                    inEthSection = false;
                    continue;
                }
                if (!inEthSection)
                {
                    sb.AppendLine(line);
                }
            }

            // Regenerated sections go at the end of the file, in list order, whatever their
            // position was before.
            foreach (var iface in _interfaces)
            {
                if (!iface.IsDhcpEnabled)
                {
                    sb.AppendLine("interface " + iface.Name);
                    // The value after the slash is what ParseInterfaceSection later reads as an
                    // int and turns back into a mask, so the two conversions must stay inverse.
                    sb.AppendLine(string.Format("static ip_address={0}/{1}", iface.IpAddress, CogNamerUtils.SubnetMaskToCIDR(iface.SubnetMask)));
                    // Any is what the parser stores when "routers" is absent, so it means no
                    // gateway and no line is written.
                    if (!IPAddress.Any.Equals(iface.DefaultGateway) && !IPAddress.None.Equals(iface.DefaultGateway))
                    {
                        sb.AppendLine(string.Format("static routers={0}", iface.DefaultGateway));
                    }
                    if(iface.NameServer != null && !IPAddress.Any.Equals(iface.NameServer) && !IPAddress.None.Equals(iface.NameServer))
                    {
                        // Only one server is written back, because parsing kept just the first
                        // entry of the list.
                        sb.AppendLine(string.Format("static domain_name_servers={0}", iface.NameServer));
                    }
                    // The blank line ends the section; both the skip loop above and
                    // ParseInterfaceSection rely on it to find where a section stops.
                    sb.AppendLine();
                }
            }

            _logger.Debug($"Save: Writing /etc/dhcpcd.conf to disk");
            try
            {
                // The temp file name is fixed, so concurrent Save calls on this instance are
                // serialized to keep them from writing over each other's temp file.
                lock (this)
                {
                    // The full text goes to the temp file first, so a failure while writing leaves
                    // the real file as it was.
                    File.WriteAllText(_interfacesTempFileName, sb.ToString());
                    File.Copy(_interfacesTempFileName, _interfacesFileName, true);
                    File.Delete(_interfacesTempFileName);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and passed on, so callers can tell that the save failed.
                _logger.Error("Save", $"Error saving /etc/dhcpcd.conf: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Parses the file contents into the file sections.
        /// </summary>
        private List<NetworkInterfaceDefinition> GetInterfaces()
        {
            var result = new List<NetworkInterfaceDefinition>();

            _logger.Debug("GetInterfaces: Parsing /etc/dhcpcd.conf...");

            // The reader is shared with ParseInterfaceSection, which consumes lines up to and
            // including the section's blank line, so this loop resumes after the section.
            using (var reader = new StreamReader(_interfacesFileName))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Only eth sections are parsed; Save keeps sections for other interfaces as
                    // they are.
                    if (line.StartsWith("interface eth"))
                    {
                        var section = ParseInterfaceSection(line, reader);
                        if (section != null)
                        {
                            result.Add(section);
                        }
                    }
                }
            }

            // Detect the interfaces that aren't specifically represented in the configuration file
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // A section that failed to parse (null above) adds no entry, so its adapter also
                // lands here as DHCP-enabled.
                if(!result.Any(p => p.Name == nic.Name))
                {
                    // Adapters with other names, such as loopback, are left out entirely.
                    if(nic.Name.StartsWith("eth"))
                    {
                        _logger.Debug($"GetInterfaces: Adding interface {nic.Name} to list as a DHCP-enabled interface, because it is not in /etc/dhcpcd.conf");
                        result.Add(new NetworkInterfaceDefinition() { Name = nic.Name, IsDhcpEnabled = true });
                    }
                }
            }

            _logger.Debug($"GetInterfaces: Parsed {result.Count} sections from {_interfacesFileName}.");
            return result;
        }

        private NetworkInterfaceDefinition ParseInterfaceSection(string line, StreamReader reader)
        {
            // Skips the 10 characters of "interface ", so "interface eth0 " gives "eth0".
            var nicName = line.Substring(10).Trim();
            var lines = new Dictionary<string,string>();

            // Stops at the first empty line or at end of file (null); the header line is
            // non-empty, so at least one line is read.
            while(!string.IsNullOrEmpty(line))
            {
                line = reader.ReadLine();
                if (line != null && line.StartsWith("static "))
                {
                    var staticAndSetting = line.Split(new char[] { ' ' }, 2);
                    if(staticAndSetting.Length == 2)
                    {
                        var kvp = staticAndSetting[1].Split(new char[] { '=' }, 2);
                        if(kvp.Length == 2)
                        {
                            // A repeated key keeps its last value.
                            lines[kvp[0]] = kvp[1];
                        }
                    }
                }
            }

            //
            // Detect the IP address and CIDR
            //
            if (!lines.Any(p => p.Key == "ip_address"))
            {
                _logger.Error("ParseInterfaceSection: Mandatory setting (ip_address) was not provided for " + nicName + " (" + nicName + ")! Skipping section.");
                return null;
            }
            var addressWithCidr = lines["ip_address"].Split(new char[] { '/' });
            if (addressWithCidr.Length != 2 ||
                !IPAddress.TryParse(addressWithCidr[0], out var address) ||
                !int.TryParse(addressWithCidr[1], out var cidr))
            {
                _logger.Error("ParseInterfaceSection: ip_address setting has invalid format (" + lines["ip_address"] + ") for " + nicName + " (" + nicName + ")! Skipping section.");
                return null;
            }

            //
            // Detect the gateway
            //
            var gateway = IPAddress.Any;
            // When "routers" is absent, the short-circuit leaves gateway as Any.
            if (lines.Any(p => p.Key == "routers") &&
                !IPAddress.TryParse(lines["routers"], out gateway))
            {
                _logger.Error("ParseInterfaceSection: Optional setting 'routers' for " + nicName + " is not parsable (" + lines["routers"] + ")! Skipping section.");
                return null;
            }

            //
            // Detect the nameserver; of a space-separated list, the first is taken
            //
            var nameserver = IPAddress.Any;
            if (lines.Any(p => p.Key == "domain_name_servers") &&
                !IPAddress.TryParse(lines["domain_name_servers"].Split(' ')[0], out nameserver))
            {
                _logger.Error("ParseInterfaceSection: Optional setting 'domain_name_servers' for " + nicName + " is not parsable (" + lines["domain_name_servers"] + ")! Skipping section.");
                return null;
            }

            // The stored mask comes from the prefix length; Save converts it back with
            // SubnetMaskToCIDR.
            var netmask = CogNamerUtils.CIDRToSubnetMask(cidr);
            _logger.Debug($"ParseInterfaceSection: Successfully parsed STATIC section for {nicName}" +
                $" ({address}; {netmask}; {gateway}).");
            return new NetworkInterfaceDefinition
            {
                Name = nicName,
                IsDhcpEnabled = false,
                IpAddress = address,
                SubnetMask = netmask,
                DefaultGateway = gateway,
                NameServer = nameserver
            };
        }
    }
}
