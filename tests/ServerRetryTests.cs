/*
 * Checks that each Identify form (unicast, by MAC, by host name) still yields a Hello when the
 * first packet out is lost. A fake socket layer stands in for the network. It counts sends through
 * its three send methods and answers nothing to the first. On every later Identify it raises
 * PacketArrived with one device's Hello before the send returns. The server runs over it and is
 * queried on the fake's single interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Cognex.DataMan.CogNamer;
using Xunit;

namespace DeviceDiscovery.Tests
{
  /// <summary>
  /// The server's retries, over a socket layer that loses the first packet sent and answers each
  /// later Identify with the Hello of one device.
  /// </summary>
  public class ServerRetryTests
  {
    private static readonly PhysicalAddress DeviceMac = PhysicalAddress.Parse("02-00-00-00-00-0A");
    private static readonly IPAddress DeviceIp = IPAddress.Parse("198.51.100.10");

    private sealed class FirstPacketLostSocketLayer : ISocketLayer
    {
      private readonly NetworkInterfaceInfo _interface = new NetworkInterfaceInfo(1, "1", "eth0", IPAddress.Parse("198.51.100.1"),
        IPAddress.Parse("255.255.255.0"), PhysicalAddress.Parse("02-00-00-00-00-01"), false, IPAddress.Any, IPAddress.Any, "");
      /// <summary>
      /// Counts every send of any command; a Hello can be raised only once it exceeds 1.
      /// </summary>
      private int _sent;

      public event EventHandler<CogNamerPacketArrivedEventArgs> PacketArrived;
      /// <summary>
      /// The accessors discard handlers, so the interface list never reports a change.
      /// </summary>
      public event EventHandler<NetworkInterfacesChangedEventArgs> NetworkInterfacesChanged { add { } remove { } }
      public int Port => 1069;
      public IEnumerable<NetworkInterfaceInfo> AvailableNetworkInterfaces => new[] { _interface };
      public void Start() { }
      public void Stop() { }
      public void Dispose() { }
      public bool SendUnicastPacket(CogNamerPacket packet, IPEndPoint targetEP) => Send(packet);
      public bool BroadcastPacketOnLogicalSubnet(CogNamerPacket packet, NetworkInterfaceInfo targetInterface) => Send(packet);
      public bool BroadcastPacketOnPhysicalSubnet(CogNamerPacket packet, NetworkInterfaceInfo targetInterface) => Send(packet);

      private bool Send(CogNamerPacket packet)
      {
        // Pre-increment: the first call sees 1 and answers nothing, while the second and later
        // Identify sends see 2 or more.
        if (++_sent > 1 && packet.Command == CommandType.Identify)
        {
          var hello = new CogNamerPacket(CommandType.Hello, FlagType.None, ErrorCode.Success);
          hello.AddRecord(new MacAddressRecord(DeviceMac));
          hello.AddRecord(new HostNameRecord("device"));
          hello.AddRecord(new IPAddressRecord(DeviceIp));
          var info = new PacketInfo(hello, AddressingType.Unicast, new IPEndPoint(DeviceIp, Port), _interface);
          // Raised synchronously inside the send call, so the server's handler runs before
          // SendUnicastPacket or the broadcast method returns.
          PacketArrived?.Invoke(this, new CogNamerPacketArrivedEventArgs(info));
        }
        return true;
      }
    }

    [Theory]
    [InlineData("unicast")]
    [InlineData("mac")]
    [InlineData("host")]
    public void IdentifyGetsTheHelloThatAnswersARetry(string by)
    {
      var socketLayer = new FirstPacketLostSocketLayer();
      using (var server = new CogNamerServer(socketLayer, new PacketProcessorManager()))
      {
        server.Start();
        // Single throws unless exactly one interface is listed, and the fake supplies just one.
        var iface = server.AvailableNetworkInterfaces.Single();

        var hello = by switch
        {
          "unicast" => server.SendUnicastIdentifyPacket(DeviceIp, null, waitForResponse: true),
          "mac" => server.BroadcastIdentifyPacket(iface, false, null, DeviceMac),
          _ => server.BroadcastIdentifyPacket(iface, false, null, hostName: "device"),
        };

        Assert.Equal(CommandType.Hello, hello.Packet.Command);
        Assert.Equal(DeviceMac, hello.Packet.ExtractMacAddress());
      }
    }
  }
}
