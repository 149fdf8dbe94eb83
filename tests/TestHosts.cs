using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Cognex.DataMan.CogNamer;
using Xunit;

namespace DeviceDiscovery.Tests
{
  /// <summary>
  /// The test hosts that tests/run makes: this process in the first namespace, with a client server
  /// (the real classes) on its eth0, and the example device started in the second namespace.
  /// </summary>
  public sealed class TestHosts : IDisposable
  {
    public const int Port = 1069;
    private readonly List<PacketInfo> _arrived = new List<PacketInfo>();
    private readonly Process _example;

    public TestHosts()
    {
      EnsureOnTestHosts();
      Server = new CogNamerServer(new SocketLayer(Port, new NetworkInterfaceManager(null), CogNamerEnvironment.RunningOnLinux), new PacketProcessorManager());
      Server.PacketArrived += (sender, e) => { lock (_arrived) _arrived.Add(e.PacketInfo); };
      Server.Start();
      Interface = Server.AvailableNetworkInterfaces.Single();

      _example = Process.Start(new ProcessStartInfo("ip", $"netns exec {Env("TEST_HOST_NS2")} dotnet {Env("TEST_EXAMPLE_DLL")} {Port}")
      {
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      });
      var output = new System.Text.StringBuilder();
      _example.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
      _example.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
      _example.BeginOutputReadLine();
      _example.BeginErrorReadLine();
      ExampleBootup = WaitFor(p => p.Packet.Command == CommandType.Bootup, 0, 30000)
        ?? throw new InvalidOperationException("The example device did not announce itself:\n" + output);
    }

    public CogNamerServer Server { get; }
    public NetworkInterfaceInfo Interface { get; }
    public PacketInfo ExampleBootup { get; }
    public PhysicalAddress ExampleMac => ExampleBootup.Packet.ExtractMacAddress();
    public IPAddress ExampleAddress => IPAddress.Parse(Env("TEST_HOST_ADDRESS2"));
    public string ExampleHostName => ExampleBootup.Packet.ExtractHostName();

    public static string Env(string name) => Environment.GetEnvironmentVariable(name);

    /// <summary>
    /// Fails unless this runs on the first test host of tests/run, so that nothing is ever sent on
    /// the machine's own interfaces.
    /// </summary>
    public static void EnsureOnTestHosts()
    {
      var names = new[] { "TEST_HOST_NS1", "TEST_HOST_NS2", "TEST_HOST_ADDRESS1", "TEST_HOST_ADDRESS2", "TEST_HOST_MAC2", "TEST_EXAMPLE_DLL" };
      var upInterfaces = NetworkInterface.GetAllNetworkInterfaces()
        .Where(p => p.OperationalStatus == OperationalStatus.Up && p.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToList();
      var onTestLink = upInterfaces.Count == 1 && upInterfaces[0].Name == "eth0"
        && upInterfaces[0].GetIPProperties().UnicastAddresses.Any(p => p.Address.ToString() == Env("TEST_HOST_ADDRESS1"));
      if (names.Any(p => string.IsNullOrEmpty(Env(p))) || !onTestLink)
        throw new InvalidOperationException("These tests send packets and write /etc: run them only through `bash tests/run`, which makes the test hosts.");
    }

    /// <summary>Number of packets that arrived so far.</summary>
    public int ArrivedCount { get { lock (_arrived) return _arrived.Count; } }

    /// <summary>Waits for a packet that arrives through PacketArrived after the first <paramref name="skip"/> packets.</summary>
    public PacketInfo WaitFor(Func<PacketInfo, bool> match, int skip, int timeout = 5000)
    {
      PacketInfo found = null;
      Poll(() => { lock (_arrived) return (found = _arrived.Skip(skip).FirstOrDefault(match)) != null; }, timeout);
      return found;
    }

    /// <summary>Checks a condition until it holds or the timeout passes; returns whether it held.</summary>
    public static bool Poll(Func<bool> condition, int timeout)
    {
      var watch = Stopwatch.StartNew();
      while (!condition())
      {
        if (watch.ElapsedMilliseconds > timeout)
          return false;
        Thread.Sleep(20);
      }
      return true;
    }

    public void Dispose()
    {
      if (!_example.HasExited)
      {
        _example.StandardInput.WriteLine();
        _example.StandardInput.Close();
        if (!_example.WaitForExit(10000))
          _example.Kill(true);
      }
      Server.Dispose();
    }
  }

  [CollectionDefinition(Name, DisableParallelization = true)]
  public class TestHostsCollection : ICollectionFixture<TestHosts>
  {
    public const string Name = "test hosts";
  }
}
