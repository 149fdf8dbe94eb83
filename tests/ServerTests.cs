/*
 * Exercises a started CogNamerServer against a separate example device process over a real link.
 * It uses the shared TestHosts fixture, which starts both once for the collection and runs these
 * tests one at a time. The fixture records arrived packets and waits for the device's Bootup, so
 * tests take the device's MAC and host name from that packet. Most tests send a command and check
 * the returned packet's command, error, MAC and addressing. Two build their own server.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using Cognex.DataMan.CogNamer;
using Xunit;

namespace DeviceDiscovery.Tests
{
  /// <summary>
  /// The server's jobs between the two test hosts: this client against the example device.
  /// </summary>
  [Collection(TestHostsCollection.Name)]
  public class ServerTests
  {
    /// <summary>
    /// A MAC that the timeout test sends to, expecting no device to answer.
    /// </summary>
    private static readonly PhysicalAddress NoDevice = PhysicalAddress.Parse("02-00-00-00-00-EE");
    private readonly TestHosts _hosts;

    public ServerTests(TestHosts hosts)
    {
      _hosts = hosts;
    }

    /// <summary>
    /// The tuple compare reports command and error together when either differs; the MAC check ties
    /// the answer to the example device.
    /// </summary>
    private void AssertAnswerOfExample(PacketInfo answer, CommandType command)
    {
      Assert.Equal((command, ErrorCode.Success), (answer.Packet.Command, answer.Packet.Error));
      Assert.Equal(_hosts.ExampleMac, answer.Packet.ExtractMacAddress());
    }

    [Fact]
    public void BootupOfTheExampleArrivesWithItsRecords()
    {
      var bootup = _hosts.ExampleBootup;
      Assert.Equal("EX-100", ((ModelNumberRecord)bootup.Packet.FindRecord(RecordType.ModelNumber)).ModelNumber);
      Assert.False(string.IsNullOrEmpty(_hosts.ExampleHostName));
      // Colons become dashes and letters become upper case before parsing, e.g. 02:00:00:00:00:0a
      // becomes 02-00-00-00-00-0A.
      Assert.Equal(PhysicalAddress.Parse(TestHosts.Env("TEST_HOST_MAC2").Replace(':', '-').ToUpperInvariant()), _hosts.ExampleMac);
      Assert.Equal(_hosts.ExampleAddress, bootup.Packet.ExtractIPAddress());
      Assert.Equal(_hosts.ExampleAddress, bootup.SenderEndPoint.Address);
      // The device announced itself by physical broadcast, not to this host's address.
      Assert.Equal(AddressingType.PhysicalBroadcast, bootup.AddressingType);
    }

    [Theory]
    [InlineData("unicast")]
    [InlineData("mac")]
    [InlineData("host")]
    [InlineData("mac and host")]
    public void IdentifyReturnsTheHelloOfTheExample(string by)
    {
      var hello = by switch
      {
        "unicast" => _hosts.Server.SendUnicastIdentifyPacket(_hosts.ExampleAddress, null, waitForResponse: true),
        "mac" => _hosts.Server.BroadcastIdentifyPacket(_hosts.Interface, false, null, _hosts.ExampleMac),
        "mac and host" => _hosts.Server.BroadcastIdentifyPacket(_hosts.Interface, false, null, _hosts.ExampleMac, _hosts.ExampleHostName),
        _ => _hosts.Server.BroadcastIdentifyPacket(_hosts.Interface, false, null, hostName: _hosts.ExampleHostName),
      };

      Assert.Equal(CommandType.Hello, hello.Packet.Command);
      Assert.Equal(_hosts.ExampleMac, hello.Packet.ExtractMacAddress());
      Assert.Equal(_hosts.ExampleHostName, hello.Packet.ExtractHostName());
      // Only a unicast Identify expects a unicast Hello; all three broadcast forms expect the
      // answer by logical broadcast.
      Assert.Equal(by == "unicast" ? AddressingType.Unicast : AddressingType.LogicalBroadcast, hello.AddressingType);
    }

    [Fact]
    public void BlindIdentifyReturnsAtOnceAndTheHelloArrivesLater()
    {
      // Taken before sending, so WaitFor skips the Bootup and any Hello left from earlier tests.
      var before = _hosts.ArrivedCount;

      // With the second argument true, the call is expected to return at once with the Identify
      // itself, marked Success, rather than a Hello.
      var result = _hosts.Server.BroadcastIdentifyPacket(_hosts.Interface, true, null);

      Assert.Equal((CommandType.Identify, ErrorCode.Success), (result.Packet.Command, result.Packet.Error));
      // WaitFor polls for up to its default 5000 ms and yields null if no Hello came, hence the
      // NotNull check.
      var hello = _hosts.WaitFor(p => p.Packet.Command == CommandType.Hello, before);
      Assert.NotNull(hello);
      Assert.Equal(_hosts.ExampleMac, hello.Packet.ExtractMacAddress());
    }

    [Theory]
    [InlineData(CommandType.Flash, false)]
    [InlineData(CommandType.Flash, true)]
    [InlineData(CommandType.IPAssign, false)]
    [InlineData(CommandType.IPAssign, true)]
    [InlineData(CommandType.Restart, false)]
    [InlineData(CommandType.Restart, true)]
    [InlineData(CommandType.FactoryReset, false)]
    [InlineData(CommandType.FactoryReset, true)]
    public void CommandIsAnsweredByTheExample(CommandType command, bool broadcast)
    {
      var answer = Send(command, broadcast, _hosts.ExampleMac);

      AssertAnswerOfExample(answer, command);
      // The answer is expected to come back the way the command went: unicast for unicast, logical
      // broadcast for broadcast.
      Assert.Equal(broadcast ? AddressingType.LogicalBroadcast : AddressingType.Unicast, answer.AddressingType);
    }

    /// <summary>
    /// Maps a command and send mode to the matching server call. Any pair not listed, FactoryReset
    /// with broadcast included, takes the last arm. The three fixed addresses feed only the unicast
    /// IPAssign call, apart from the mask, which the broadcast call also takes.
    /// </summary>
    private PacketInfo Send(CommandType command, bool broadcast, PhysicalAddress mac)
    {
      var server = _hosts.Server;
      var ip = _hosts.ExampleAddress;
      var iface = _hosts.Interface;
      var newIp = IPAddress.Parse("198.51.100.20");
      var mask = IPAddress.Parse("255.255.255.0");
      var gateway = IPAddress.Parse("198.51.100.254");
      return (command, broadcast) switch
      {
        (CommandType.Flash, false) => server.SendUnicastFlashPacket(ip, mac),
        (CommandType.Flash, true) => server.BroadcastFlashPacket(iface, false, mac),
        (CommandType.IPAssign, false) => server.SendUnicastIPAssignPacket(ip, mac, "renamed", false, newIp, mask, gateway, null, null, "admin", "secret"),
        (CommandType.IPAssign, true) => server.BroadcastIPAssignPacket(iface, false, mac, "renamed", true, null, mask, null, null, "lab", "admin", "secret"),
        (CommandType.Restart, false) => server.SendUnicastRestartPacket(ip, mac, "admin", "secret"),
        (CommandType.Restart, true) => server.BroadcastRestartPacket(iface, false, mac, "admin", "secret"),
        (CommandType.FactoryReset, false) => server.SendUnicastFactoryResetPacket(ip, mac, "admin", "secret"),
        _ => server.BroadcastFactoryResetPacket(iface, false, mac, "admin", "secret"),
      };
    }

    [Fact]
    public void UnicastCommandAskingForABroadcastAnswerGetsItByBroadcast()
    {
      // Though sent to the device's address, requestBroadcastResponse asks for the answer by
      // broadcast, and it is expected as a physical broadcast.
      var answer = _hosts.Server.SendUnicastRestartPacket(_hosts.ExampleAddress, _hosts.ExampleMac, null, null, requestBroadcastResponse: true);

      AssertAnswerOfExample(answer, CommandType.Restart);
      Assert.Equal(AddressingType.PhysicalBroadcast, answer.AddressingType);
    }

    [Fact]
    public void CommandToAMacThatNoDeviceHasTimesOut()
    {
      // The timeout is expected back as a Flash packet carrying ErrorCode.Timeout, not as an
      // exception or null.
      var answer = Send(CommandType.Flash, true, NoDevice);

      Assert.Equal((CommandType.Flash, ErrorCode.Timeout), (answer.Packet.Command, answer.Packet.Error));
    }

    [Fact]
    public void ServerStartedAgainAfterStopGetsTheHello()
    {
      // A second server on the fixture's port is started, stopped and started again, and must
      // still receive the Hello.
      using (var server = new CogNamerServer(new SocketLayer(TestHosts.Port, new NetworkInterfaceManager(null), true), new PacketProcessorManager()))
      {
        server.Start();
        server.Stop();
        server.Start();

        var hello = server.BroadcastIdentifyPacket(_hosts.Interface, false, null, _hosts.ExampleMac);
        Assert.Equal(CommandType.Hello, hello.Packet.Command);
      }
    }

    [Fact]
    public void BroadcastBeforeStartTimesOutAtOnce()
    {
      // This server is never started, yet it must return a Restart packet with Timeout in under
      // 500 ms rather than wait for an answer.
      using (var server = new CogNamerServer(new SocketLayer(TestHosts.Port + 1, new NetworkInterfaceManager(null), true), new PacketProcessorManager()))
      {
        var watch = Stopwatch.StartNew();
        var answer = server.BroadcastRestartPacket(_hosts.Interface, false, _hosts.ExampleMac, null, null);

        Assert.Equal((CommandType.Restart, ErrorCode.Timeout), (answer.Packet.Command, answer.Packet.Error));
        Assert.True(watch.ElapsedMilliseconds < 500);
      }
    }
  }
}
