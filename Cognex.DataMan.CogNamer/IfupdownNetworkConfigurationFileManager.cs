/*
 * Reads /etc/network/interfaces in ifupdown format at construction, turning each "iface eth..."
 * stanza declared dhcp or static into a NetworkInterfaceDefinition. Save does not merge with the
 * file; it regenerates the whole file from a loopback stanza plus one "auto" and "iface" stanza
 * per definition. Lines outside these stanzas are therefore lost on save. Each static definition
 * is first checked to have its gateway in the same subnet as its address. Unlike the dhcpcd
 * manager, adapters absent from the file are not added, and NameServer is neither read nor
 * written. Output goes to a temp file that is then copied over the original.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Cognex.DataMan.CogNamer
{
    public class IfupdownNetworkConfigurationFileManager : INetworkConfigurationFileManager
    {
        /// <summary>
        /// The Logger instance for this class.
        /// </summary>
        private readonly Logging.ILogger _logger = CogNamerEnvironment.Logger.ForType<IfupdownNetworkConfigurationFileManager>();

        /// <summary>
        /// The path to the network interface configuration file.
        /// </summary>
        private const string _interfacesFileName = "/etc/network/interfaces";
        /// <summary>
        /// The temp /etc/network/interfaces file.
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
        /// Creates a new IfupdownNetworkConfigurationFileManager object.
        /// </summary>
        public IfupdownNetworkConfigurationFileManager()
        {
            // This throws if the file cannot be opened, so no instance exists without a readable
            // file.
            _interfaces = GetInterfaces();
        }

        /// <inheritdoc />
        public void Save()
        {
            // Rebuild the configuration file
            var sb = new StringBuilder();
            sb.AppendLine("# The loopback interface");
            sb.AppendLine("auto lo");
            sb.AppendLine("iface lo inet loopback");
            sb.AppendLine("");
            sb.AppendLine("# Ethernet interfaces");
            // Stanzas are written in the order they were parsed, which is their order in the
            // original file.
            foreach(var iface in _interfaces)
            {
                // One invalid port aborts the whole save with an exception, leaving the file on
                // disk unchanged.
                if (!IsGatewayAddressValid(iface))
                {
                    _logger.Error($"Interface {iface.Name} is not valid. IP address or gateway are may not match the netmask.");
                    throw new InvalidOperationException($"Interface {iface.Name} is not valid.");
                }

                // In ifupdown, "auto" marks the interface to be brought up by "ifup -a" at boot.
                sb.AppendLine("auto " + iface.Name);
                if (iface.IsDhcpEnabled)
                {
                    // Set up the interface for DHCP
                    sb.AppendLine("iface " + iface.Name + " inet dhcp");
                    // On a single-line /proc/cmdline, grep -v succeeds only when no "ip=a.b.c.d"
                    // argument is present. A failing pre-up command stops ifupdown from
                    // configuring the interface, so DHCP is skipped when the kernel command line
                    // sets an address.
                    sb.AppendLine("\tpre-up /bin/grep -v -e \"ip=[0-9]\\+\\.[0-9]\\+\\.[0-9]\\+\\.[0-9]\\+\" /proc/cmdline > /dev/null");
                    sb.AppendLine("\thostname 'hostname'");
                }
                else
                {
                    // Set up the interface with a static IP address
                    sb.AppendLine("iface " + iface.Name + " inet static");
                    sb.AppendLine(string.Format("\taddress {0}", iface.IpAddress));
                    sb.AppendLine(string.Format("\tnetmask {0}", iface.SubnetMask));
                    // Any is the parse default for a missing gateway line, so it is omitted here
                    // to round-trip.
                    if (!IPAddress.Any.Equals(iface.DefaultGateway) && !IPAddress.None.Equals(iface.DefaultGateway))
                    {
                        sb.AppendLine(string.Format("\tgateway {0}", iface.DefaultGateway));
                    }
                }
                // The blank line ends the stanza; both section parsers read until an empty line.
                sb.AppendLine();
            }

            _logger.Debug($"Save", $"Writing /etc/network/interfaces to disk");
            try
            {
                lock(this)
                {
                    // Writing the whole text to the temp file first means a failure while writing
                    // leaves the real file as it was; the lock serializes Save calls on this
                    // instance that share the fixed temp name.
                    File.WriteAllText(_interfacesTempFileName, sb.ToString());
                    File.Copy(_interfacesTempFileName, _interfacesFileName, true);
                }
            }
            catch(Exception e)
            {
                // Failures are logged and passed on to the caller.
                _logger.Error("Save", $"Error saving /etc/network/interfaces: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Checks if the gateway and ip address valid for the specified subnet mask.
        /// </summary>
        private bool IsGatewayAddressValid(NetworkInterfaceDefinition nic)
        {
            // A DHCP port, or a static one with no gateway (Any), has nothing to compare.
            if (nic.IsDhcpEnabled || nic.DefaultGateway.Equals(IPAddress.Any))
            {
                return true;
            }

            // BitConverter uses the machine's byte order, but it is the same for all three values,
            // so masking and comparing byte by byte still works.
            var ipRaw = BitConverter.ToUInt32(nic.IpAddress.GetAddressBytes(), 0);
            var gatewayRaw = BitConverter.ToUInt32(nic.DefaultGateway.GetAddressBytes(), 0);
            var netmaskRaw = BitConverter.ToUInt32(nic.SubnetMask.GetAddressBytes(), 0);

            return (ipRaw & netmaskRaw) == (gatewayRaw & netmaskRaw);
        }

        /// <summary>
        /// Parses the file contents into the file sections.
        /// </summary>
        private List<NetworkInterfaceDefinition> GetInterfaces()
        {
            var result = new List<NetworkInterfaceDefinition>();

            _logger.Debug("GetInterfaces", $"Parsing /etc/network/interfaces...");

            using (var reader = new StreamReader(_interfacesFileName))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The same reader is passed on, so a parsed stanza's lines are consumed there
                    // and not scanned again here.
                    if (line.StartsWith("iface eth"))
                    {
                        var section = ParseInterfaceSection(line, reader);
                        if (section != null)
                        {
                            result.Add(section);
                        }
                    }
                }
            }

            _logger.Debug("GetInterfaces", $"Parsed {result.Count} sections from {_interfacesFileName}.");
            return result;
        }

        private NetworkInterfaceDefinition ParseInterfaceSection(string line, StreamReader reader)
        {
            // Only the header's ending is checked. A stanza of any other method, such as "manual",
            // returns null without consuming its lines.
            if(line.EndsWith("dhcp"))
            {
                return ParseDhcpInterfaceSection(line, reader);
            }
            if(line.EndsWith("static"))
            {
                return ParseStaticInterfaceSection(line, reader);
            }
            return null;
        }

        private NetworkInterfaceDefinition ParseDhcpInterfaceSection(string line, StreamReader reader)
        {
            // The name is the word after "iface ", such as "eth0" or "eth10".
            var interfaceName = line.Substring(6).Split(' ')[0];

            // DHCP configurations currently do not have any settings that we need to preserve, 
            // so the lines of the section are skipped
            while (!string.IsNullOrEmpty(line)) 
            {
                line = reader.ReadLine();
            }

            _logger.Debug("ParseDhcpInterfaceSection", $"Successfully parsed DHCP section for {interfaceName}.");
            return new NetworkInterfaceDefinition()
            {
                Name = interfaceName,
                IsDhcpEnabled = true
            };
        }

        private NetworkInterfaceDefinition ParseStaticInterfaceSection(string line, StreamReader reader)
        {
            // Skips the 6 characters of "iface ", so "iface eth0 inet static" gives "eth0".
            var interfaceName = line.Substring(6).Split(' ')[0];

            // Get a list of settings that the /etc/network/interfaces file has has for this interface
            var lines = new Dictionary<string, string>();
            while (!string.IsNullOrEmpty(line))
            {
                line = reader.ReadLine();
                if(line != null)
                {
                    line = line.Replace("\t", "").Trim();
                    var index = line.IndexOf(' ');
                    if (index != -1)
                    {
                        var key = line.Substring(0, index).Trim();
                        var value = line.Substring(index).Trim();
                        // Unlike the dhcpcd parser, which keeps the last value, a repeated key
                        // rejects the whole stanza.
                        if (lines.Any(p => p.Key == key))
                        {
                            _logger.Error("ParseStaticInterfaceSection", "Duplicate key under section " + interfaceName + " (" + key + ")! Skipping section.");
                            return null;
                        }
                        lines.Add(key, value);
                    }
                }
            }

            //
            // Detect the IP address
            //
            if (!lines.Any(p => p.Key == "address") || !lines.Any(p => p.Key == "netmask"))
            {
                _logger.Error("ParseStaticInterfaceSection", "Mandatory setting (address, netmask) were not provided for " + interfaceName + " (" + interfaceName + ")! Skipping section.");
                return null;
            }
            if (!IPAddress.TryParse(lines["address"], out var address))
            {
                _logger.Error("ParseStaticInterfaceSection", $"Mandatory setting 'address' for {interfaceName} is" +
                    $" not parsable ({lines["address"]})! Skipping section.");
                return null;
            }
            if(!IPAddress.TryParse(lines["netmask"], out var netmask))
            {
                _logger.Error("ParseStaticInterfaceSection", "Mandatory setting 'netmask' for " + interfaceName + " is not " +
                    "parsable (" + lines["netmask"] + ")! Skipping section.");
                return null;
            }

            //
            // Detect the gateway address
            //
            var gateway = IPAddress.Any;
            // A missing gateway stays Any, which both Save and IsGatewayAddressValid treat as no
            // gateway.
            if (lines.Any(p => p.Key == "gateway") && 
                !IPAddress.TryParse(lines["gateway"], out gateway))
            {
                _logger.Error("ParseStaticInterfaceSection", "Optional setting 'gateway' for " + interfaceName + " is not parsable (" + lines["gateway"] + ")! Skipping section.");
                return null;
            }

            _logger.Debug("ParseStaticInterfaceSection", $"Successfully parsed STATIC section for {interfaceName}" +
                $" ({address}; {netmask}; {gateway}).");
            return new NetworkInterfaceDefinition
            {
                Name = interfaceName,
                IsDhcpEnabled = false,
                IpAddress = address,
                SubnetMask = netmask,
                DefaultGateway = gateway
            };
        }
    }
}
