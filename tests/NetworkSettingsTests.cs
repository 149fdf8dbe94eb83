/*
 * Tests the dhcpcd, ifupdown and netplan file managers against files written under the test host's
 * /etc. It also tests how NetworkInterfaceManager saves settings and host name, and whether
 * interface changes reach the shared test host server. Every test rewrites the file it reads
 * before using it, because the tests share one host and its files. Each check goes through a
 * freshly created manager or the file text, so it tests what was saved rather than any state kept
 * in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Cognex.DataMan.CogNamer;
using Xunit;

namespace DeviceDiscovery.Tests
{
  /// <summary>
  /// Network settings and interface watching on the first test host, in its private /etc and host name.
  /// </summary>
  [Collection(TestHostsCollection.Name)]
  public class NetworkSettingsTests
  {
    private const string Dhcpcd = "/etc/dhcpcd.conf";
    private const string Ifupdown = "/etc/network/interfaces";
    private const string Netplan = "/etc/netplan/01-netcfg.yaml";
    private static readonly IPAddress Mask = IPAddress.Parse("255.255.255.0");
    private static readonly IPAddress NewAddress = IPAddress.Parse("198.51.100.30");
    private readonly TestHosts _hosts;

    public NetworkSettingsTests(TestHosts hosts)
    {
      _hosts = hosts;
    }

    /// <summary>
    /// Overwrites the file and ends every line with "\n", so Write(p, "a", "b") stores "a\nb\n";
    /// the directory is created first because the host may lack it.
    /// </summary>
    private static void Write(string path, params string[] lines)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path, string.Join("\n", lines) + "\n");
    }

    /// <summary>
    /// Every path other than the dhcpcd and ifupdown ones maps to the netplan manager.
    /// </summary>
    private static INetworkConfigurationFileManager Create(string path) => path switch
    {
      Dhcpcd => new DhcpcdConfigurationFileManager(),
      Ifupdown => new IfupdownNetworkConfigurationFileManager(),
      _ => new NetplanNetworkConfigurationFileManager(),
    };

    /// <summary>A file of the given manager that defines eth0 by DHCP or statically, and eth1 statically.</summary>
    private static void WriteEth0(string path, bool dhcp)
    {
      // A dhcpcd file expresses DHCP for eth0 by having no eth0 section, so in that case the
      // static block is named eth1; the dhcpcd parsing test shows an eth interface absent from the
      // file is taken as DHCP.
      if (path == Dhcpcd)
        Write(path, "hostname", "option rapid_commit", "",
              dhcp ? "interface eth1" : "interface eth0", "static ip_address=198.51.100.1/24", "",
              "interface wlan0", "static ip_address=192.0.2.9/24", "", "nohook lookup-hostname");
      else if (path == Ifupdown)
        Write(path, "auto lo", "iface lo inet loopback", "",
              dhcp ? "iface eth0 inet dhcp" : "iface eth0 inet static", "\taddress 198.51.100.1", "\tnetmask 255.255.255.0", "",
              "iface eth1 inet static", "\taddress 192.0.2.9", "\tnetmask 255.255.255.0", "");
      else
        Write(path, "network:", "  version: 2", "  ethernets:", "    eth0:", dhcp ? "      dhcp4: yes" : "      dhcp4: no",
              "      addresses: [198.51.100.1/24]", "    eth1:", "      dhcp4: no", "      addresses: [192.0.2.9/24]");
    }

    /// <summary>
    /// SingleOrDefault gives null when no definition has the name and throws when two do.
    /// </summary>
    private static NetworkInterfaceDefinition Definition(INetworkConfigurationFileManager manager, string name) =>
      manager.InterfaceDefinitions.SingleOrDefault(p => p.Name == name);

    [Fact]
    public void AvailableInterfacesAreTheUsableOnesWithDhcpFromTheDefinitions()
    {
      // Both DHCP settings run in one test against the same file, each with a fresh manager.
      foreach (var dhcp in new[] { true, false })
      {
        WriteEth0(Dhcpcd, dhcp);
        var available = new NetworkInterfaceManager(new DhcpcdConfigurationFileManager()).AvailableInterfaces.ToList();

        var eth0 = Assert.Single(available);
        Assert.Equal(("eth0", TestHosts.Env("TEST_HOST_ADDRESS1"), "255.255.255.0"), (eth0.Name, eth0.IpAddress.ToString(), eth0.SubnetMask.ToString()));
        Assert.Equal(dhcp, eth0.IsDhcpEnabled);
      }
    }

    [Theory]
    [InlineData(Dhcpcd)]
    [InlineData(Ifupdown)]
    [InlineData(Netplan)]
    public void SetNetworkSettingsWritesTheFileAndTheHostName(string path)
    {
      WriteEth0(path, true);
      var manager = new NetworkInterfaceManager(Create(path));
      // The host name comes from the file name, for example "/etc/dhcpcd.conf" gives
      // "set-dhcpcd-conf", so each case sets a name the previous one did not.
      var hostName = "set-" + Path.GetFileName(path).Replace('.', '-');

      Assert.True(manager.SetNetworkSettings(_hosts.Interface, hostName, false, NewAddress, Mask, IPAddress.Parse("198.51.100.254")));

      // The hostname file must hold exactly the name, with no trailing newline.
      Assert.Equal(hostName, File.ReadAllText("/etc/hostname"));
      Assert.Equal(hostName, Dns.GetHostName());
      var eth0 = Definition(Create(path), "eth0");
      Assert.False(eth0.IsDhcpEnabled);
      Assert.Equal(new[] { "198.51.100.30", "255.255.255.0", "198.51.100.254" }, new[] { eth0.IpAddress, eth0.SubnetMask, eth0.DefaultGateway }.Select(p => p.ToString()));
      // The other interface must survive the save; for dhcpcd the untouched wlan0 section and the
      // line after it are checked verbatim as text.
      if (path != Dhcpcd)
        Assert.Equal("192.0.2.9", Definition(Create(path), "eth1").IpAddress.ToString());
      else
        Assert.Contains("interface wlan0\nstatic ip_address=192.0.2.9/24\n\nnohook lookup-hostname\n", File.ReadAllText(path));
    }

    [Theory]
    [InlineData(Dhcpcd)]
    [InlineData(Ifupdown)]
    [InlineData(Netplan)]
    public void SetNetworkSettingsFailsWhenTheFileCannotBeWritten(string path)
    {
      WriteEth0(path, false);
      var manager = new NetworkInterfaceManager(Create(path));
      // A directory where the file manager writes makes the write fail.
      var blocker = path == Dhcpcd ? path + ".tmp" : path;
      // The file is removed so a directory can take its name; finally deletes the directory, which
      // for ifupdown and netplan leaves no configuration file, and later tests write their own.
      File.Delete(blocker);
      Directory.CreateDirectory(blocker);
      try
      {
        // Null host name and IPAddress.Any as gateway; only the failed write should make the
        // result false.
        Assert.False(manager.SetNetworkSettings(_hosts.Interface, null, false, NewAddress, Mask, IPAddress.Any));
      }
      finally
      {
        Directory.Delete(blocker);
      }
    }

    [Fact]
    public void SetNetworkSettingsFailsWithoutAFileManagerOrADefinition()
    {
      // Without a file manager the call returns false even for plain DHCP.
      Assert.False(new NetworkInterfaceManager(null).SetNetworkSettings(_hosts.Interface, "unused", true, null, null, null));

      // A file with only the loopback has no definition for the test interface, so saving fails
      // and /etc/hostname is left as it was, which assumes it did not already read "unused".
      Write(Ifupdown, "auto lo", "iface lo inet loopback");
      Assert.False(new NetworkInterfaceManager(new IfupdownNetworkConfigurationFileManager()).SetNetworkSettings(_hosts.Interface, "unused", true, null, null, null));
      Assert.NotEqual("unused", File.ReadAllText("/etc/hostname"));
    }

    [Theory]
    [InlineData(Ifupdown)]
    [InlineData(Netplan)]
    public void GatewayOutsideTheSubnetIsNotSaved(string path)
    {
      WriteEth0(path, false);
      var before = File.ReadAllText(path);

      new NetworkInterfaceManager(Create(path)).SetNetworkSettings(_hosts.Interface, null, false, NewAddress, Mask, IPAddress.Parse("203.0.113.1"));

      Assert.Equal(before, File.ReadAllText(path));
    }

    [Fact]
    public void DhcpcdSkipsBadSectionsAndTakesAnEthInterfaceItLacksAsDhcp()
    {
      // eth1 lacks an address, eth2 has a router that is not an address, eth3 a prefix that is not
      // a number, and eth5 no prefix. Only eth4 is valid, and of its two name servers just the
      // first becomes NameServer.
      Write(Dhcpcd, "interface eth1", "static routers=198.51.100.254", "",
            "interface eth2", "static ip_address=198.51.100.2/24", "static routers=gateway", "",
            "interface eth3", "static ip_address=198.51.100.3/x", "",
            "interface eth4", "static ip_address=198.51.100.4/24", "static domain_name_servers=198.51.100.53 198.51.100.54", "",
            "interface eth5", "static ip_address=198.51.100.5", "");

      var manager = new DhcpcdConfigurationFileManager();

      // Valid sections come first and eth0, absent from the file, is appended after them as DHCP.
      Assert.Equal(new[] { "eth4", "eth0" }, manager.InterfaceDefinitions.Select(p => p.Name));
      Assert.Equal("198.51.100.53", Definition(manager, "eth4").NameServer.ToString());
      Assert.True(Definition(manager, "eth0").IsDhcpEnabled);
    }

    [Fact]
    public void IfupdownSkipsBadSections()
    {
      // eth1 lacks a netmask, eth2 has two addresses, eth3 a bad netmask and eth4 is manual, so
      // only eth5 and eth6 remain. The extra hostname line does not spoil the DHCP section of
      // eth6.
      Write(Ifupdown, "iface eth1 inet static", "\taddress 192.0.2.1", "",
            "iface eth2 inet static", "\taddress 192.0.2.2", "\taddress 192.0.2.22", "\tnetmask 255.255.255.0", "",
            "iface eth3 inet static", "\taddress 192.0.2.3", "\tnetmask mask", "",
            "iface eth4 inet manual", "",
            "iface eth5 inet static", "\taddress 192.0.2.5", "\tnetmask 255.255.255.0", "\tgateway 192.0.2.254", "",
            "iface eth6 inet dhcp", "\thostname x", "");

      var manager = new IfupdownNetworkConfigurationFileManager();

      Assert.Equal(new[] { "eth5", "eth6" }, manager.InterfaceDefinitions.Select(p => p.Name));
      Assert.Equal("192.0.2.254", Definition(manager, "eth5").DefaultGateway.ToString());
      Assert.True(Definition(manager, "eth6").IsDhcpEnabled);
    }

    [Fact]
    public void NetplanStopsAtAnUnparsableValue()
    {
      Write(Netplan, "network:", "  version: 2", "  ethernets:",
            "    eth0:", "      dhcp4: yes", "    eth1:", "      dhcp4: no", "      addresses: [192.0.2.1/24]", "      gateway4: 192.0.2.254",
            "    eth2:", "      dhcp4: true", "    eth3:", "      dhcp4: no", "      addresses: [not-an-address/24]", "    eth4:", "      dhcp4: yes");

      var manager = new NetplanNetworkConfigurationFileManager();

      // Parsing ends at the bad address of eth3, so eth4, though valid, is dropped along with it;
      // "true" counts as DHCP like "yes".
      Assert.Equal(new[] { "eth0", "eth1", "eth2" }, manager.InterfaceDefinitions.Select(p => p.Name));
      Assert.Equal("192.0.2.254", Definition(manager, "eth1").DefaultGateway.ToString());
      Assert.True(Definition(manager, "eth2").IsDhcpEnabled);
    }

    [Fact]
    public void AnInterfaceThatAppearsOrGoesAwayReachesTheCallerAndTheSocketsFollow()
    {
      var changes = new List<NetworkInterfacesChangedEventArgs>();
      // The list is locked because the event may come on another thread while WaitForChange reads
      // it under the same lock.
      EventHandler<NetworkInterfacesChangedEventArgs> record = (sender, e) => { lock (changes) changes.Add(e); };
      // This manager is started and stopped before any link change, and the final assert on its
      // counter checks that a stopped manager raises nothing.
      var stopped = new NetworkInterfaceManager(null);
      var stoppedChanges = 0;
      stopped.NetworkInterfacesChanged += (sender, e) => Interlocked.Increment(ref stoppedChanges);
      Assert.True(stopped.Start());
      Assert.True(stopped.Stop());
      _hosts.Server.NetworkInterfacesChanged += record;
      try
      {
        // A veth pair is created and ddw0 gets an address and comes up, which should make it a new
        // available interface.
        Ip("link add ddw0 type veth peer name ddw1");
        Ip("addr add 203.0.113.1/24 dev ddw0");
        Ip("link set ddw1 up");
        Ip("link set ddw0 up");
        Assert.True(WaitForChange(changes, e => e.NewInterfaces.Any(p => p.Name == "ddw0")), "no change raised for the new interface");
        Assert.Contains(_hosts.Server.AvailableNetworkInterfaces, p => p.Name == "ddw0");
        // After each change the server must still answer a unicast Identify, which shows its
        // sockets were rebuilt for the new set of interfaces.
        AssertServerStillAnswers();

        Ip("link del ddw0");
        Assert.True(WaitForChange(changes, e => e.RemovedInterfaces.Any(p => p.Name == "ddw0")), "no change raised for the removed interface");
        Assert.DoesNotContain(_hosts.Server.AvailableNetworkInterfaces, p => p.Name == "ddw0");
        AssertServerStillAnswers();
        Assert.Equal(0, stoppedChanges);
      }
      finally
      {
        _hosts.Server.NetworkInterfacesChanged -= record;
        // Cleanup ignores the exit code, because the link is usually already deleted; deleting
        // ddw0 also removes its peer ddw1.
        CommandExecutionUtils.RunProcess("/sbin/ip", "link del ddw0", out _);
      }
    }

    private void AssertServerStillAnswers()
    {
      // The example device at ExampleAddress is asked directly and the call waits for its answer.
      var hello = _hosts.Server.SendUnicastIdentifyPacket(_hosts.ExampleAddress, null, waitForResponse: true);
      Assert.Equal(CommandType.Hello, hello.Packet.Command);
    }

    private static void Ip(string arguments)
    {
      var output = CommandExecutionUtils.RunProcess("/sbin/ip", arguments, out var exitCode);
      // The output of ip goes into the failure message, so a refused command shows why.
      Assert.True(exitCode == 0, $"ip {arguments}: {output}");
    }

    /// <summary>
    /// True as soon as any recorded change matches, false if TestHosts.Poll gives up at its limit
    /// of 20000.
    /// </summary>
    private static bool WaitForChange(List<NetworkInterfacesChangedEventArgs> changes, Func<NetworkInterfacesChangedEventArgs, bool> match) =>
      TestHosts.Poll(() => { lock (changes) return changes.Any(match); }, 20000);
  }
}
