using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Cognex.DataMan.CogNamer
{
  /// <summary>
  ///   Represents network interface information for an individual network interface adapter.
  /// </summary>
  public class NetworkInterfaceInfo
  {
    /// <summary>
    /// Reads live adapter state. Throws InvalidOperationException if the adapter has no IPv4
    /// unicast address, so callers filter first as GetSupportedInterfaces does.
    /// networkInterfaceDefinition may be null.
    /// </summary>
    public NetworkInterfaceInfo(NetworkInterface networkInterface, NetworkInterfaceDefinition networkInterfaceDefinition)
    {
      // Get interface properties
      var ipInterfaceProperties = networkInterface.GetIPProperties();
      var ipv4Properties = ipInterfaceProperties.GetIPv4Properties();
      // Only the first IPv4 address is kept; any further IPv4 addresses on the same adapter are
      // ignored.
      var address = ipInterfaceProperties.UnicastAddresses.First(p => p.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

      // Store properties in this object
      Index = ipv4Properties.Index;
      Id = networkInterface.Id;
      Name = networkInterface.Name;
      IpAddress = address.Address;
      SubnetMask = address.IPv4Mask;
      MacAddress = networkInterface.GetPhysicalAddress();
      DnsServer = ipInterfaceProperties.DnsAddresses.FirstOrDefault(p => p.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ?? IPAddress.Any;
      Gateway = ipInterfaceProperties.GatewayAddresses.FirstOrDefault(p => p.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address ?? IPAddress.Any;
      // Host-wide value, so every interface gets the same domain.
      Domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;

      // DHCP may not be supported on all platforms, but we have a fallback if we can't see the current setting
      try
      {
        IsDhcpEnabled = ipv4Properties.IsDhcpEnabled;
      }
      catch (PlatformNotSupportedException) // .NET Core on Linux doesn't support getting this information
      {
        // Fallback uses the saved definition matched by adapter name; with no definition DHCP is
        // reported as off.
        if (networkInterfaceDefinition != null)
        {
          IsDhcpEnabled = networkInterfaceDefinition.IsDhcpEnabled;
        }
        else
        {
          IsDhcpEnabled = false;
        }
      }

      // Clean up some potentially odd values
      if (IPAddress.None.Equals(DnsServer) || IPAddress.Broadcast.Equals(DnsServer))
      {
        DnsServer = IPAddress.Any;
      }
      if (IPAddress.None.Equals(Gateway) || IPAddress.Broadcast.Equals(Gateway))
      {
        Gateway = IPAddress.Any;
      }
    }

    /// <summary>
    /// Stores every value exactly as given, without the DNS and gateway clean-up the other
    /// constructor applies.
    /// </summary>
    public NetworkInterfaceInfo(int index, string id, string name, IPAddress ipAddress, IPAddress subnetMask, PhysicalAddress macAddress, bool isDhcpEnabled, IPAddress dnsServer, IPAddress gateway, string domain)
    {
      Index = index;
      Id = id;
      Name = name;
      IpAddress = ipAddress;
      SubnetMask = subnetMask;
      MacAddress = macAddress;
      IsDhcpEnabled = isDhcpEnabled;
      DnsServer = dnsServer;
      Gateway = gateway;
      Domain = domain;
    }

    /// <summary>
    ///   OS-assigned interface index.
    /// </summary>
    public int Index { get; private set; }

    /// <summary>
    ///   Id of the interface.
    /// </summary>
    public string Id { get; private set; }

    /// <summary>
    ///   Friendly name of the interface.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    ///   IP address assigned to the interface.
    /// </summary>
    public IPAddress IpAddress { get; private set; }

    /// <summary>
    ///   Subnet mask.
    /// </summary>
    public IPAddress SubnetMask { get; private set; }

    /// <summary>
    ///   MAC address of the interface.
    /// </summary>
    public PhysicalAddress MacAddress { get; private set; }

    /// <summary>
    ///   Indicates if the interface is configured for DHCP.
    /// </summary>
    public bool IsDhcpEnabled { get; private set; }

    /// <summary>
    ///   Address of the DNS server.
    /// </summary>
    public IPAddress DnsServer { get; private set; }

    /// <summary>
    ///   Address of the gateway.
    /// </summary>
    public IPAddress Gateway { get; private set; }

    /// <summary>
    ///   Domain.
    /// </summary>
    public string Domain { get; private set; }

    /// <summary>
    ///   Calculates the subnet's broadcast address.
    /// </summary>
    /// <returns>Subnet's broadcast address.</returns>
    public IPAddress GetSubnetBroadcastAddress()
    {
      byte[] ipAddressBytes = IpAddress.GetAddressBytes();
      byte[] subnetMaskBytes = SubnetMask.GetAddressBytes();

      byte[] broadcastBytes = new byte[4];

      for (int i = 0; i < 4; i++)
      {
        broadcastBytes[i] = (byte)(ipAddressBytes[i] & (subnetMaskBytes[i]) | 255 & ~subnetMaskBytes[i]);
      }

      return new IPAddress(broadcastBytes);
    }

    /// <summary>
    ///   Gets a list of supported interfaces.
    /// </summary>
    /// <param name="networkInterfaceDefinitions">The network interface definitions to provide isDhcpEnabled fallback.</param>
    /// <returns>List of supported interfaces.</returns>
    public static List<NetworkInterfaceInfo> GetSupportedInterfaces(IEnumerable<NetworkInterfaceDefinition> networkInterfaceDefinitions)
    {
      List<NetworkInterfaceInfo> supportedInterfaces = new List<NetworkInterfaceInfo>();
      // Returns a fresh list on every call; it may be empty. Filters run cheapest first, and the
      // IPv4 address check guarantees the constructor's First call finds a match.
      NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

      // Generates a list of supported, connected interfaces that have an IPv4 address. There may be zero or more.
      foreach (NetworkInterface iface in networkInterfaces)
      {
        // Ignore down interfaces
        if (iface.OperationalStatus != OperationalStatus.Up)
        {
          continue;
        }

        // Ignore unsupported interfaces
        if (!IsInterfaceSupported(iface.NetworkInterfaceType))
        {
          continue;
        }

        // Ignore interfaces that don't support IPv4
        if (!iface.Supports(NetworkInterfaceComponent.IPv4))
        {
          continue;
        }

        // Ignore interfaces that don't have IP properties
        var properties = iface.GetIPProperties();
        if (properties == null)
        {
          continue;
        }

        // Ignore interfaces that don't have an IPv4 unicast address assigned
        if (properties.UnicastAddresses.Where(p => p.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Any() == false)
        {
          continue;
        }

        // Ignore interfaces that are not physically connected (such as when a cable is unplugged)
        if (IsConnected(iface) == false)
        {
          continue;
        }

        // Definitions may be null; a name with no definition passes null. With duplicate names the
        // first one wins.
        var networkInterfaceDefinition = networkInterfaceDefinitions?.FirstOrDefault((x) => x.Name == iface.Name);
        var item = new NetworkInterfaceInfo(iface, networkInterfaceDefinition);
        supportedInterfaces.Add(item);
      }

      return supportedInterfaces;
    }

    /// <summary>
    /// On Linux this reads the link state by interface name; elsewhere it only repeats the
    /// OperationalStatus test.
    /// </summary>
    public static bool IsConnected(NetworkInterface networkInterface)
    {
      if (CogNamerEnvironment.RunningOnLinux)
      {
        // We can't trust NetworkInterface.OperationalStatus on Linux because it gets it from a file that may be stale.
        // We'll check for a valid link state directly instead.
        return NativeMethods.IsInterfaceOnline(networkInterface.Name);
      }
      else
      {
        return networkInterface.OperationalStatus == OperationalStatus.Up;
      }
    }

    /// <summary>
    /// Determines if a network interface type is supported by our DataMan discovery service.
    /// </summary>
    private static bool IsInterfaceSupported(NetworkInterfaceType type)
    {
      // Loopback, tunnel, PPP and every other type are excluded from discovery.
      switch (type)
      {
        case NetworkInterfaceType.Ethernet:
        case NetworkInterfaceType.GigabitEthernet:
        case NetworkInterfaceType.Wireless80211:
          return true;

        default:
          return false;
      }
    }
  }
}
