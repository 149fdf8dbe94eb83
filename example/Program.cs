/*
 * Runs an example device that answers discovery traffic on the UDP port given as its only
 * argument. Main builds a CogNamerServer over a SocketLayer for that port, attaches the packet and
 * interface-change handlers, then starts the server and announces a bootup on each interface it
 * reports. The server stays up until standard input yields a line or ends, and leaving the using
 * block then disposes it. Announce and Answer both draw on the same identity fields, so the bootup
 * and hello packets describe one device.
 */
using System;
using System.Linq;
using System.Net;
using Cognex.DataMan.CogNamer;

namespace Example
{
  /// <summary>
  /// A device that answers: it announces itself on every interface of the machine, prints each packet
  /// that arrives, answers an Identify with a Hello and the commands with Success, until a line is
  /// entered or standard input ends. Start: dotnet run --project example -- 1069
  /// </summary>
  internal static class Program
  {
    // The example device's identity.
    private static readonly string _hostName = Dns.GetHostName();
    private const int _deviceType = 1;
    private const string _modelNumber = "EX-100";
    private const string _description = "Example device";
    private const string _firmwareVersion = "1.0.0";
    private const string _serialNumber = "EX0000001";
    private const int _productId = 100;
    /// <summary>
    /// One service, telnet on port 23; a ServicesRecord carries it as a one-byte name length, the
    /// name, then the port low byte first.
    /// </summary>
    private static readonly ServicesList _services = new ServicesList { { "telnet", 23 } };

    private static int Main(string[] args)
    {
      // Exactly one argument that parses as an int is required, so "abc" or two arguments print
      // usage and exit with code 2.
      if (args.Length != 1 || !int.TryParse(args[0], out var port))
      {
        Console.Error.WriteLine("Usage: dotnet run --project example -- <port>");
        return 2;
      }

      // No configuration file manager is passed, so, as the network settings tests show, this
      // manager cannot save network settings: SetNetworkSettings returns false.
      var manager = new NetworkInterfaceManager(null);
      using (var server = new CogNamerServer(new SocketLayer(port, manager, CogNamerEnvironment.RunningOnLinux), new PacketProcessorManager()))
      {
        // Both handlers are attached before Start, so they are in place for any event the running
        // server raises.
        server.PacketArrived += (sender, e) => Answer(server, e.PacketInfo);
        // Only new interfaces are announced; removed ones are just printed.
        server.NetworkInterfacesChanged += (sender, e) =>
        {
          Console.WriteLine($"Interfaces changed: new [{string.Join(", ", e.NewInterfaces.Select(p => p.Name))}], removed [{string.Join(", ", e.RemovedInterfaces.Select(p => p.Name))}]");
          foreach (var networkInterface in e.NewInterfaces)
            Announce(server, networkInterface);
        };
        // Interfaces available at start are announced here, and any that appear later are
        // announced by the change handler above.
        server.Start();
        foreach (var networkInterface in server.AvailableNetworkInterfaces)
          Announce(server, networkInterface);

        // ReadLine returns on the first line or at end of input, so redirected empty input shuts
        // the device down at once.
        Console.ReadLine();
      }
      return 0;
    }

    private static void Announce(CogNamerServer server, NetworkInterfaceInfo networkInterface)
    {
      Console.WriteLine($"Bootup on {networkInterface.Name} ({networkInterface.IpAddress}, {networkInterface.MacAddress})");
      server.BroadcastBootupPacket(networkInterface, _deviceType, _modelNumber, _description, _firmwareVersion,
                                   _serialNumber, _hostName, _productId, _services);
    }

    private static void Answer(CogNamerServer server, PacketInfo packetInfo)
    {
      var packet = packetInfo.Packet;
      // Every arriving packet is printed, even a command the switch below ignores.
      Console.WriteLine($"{packet.Command} [{packet.Flags}] from {packetInfo.SenderEndPoint}: {string.Join(" ", packet.Records)}");

      switch (packet.Command)
      {
        case CommandType.Identify:
          // A unicast Identify without the Broadcast flag gets a unicast Hello to the sender's
          // address through the interface it arrived on. Any other Identify gets a broadcast
          // Hello, and the second argument is true only when it came as a physical broadcast.
          if (packetInfo.AddressingType != AddressingType.Unicast || packet.Flags.HasFlag(FlagType.Broadcast))
            server.BroadcastHelloPacket(packetInfo.SourceInterface, packetInfo.AddressingType == AddressingType.PhysicalBroadcast,
                                        _deviceType, _modelNumber, _description, _firmwareVersion, _serialNumber,
                                        _hostName, _productId, _services);
          else
            server.SendUnicastHelloPacket(packetInfo.SenderEndPoint.Address, _deviceType, _modelNumber, _description,
                                          _firmwareVersion, _serialNumber, _hostName, _productId,
                                          packetInfo.SourceInterface, _services);
          break;
        // These four commands are answered with Success and nothing is done; any other command is
        // printed and gets no answer.
        case CommandType.Flash:
        case CommandType.IPAssign:
        case CommandType.Restart:
        case CommandType.FactoryReset:
          server.SendSimpleResponse(packetInfo, ErrorCode.Success);
          break;
      }
    }
  }
}
