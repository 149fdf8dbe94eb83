/*
 * Tests PacketProcessorManager with processors that wait for one device's answer, matched by MAC
 * address, IP address or host name. Each case pairs a packet from another device with the device's
 * own answer; the first must be refused and the second taken. Further tests check that completed
 * and expired processors are unregistered while a waiting one keeps receiving.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using Cognex.DataMan.CogNamer;
using Xunit;

namespace DeviceDiscovery.Tests
{
  public class PacketProcessorManagerTests
  {
    private static readonly PhysicalAddress DeviceMac = PhysicalAddress.Parse("02-00-00-00-00-0A");
    private static readonly IPAddress DeviceIp = IPAddress.Parse("198.51.100.10");

    /// <summary>
    /// Every packet comes from DeviceIp on port 1069 through the same eth0, so only the record
    /// differs between the two packets of a case.
    /// </summary>
    private static PacketInfo Answer(CommandType command, FlagType flags, CogNamerRecord record)
    {
      var packet = new CogNamerPacket(command, flags, ErrorCode.Success);
      packet.AddRecord(record);
      var sourceInterface = new NetworkInterfaceInfo(1, "1", "eth0", IPAddress.Parse("198.51.100.1"), IPAddress.Parse("255.255.255.0"),
        PhysicalAddress.Parse("02-00-00-00-00-01"), false, IPAddress.Any, IPAddress.Any, "");
      return new PacketInfo(packet, AddressingType.Unicast, new IPEndPoint(DeviceIp, 1069), sourceInterface);
    }

    public static TheoryData<string, PacketInfo, PacketInfo> Cases => new TheoryData<string, PacketInfo, PacketInfo>
    {
      { "mac", Answer(CommandType.Restart, FlagType.Response, new MacAddressRecord(PhysicalAddress.Parse("02-00-00-00-00-0B"))),
               Answer(CommandType.Restart, FlagType.Response, new MacAddressRecord(DeviceMac)) },
      { "ip", Answer(CommandType.Hello, FlagType.None, new IPAddressRecord(IPAddress.Parse("198.51.100.11"))),
              Answer(CommandType.Hello, FlagType.None, new IPAddressRecord(DeviceIp)) },
      { "host", Answer(CommandType.Hello, FlagType.None, new HostNameRecord("other")),
                Answer(CommandType.Hello, FlagType.None, new HostNameRecord("device")) },
    };

    private static IPacketProcessor Create(PacketProcessorManager manager, string kind, int timeout) => kind switch
    {
      "mac" => manager.CreateMacTypePacketProcessor(CommandType.Restart, DeviceMac, timeout),
      "ip" => manager.CreateIPTypePacketProcessor(CommandType.Hello, DeviceIp, timeout),
      _ => manager.CreateHostNameTypePacketProcessor(CommandType.Hello, "device", timeout),
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void ProcessorTakesOnlyTheAnswerOfItsDevice(string kind, PacketInfo otherDevice, PacketInfo answer)
    {
      var manager = new PacketProcessorManager();
      var processor = Create(manager, kind, 5000);
      manager.RegisterPacketProcessor(processor);

      // RunPacketProcessors returns false when no processor takes the packet, and the processor
      // stays incomplete.
      Assert.False(manager.RunPacketProcessors(otherDevice));
      Assert.False(processor.IsCompleted());
      Assert.True(manager.RunPacketProcessors(answer));
      Assert.True(processor.IsCompleted());
      Assert.Same(answer, processor.GetResponsePacket());
      // A completed processor is unregistered along with expired ones, leaving the list empty.
      manager.UnregisterExpiredPacketProcessors();
      Assert.Empty(manager.PacketProcessorList);
    }

    [Theory]
    [MemberData(nameof(Cases))]
    public void ExpiredProcessorIsUnregisteredAndTakesNothing(string kind, PacketInfo _, PacketInfo answer)
    {
      var manager = new PacketProcessorManager();
      // As the server retries: each try's processor has expired once its wait has ended, so the
      // answer goes to the last try.
      for (int i = 0; i < 10; i++)
      {
        var expired = Create(manager, kind, 20);
        manager.RegisterPacketProcessor(expired);
        // With a timeout of 20 nothing arrives, so GetResponsePacket gives null and the processor
        // counts as expired afterwards.
        Assert.Null(expired.GetResponsePacket());
        Assert.True(expired.IsExpired());
      }
      var waiting = Create(manager, kind, 60000);
      manager.RegisterPacketProcessor(waiting);

      // Only the processor with timeout 60000 survives, so the answer can reach nothing but it.
      manager.UnregisterExpiredPacketProcessors();
      Assert.Equal(new[] { waiting }, manager.PacketProcessorList);
      Assert.True(manager.RunPacketProcessors(answer));
      Assert.Same(answer, waiting.GetResponsePacket());
    }
  }
}
