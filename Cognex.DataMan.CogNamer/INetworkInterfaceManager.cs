using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Cognex.DataMan.CogNamer
{
  /// <summary>
  /// Platform-agnostic definition for a network interface manager.
  /// </summary>
  public interface INetworkInterfaceManager
  {
    /// <summary>
    /// Gets a list of supported network interfaces that are visible to other Cogna Namer clients.
    /// </summary>
    IEnumerable<NetworkInterfaceInfo> AvailableInterfaces { get; }

    /// <summary>
    /// Configure a network interface with the given settings.
    /// </summary>
    /// <param name="networkInterface">The interface to configure.</param>
    /// <param name="hostName">Hostname to assign to this system.</param>
    /// <param name="isDhcpEnabled">true to use DHCP an get an acquired IP.</param>
    /// <param name="staticIp">The static IP to use.</param>
    /// <param name="subnetMask">The subnet mask to use.</param>
    /// <param name="defaultGateway">The default gateway to use.</param>
    /// <returns>true if successful.</returns>
    bool SetNetworkSettings(NetworkInterfaceInfo networkInterface, string hostName, bool isDhcpEnabled, IPAddress staticIp, IPAddress subnetMask, IPAddress defaultGateway);

    /// <summary>
    /// Called if the available network interfaces that can interface with other Cogna Namer clients has changed.
    /// </summary>
    event EventHandler<NetworkInterfacesChangedEventArgs> NetworkInterfacesChanged;

    /// <summary>
    /// Starts connectivity monitoring.
    /// </summary>
    bool Start();

    /// <summary>
    /// Stops connectivity monitoring.
    /// </summary>
    bool Stop();
  }
}
