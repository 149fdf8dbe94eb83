using Cognex.DataMan.CogNamer.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace Cognex.DataMan.CogNamer
{
  /// <summary>
  /// Keeps a refreshed list of usable interfaces and raises NetworkInterfacesChanged when one
  /// appears or disappears, comparing by name against a baseline snapshot. Polling and
  /// NetworkChange events both feed the same comparison.
  /// </summary>
  public class NetworkInterfaceManager : INetworkInterfaceManager
  {
    private List<NetworkInterfaceInfo> _availableInterfaces = new List<NetworkInterfaceInfo>();
    private readonly ManualResetEvent _threadStopEvent;
    private Thread _interfaceStateScannerThread;
    /// <summary>
    /// 0 = stopped, 1 = running; changed only through Interlocked so Start and Stop each succeed
    /// once per transition.
    /// </summary>
    private int _running;

    // A list of all network interfaces available when we begin enumerating them the first time. This list is used
    // when we try to compare the current interface list to see if there are any changes.
    private List<NetworkInterfaceInfo> _lastAvailableInterfaces = new List<NetworkInterfaceInfo>();
    /// <summary>
    /// Guards the comparison against _lastAvailableInterfaces, which the scanner thread and the
    /// NetworkChange callbacks may run at the same moment.
    /// </summary>
    private readonly object _interfacesLock = new object();
    /// <summary>
    /// May be null, meaning network configuration is unsupported; definitions are then treated as
    /// empty.
    /// </summary>
    private readonly INetworkConfigurationFileManager _networkInterfacesFileManager;
    private readonly ILogger _logger = CogNamerEnvironment.Logger.ForType<NetworkInterfaceManager>();
    public event EventHandler<NetworkInterfacesChangedEventArgs> NetworkInterfacesChanged;

    public NetworkInterfaceManager(INetworkConfigurationFileManager networkInterfacesFileManager)
    {
      _networkInterfacesFileManager = networkInterfacesFileManager;
      _threadStopEvent = new ManualResetEvent(false);
      // Filled here so AvailableInterfaces is usable before Start is called.
      UpdateAvailableInterfacesList();
    }

    /// <summary>
    ///   A list of addresses on which the Cognex.DataMan service is available.
    /// </summary>
    public IEnumerable<NetworkInterfaceInfo> AvailableInterfaces => _availableInterfaces;

    /// <summary>
    /// Configure a network interface with the given settings.
    /// </summary>
    /// <param name="networkInterface">Name of the interface to configure.</param>
    /// <param name="hostName">Hostname to assign to this system.</param>
    /// <param name="isDhcpEnabled">true to use DHCP an get an acquired IP.</param>
    /// <param name="staticIp">The static IP to use.</param>
    /// <param name="subnetMask">The subnet mask to use.</param>
    /// <param name="defaultGateway">The default gateway to use.</param>
    /// <returns>true if successful.</returns>
    public bool SetNetworkSettings(NetworkInterfaceInfo networkInterface, string hostName, bool isDhcpEnabled, IPAddress staticIp, IPAddress subnetMask, IPAddress defaultGateway)
    {
      if (_networkInterfacesFileManager == null)
      {
        // This feature is not supported on this platform.
        _logger.Warning("Configuring network interfaces is not supported on this platform.");
        return false;
      }

      // Find the matching network interface definition, so we can update its properties
      var interfaceDefinition = _networkInterfacesFileManager.InterfaceDefinitions.FirstOrDefault(p => p.Name == networkInterface.Name);
      // Returns false without changes when no saved definition has the adapter's name.
      if (interfaceDefinition == null)
      {
        return false;
      }

      _logger.Debug($"Setting network interface settings for {interfaceDefinition.Name}.");

      // Update network interface definition
      interfaceDefinition.IsDhcpEnabled = isDhcpEnabled;
      interfaceDefinition.IpAddress = staticIp;
      interfaceDefinition.SubnetMask = subnetMask;
      interfaceDefinition.DefaultGateway = defaultGateway;

      try
      {
        // A null or blank host name leaves the host name unchanged. The host name is written
        // before Save, and an exception from either returns false.
        if (!string.IsNullOrWhiteSpace(hostName))
        {
          SetHostName(hostName);
        }

        _networkInterfacesFileManager.Save();
        return true;
      }
      catch (Exception ex)
      {
        _logger.Error($"Exception while configuring network interface {interfaceDefinition.Name}. ({ex.Message})");
      }

      return false;
    }

    private void SetHostName(string hostName)
    {
      // /etc/hostname is written first because hostname -F reads the new name from that file to
      // apply it to the running system.
      System.IO.File.WriteAllText("/etc/hostname", hostName);

      _logger.Debug(CommandExecutionUtils.RunProcess("/bin/hostname", "-F /etc/hostname", out _));
    }

    /// <summary>
    ///   Starts the network interface state scanner.
    /// </summary>
    /// <returns>TRUE if the service was started; FALSE if it was already started.</returns>
    public bool Start()
    {
      // Handles multiple calls to start the service; only one thread may start the service
      if (Interlocked.CompareExchange(ref _running, 1, 0) == 0)
      {
        _logger.Info("Initializing.");

        UpdateAvailableInterfacesList();
        // Baseline snapshot taken at start, so interfaces already present then raise no "became
        // available" event.
        _lastAvailableInterfaces = NetworkInterfaceInfo.GetSupportedInterfaces(GetNetworkInterfaceDefinitions());

        NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;

        _interfaceStateScannerThread = new System.Threading.Thread(InterfaceStateScannerThread)
        {
          IsBackground = true,
          Name = "Network interface change detector thread"
        };

        // Clears a Set left by an earlier Stop; otherwise the new thread would exit on its first
        // wait.
        _threadStopEvent.Reset();
        _interfaceStateScannerThread.Start();

        return true;
      }

      return false;
    }

    /// <summary>
    ///   Stops the service.
    /// </summary>
    /// <returns>TRUE if the service was stopped; FALSE if it was already stopped.</returns>
    public bool Stop()
    {
      // Handles multiple calls to stop the service; only one thread may stop the service
      if (Interlocked.CompareExchange(ref _running, 0, 1) == 1)
      {
        _logger.Info("Cleaning up.");

        // Tell the camera state scanner thread to stop
        _threadStopEvent.Set();

        // Make sure that if we're the state enumerator thread we don't try to wait up on ourselves, since doing so would deadlock our app.
        if (Thread.CurrentThread.ManagedThreadId != _interfaceStateScannerThread.ManagedThreadId)
        {
          // Wait until the enumerator thread is done
          _interfaceStateScannerThread.Join();
        }

        // Unsubscribed only after the scanner has ended; the handlers also check _running to
        // ignore events that arrive during shutdown.
        NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
        return true;
      }

      return false;
    }

    private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
    {
      // NetworkAddressChanged handles situations where our endpoint goes away at the interface level.  This occurs when the network cable is
      // unplugged, so we monitor it in case we need to immediately withdraw our names from the network in response to an interface going away.

      // We don't need to do anything special here, since the camera state change thread will detect the change and update the interface addresses.
      // We need the state change thread in order to detect changes that occur in network interfaces that NetworkAddressChanged does not detect.

      if (_running != 0)
      {
        _logger.Info("Network address changed. Re-enumerating usable network interfaces.");
        UpdateAvailableInterfacesList();
        // Refreshing comes first because on Windows removal is judged by absence from the
        // refreshed list.
        UpdateUsableInterfacesList();
      }
    }

    private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
    {
      // NetworkAvailabilityChanged event seems to behave from what I've researched.
      // This always seems to trigger for actual interfaces, but we busy loop checking for changes in the state change thread anyway
      if (_running != 0)
      {
        _logger.Info("Network availability changed. Re-enumerating usable network interfaces.");
        UpdateAvailableInterfacesList();
        UpdateUsableInterfacesList();
      }
    }

    void InterfaceStateScannerThread()
    {
      _logger.Debug("Interface state scanner thread started.");

      while (true)
      {
        // Wait until it's time to check for changes
        if (_threadStopEvent.WaitOne(millisecondsTimeout: 3000))
        {
          break;
        }

        UpdateAvailableInterfacesList();
        UpdateUsableInterfacesList();
      }

      _logger.Debug("Interface state scanner thread stopped.");
    }

    void UpdateAvailableInterfacesList()
    {
      _availableInterfaces = NetworkInterfaceInfo.GetSupportedInterfaces(GetNetworkInterfaceDefinitions());
    }

    private IEnumerable<NetworkInterfaceDefinition> GetNetworkInterfaceDefinitions()
    {
      if (_networkInterfacesFileManager == null)
      {
        return new List<NetworkInterfaceDefinition>();
      }
      return _networkInterfacesFileManager.InterfaceDefinitions;
    }

    /// <summary>
    ///   Get an up-to-date "current list" of all usable interfaces.  This list is updated with all new interfaces that have appeared and removes
    ///   all interfaces that have disappeared since the last time this method was called.
    /// </summary>
    void UpdateUsableInterfacesList()
    {
      List<NetworkInterfaceInfo> newAvailableInterfaces = new List<NetworkInterfaceInfo>();
      List<NetworkInterfaceInfo> removedInterfaces = new List<NetworkInterfaceInfo>();

      // Events are raised after this block, so handlers run outside the lock.
      lock (_interfacesLock)
      {
        // Search for any interfaces that have become unavailable and remove them from the current interface list
        foreach (var unavailableInterface in _lastAvailableInterfaces.Where(p => !IsInterfaceConnected(p)).ToArray())
        {
          _logger.Info($"Interface {unavailableInterface.Name} became unavailable.");
          _lastAvailableInterfaces.Remove(unavailableInterface);
          removedInterfaces.Add(unavailableInterface);
        }

        // Search for any new interfaces that have become available and add them to the current interface list
        foreach (var availableInterface in _availableInterfaces.Where(p => !_lastAvailableInterfaces.Any(q => p.Name == q.Name)))
        {
          _logger.Info($"Interface {availableInterface.Name} became available.");
          _lastAvailableInterfaces.Add(availableInterface);
          newAvailableInterfaces.Add(availableInterface);
        }
      }

      // Nothing is raised when both lists are empty.
      if (newAvailableInterfaces.Any() || removedInterfaces.Any())
      {
        RaiseNetworkInterfacesChangedEvent(newAvailableInterfaces, removedInterfaces);
      }
    }

    private void RaiseNetworkInterfacesChangedEvent(List<NetworkInterfaceInfo> newInterfaces, List<NetworkInterfaceInfo> removedInterfaces)
    {
      // If new interfaces were added, wait a moment before sending discovery packets, so any other adapters
      // have time to fully initialize.
      if (newInterfaces.Any())
      {
        // Blocks the calling thread, which is the scanner or a NetworkChange callback, for 2
        // seconds before handlers run.
        System.Threading.Thread.Sleep(2000);
      }

      OnNetworkInterfacesChanged(this, new NetworkInterfacesChangedEventArgs(newInterfaces, removedInterfaces));
    }

    private void OnNetworkInterfacesChanged(object sender, NetworkInterfacesChangedEventArgs args)
    {
      NetworkInterfacesChanged?.Invoke(sender, args);
    }

    /// <summary>
    /// Determines if a network interface is enabled and connected to the network at the physical layer (i.e. you can see it).
    /// </summary>
    /// <param name="networkInterface">Interface to test.</param>
    /// <returns>true if connected.</returns>
    private bool IsInterfaceConnected(NetworkInterfaceInfo networkInterface)
    {
      if (CogNamerEnvironment.RunningOnLinux)
      {
        // We can't trust NetworkInterface.OperationalStatus on Linux because it gets it from a file that may be stale.
        // We'll check for a valid link state directly instead.
        return NativeMethods.IsInterfaceOnline(networkInterface.Name);
      }
      else
      {
        // Windows trusts the underlying adapter, so we'll use their flags instead.
        // Stay pinned to AvailableInterfaces so we don't have to duplicate all those other filtering checks in the code above.
        return _availableInterfaces.Any(p => p.Name == networkInterface.Name);
      }
    }
  }
}
