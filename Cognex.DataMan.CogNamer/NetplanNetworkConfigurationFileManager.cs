/*
 * Reads the netplan YAML file into a list of port definitions when the object is built, exposes
 * that list, and on Save writes a new YAML file from it. The constructor calls GetInterfaces,
 * which maps the file through YamlDotNet onto the nested Yaml classes and turns each ethernets
 * entry into a DHCP or static definition, with the static prefix length becoming a subnet mask.
 * Any exception during that read is caught and sets _readFailed, and Save then refuses to write.
 * Otherwise Save checks each static port's gateway against its mask and builds the text. It turns
 * masks back into prefix lengths with SubnetMaskToCIDR, then writes the file under a lock on the
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Cognex.DataMan.CogNamer
{
    /// <summary>
    /// Provides access to the Netplan network configuration file.
    /// </summary>
    public class NetplanNetworkConfigurationFileManager : INetworkConfigurationFileManager
    {
        /// <summary>
        /// The Logger instance for this class.
        /// </summary>
        private readonly Logging.ILogger _logger = CogNamerEnvironment.Logger.ForType<NetplanNetworkConfigurationFileManager>();

        /// <summary>
        /// The path to the network interface configuration file.
        /// </summary>
        private const string _interfacesFileName = "/etc/netplan/01-netcfg.yaml";

        /// <summary>
        /// Stores the file sections.
        /// </summary>
        private readonly List<NetworkInterfaceDefinition> _interfaces = new List<NetworkInterfaceDefinition>();

        /// <summary>
        /// True when the file could not be read whole, so that Save does not drop the ports it missed.
        /// </summary>
        private bool _readFailed;

        /// <inheritdoc />
        public IEnumerable<NetworkInterfaceDefinition> InterfaceDefinitions
        {
            // Hands out the list this object holds, not a copy, so the entries callers see are the
            // same objects Save writes.
            get { return _interfaces; }
        }

        /// <summary>
        /// Creates a new NetplanNetworkConfigurationFileManager object.
        /// </summary>
        public NetplanNetworkConfigurationFileManager()
        {
            // Each loaded port is logged once to help diagnose the configuration that was read.
            _interfaces = GetInterfaces();
            foreach(var networkInterface in _interfaces)
            {
                // DHCP ports log an empty address part, because the addresses stored for them are
                // only placeholders.
                var addresses = string.Empty;
                if(!networkInterface.IsDhcpEnabled)
                {
                    addresses = string.Format("[{0} {1} {2}]", networkInterface.IpAddress, networkInterface.SubnetMask, networkInterface.DefaultGateway);
                }
                _logger.Debug($"{networkInterface.Name}: DHCP={networkInterface.IsDhcpEnabled} {addresses}");
            }
        }

        /// <inheritdoc />
        public void Save()
        {
            // A partial or empty list would otherwise overwrite the file and silently remove the
            // ports that failed to parse, so the save stops with an exception instead.
            if (_readFailed)
            {
                throw new InvalidOperationException($"{_interfacesFileName} was not read whole and is left as it is.");
            }

            var sb = new StringBuilder();
            // The YAML depends on this indentation: ports sit four spaces in under "ethernets",
            // and their settings sit six spaces in.
            sb.AppendLine("network:");
            sb.AppendLine("  version: 2");
            // The file is rewritten from scratch with fixed headers, so other settings in the YAML
            // are not preserved.
            sb.AppendLine("  renderer: networkd");
            sb.AppendLine("  ethernets:");

            foreach (var iface in _interfaces)
            {
                // One port whose address and gateway do not fit the mask aborts the whole save with
                // an exception and leaves the file as it was.
                if(!IsGatewayAddressValid(iface))
                {
                    _logger.Error($"Interface {iface.Name} is not valid. IP address or gateway are may not match the netmask.");
                    throw new InvalidOperationException($"Interface {iface.Name} is not valid.");
                }

                sb.AppendLine("    " + iface.Name + ":");
                // DHCP ports get only the two DHCP flags, so any addresses they hold are not
                // written.
                if (iface.IsDhcpEnabled)
                {
                    sb.AppendLine("      dhcp4: yes");
                    sb.AppendLine("      dhcp6: no");
                }
                else
                {
                    sb.AppendLine("      dhcp4: no");
                    sb.AppendLine("      dhcp6: no");
                    sb.AppendLine(string.Format("      addresses: [{0}/{1}]", iface.IpAddress, SubnetMaskToCIDR(iface.SubnetMask)));
                    // GetInterfaces stores IPAddress.Any when gateway4 is absent, so this keeps
                    // such a port without a gateway line after a read and save. IPAddress.None is
                    // left out the same way.
                    if(!IPAddress.Any.Equals(iface.DefaultGateway) && !IPAddress.None.Equals(iface.DefaultGateway))
                    {
                        sb.AppendLine(string.Format("      gateway4: {0}", iface.DefaultGateway));
                    }
                }
            }

            _logger.Debug("Save", $"Writing /etc/netplan/01-netcfg.yaml to disk");
            try
            {
                // Save calls made through this same object write the file one at a time.
                lock(this)
                {
                    // Unlike the other managers, this writes the live file directly with no temp
                    // file, so a failed write can leave it partial.
                    File.WriteAllText(_interfacesFileName, sb.ToString());
                }
            } 
            catch(Exception e)
            {
                // The error is logged and then rethrown, so the caller still learns that the save
                // failed.
                _logger.Error("Save", $"Error saving /etc/netplan/01-netcfg.yaml: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Checks if the gateway and ip address valid for the specified subnet mask.
        /// </summary>
        private bool IsGatewayAddressValid(NetworkInterfaceDefinition nic)
        {
            // DHCP ports and ports with no gateway (IPAddress.Any) pass without any address check.
            if (nic.IsDhcpEnabled || nic.DefaultGateway.Equals(IPAddress.Any))
            {
                return true;
            }

            // Byte order does not matter here because all three values are converted the same way
            // before masking.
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
            // Entries are added as they parse, so after a failure this holds the ports read before
            // the error.
            var result = new List<NetworkInterfaceDefinition>();

            _logger.Debug("GetInterfaces", $"Parsing /etc/netplan/01-netcfg.yaml...");
            try
            {
                // Unknown YAML keys are ignored, so extra netplan settings do not stop parsing;
                // they are still dropped on save.
                var deserializer = new DeserializerBuilder()
                .WithNamingConvention(new CamelCaseNamingConvention())
                .IgnoreUnmatchedProperties()
                .Build();

                var yamlContents = File.ReadAllText(_interfacesFileName);
                // Any parse failure, such as a missing file, a missing ethernets key or a bad
                // address, is caught below and yields an empty or partial list that Save refuses.
                var yamlConfig = deserializer.Deserialize<YamlNetwork>(yamlContents);
                foreach (var entry in yamlConfig.Network.Ethernets)
                {
                    // The dictionary keys are plain objects, so a key that is not a string gives a
                    // null name.
                    var interfaceName = entry.Key as string;
                    // Only the exact strings "yes" and "true" count as DHCP; any other value, or
                    // none, is read as static.
                    if (entry.Value.Dhcp4 == "yes" || entry.Value.Dhcp4 == "true")
                    {
                        // DHCP ports get IPAddress.Any for all three addresses, so the fields hold
                        // a defined value even though neither the logging nor Save uses them.
                        result.Add(new NetworkInterfaceDefinition()
                        {
                            Name = interfaceName,
                            IsDhcpEnabled = true,
                            IpAddress = IPAddress.Any,
                            SubnetMask = IPAddress.Any,
                            DefaultGateway = IPAddress.Any
                        });
                    }
                    else
                    {
                        // Only the first address is used, in "address/prefix" form; a static port
                        // with no addresses throws here.
                        var addressWithCidr = entry.Value.Addresses.First().Split(new char[] { '/' });

                        var ip = IPAddress.Parse(addressWithCidr[0]);
                        // An address with no slash, or a suffix that is not a number, throws here
                        // as well and ends the read through the catch below.
                        var mask = CogNamerUtils.CIDRToSubnetMask(int.Parse(addressWithCidr[1]));
                        // A missing gateway4 becomes IPAddress.Any, which IsGatewayAddressValid
                        // and Save both read as having no gateway.
                        var gateway = entry.Value.Gateway4 != null ? IPAddress.Parse(entry.Value.Gateway4) : IPAddress.Any;

                        result.Add(new NetworkInterfaceDefinition()
                        {
                            Name = interfaceName,
                            IsDhcpEnabled = false,
                            IpAddress = ip,
                            SubnetMask = mask,
                            DefaultGateway = gateway
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // The whole exception is passed to the logger, not only its message, to help
                // diagnose which entry broke the read.
                _logger.Error(e, "Error reading /etc/netplan/01-netcfg.yaml: " + e.Message);
                // This flag is never cleared, so every later Save on this object throws.
                _readFailed = true;
            }

            // On failure this returns the partial list rather than null, so InterfaceDefinitions
            // still shows what was read.
            return result;
        }

        /// <summary>
        /// Converts a subnet mask into the corresponding CIDR.
        /// </summary>
        private static int SubnetMaskToCIDR(IPAddress subnetMask)
        {
            // An IPv4 mask gives four bytes in written order, so v0 is the first octet and v3 the
            // last.
            var bytes = subnetMask.GetAddressBytes();
            var v0 = bytes[0];
            var v1 = bytes[1];
            var v2 = bytes[2];
            var v3 = bytes[3];

            // Works from the last byte backwards: the first non-zero byte found holds the
            // boundary, and its lowest set bit decides the length.
            if (v3 == 0)
            {
                if (v2 == 0)
                {
                    if (v1 == 0)
                    {
                        // Zero in all four bytes can only mean no network bits at all.
                        if (v0 == 0)
                        {
                            // netmask is 0.0.0.0
                            return 0;
                        }
                        else if ((v0 & 1) == 0)
                        {
                            if ((v0 & 2) == 0)
                            {
                                if ((v0 & 4) == 0)
                                {
                                    if ((v0 & 8) == 0)
                                    {
                                        if ((v0 & 16) == 0)
                                        {
                                            if ((v0 & 32) == 0)
                                            {
                                                if ((v0 & 64) == 0)
                                                {
                                                    return 1;
                                                }
                                                else
                                                {
                                                    return 2;
                                                }
                                            }
                                            else
                                            {
                                                return 3;
                                            }
                                        }
                                        else
                                        {
                                            return 4;
                                        }
                                    }
                                    else
                                    {
                                        return 5;
                                    }
                                }
                                else
                                {
                                    return 6;
                                }
                            }
                            else
                            {
                                return 7;
                            }
                        }
                        else
                        {
                            // An odd first byte with the other three bytes zero gives 8, as with
                            // 255.0.0.0.
                            return 8;
                        }
                    }
                    else if ((v1 & 1) == 0)
                    {
                        if ((v1 & 2) == 0)
                        {
                            if ((v1 & 4) == 0)
                            {
                                if ((v1 & 8) == 0)
                                {
                                    if ((v1 & 16) == 0)
                                    {
                                        if ((v1 & 32) == 0)
                                        {
                                            if ((v1 & 64) == 0)
                                            {
                                                // Bytes 2 to 4 reached here with only bit 128 of the
                                                // second byte set give 9, as with 255.128.0.0.
                                                return 9;
                                            }
                                            else
                                            {
                                                return 10;
                                            }
                                        }
                                        else
                                        {
                                            return 11;
                                        }
                                    }
                                    else
                                    {
                                        return 12;
                                    }
                                }
                                else 
                                {
                                    return 13;
                                }
                            }
                            else 
                            {
                                return 14;
                            }
                        }
                        else
                        {
                            return 15;
                        }
                    }
                    else
                    {
                        // An odd second byte with the last two bytes zero gives 16, as with
                        // 255.255.0.0.
                        return 16;
                    }
                }
                else if((v2 & 1) == 0)
                {
                    if ((v2 & 2) == 0)
                    {
                        if ((v2 & 4) == 0)
                        {
                            if ((v2 & 8) == 0)
                            {
                                if ((v2 & 16) == 0)
                                {
                                    if ((v2 & 32) == 0)
                                    {
                                        if ((v2 & 64) == 0)
                                        {
                                            return 17;
                                        }
                                        else
                                        {
                                            return 18;
                                        }
                                    }
                                    else 
                                    {
                                        return 19;
                                    }
                                }
                                else
                                {
                                    return 20;
                                }
                            }
                            else
                            {
                                return 21;
                            }
                        }
                        else
                        {
                            return 22;
                        }
                    }
                    else
                    {
                        return 23;
                    }
                }
                else
                {
                    // An odd third byte with a zero last byte gives 24, as with 255.255.255.0.
                    return 24;
                }
            }
            else if ((v3 & 1) == 0)
            {
                if ((v3 & 2) == 0)
                {
                    if ((v3 & 4) == 0)
                    {
                        if ((v3 & 8) == 0)
                        {
                            if ((v3 & 16) == 0)
                            {
                                if ((v3 & 32) == 0)
                                {
                                    if ((v3 & 64) == 0)
                                    {
                                        return 25;
                                    }
                                    else
                                    {
                                        return 26;
                                    }
                                }
                                else
                                {
                                    return 27;
                                }
                            }
                            else
                            {
                                return 28;
                            }
                        }
                        else
                        {
                            return 29;
                        }
                    }
                    else
                    {
                        return 30;
                    }
                }
                else
                {
                    return 31;
                }
            }
            else
            {
                // An odd last byte gives the full 32, as with 255.255.255.255.
                return 32;
            }
        }

        /// <summary>
        /// YAML data structure.
        /// </summary>
        private class YamlNetwork
        {
            /// <summary>
            /// Aliases with naming conventions off keep the lowercase netplan keys, independent of
            /// the camel-case convention.
            /// </summary>
            [YamlMember(Alias = "network", ApplyNamingConventions = false)]
            public YamlNetworkItem Network { get; set; }
        }

        /// <summary>
        /// YAML data structure.
        /// </summary>
        private class YamlNetworkItem
        {
            /// <summary>
            /// These are held as strings straight from the YAML, and Save writes fixed values for
            /// version and renderer rather than these.
            /// </summary>
            [YamlMember(Alias = "version", ApplyNamingConventions = false)]
            public string Version { get; set; }
            [YamlMember(Alias = "renderer", ApplyNamingConventions = false)]
            public string Renderer { get; set; }
            /// <summary>
            /// Each key is the port name as written under "ethernets", and each value holds that
            /// port's settings.
            /// </summary>
            [YamlMember(Alias = "ethernets", ApplyNamingConventions = false)]
            public Dictionary<object, YamlEthernets> Ethernets { get; set; }
        }

        /// <summary>
        /// YAML data structure.
        /// </summary>
        private class YamlEthernets
        {
            /// <summary>
            /// Kept as text, so GetInterfaces decides DHCP by comparing strings.
            /// </summary>
            [YamlMember(Alias = "dhcp4", ApplyNamingConventions = false)]
            public string Dhcp4 { get; set; }
            [YamlMember(Alias = "dhcp6", ApplyNamingConventions = false)]
            public string Dhcp6 { get; set; }
            /// <summary>
            /// Each entry has the form "address/prefix", and GetInterfaces reads only the first
            /// one.
            /// </summary>
            [YamlMember(Alias = "addresses", ApplyNamingConventions = false)]
            public IEnumerable<string> Addresses { get; set; }
            /// <summary>
            /// Left null when the key is missing, which GetInterfaces turns into IPAddress.Any.
            /// </summary>
            [YamlMember(Alias = "gateway4", ApplyNamingConventions = false)]
            public string Gateway4 { get; set; }
        }
    }
}
