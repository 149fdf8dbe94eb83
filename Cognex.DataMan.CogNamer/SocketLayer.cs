/*
 * Runs the UDP transport for a packet protocol: it sends packets by unicast, subnet broadcast or
 * limited broadcast, and receives on several sockets read by one background thread. Start, guarded
 * by an interlocked flag, starts the interface manager and builds the sockets: a send/receive
 * socket on an ephemeral port, a wildcard socket on Port (Linux only), and one socket per
 * interface bound to Port. The listener thread polls them all with Select, parses each datagram
 * and raises PacketArrived on that thread, along with the addressing type and the receiving
 * interface. When interfaces change, the sockets and thread are torn down and rebuilt under the
 * list's lock, which Stop also takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Cognex.DataMan.CogNamer
{
    public class SocketLayer : ISocketLayer, IDisposable
    {
        #region Private members

        /// <summary>
        /// Kernel receive-buffer size requested for every receiving socket (256 KiB), so datagrams
        /// can queue while the listener thread is busy; each read still copies into a separate
        /// 1024-byte array.
        /// </summary>
        private const int _receiveBufferLength = 262144;

		private readonly Logging.ILogger _logger = CogNamerEnvironment.Logger.ForType<SocketLayer>();

        private readonly INetworkInterfaceManager _networkInterfaceManager;
        /// <summary>
        /// Set by the constructor and used only by the broadcast send paths; socket creation checks
        /// CogNamerEnvironment.RunningOnLinux instead, so the two are separate inputs.
        /// </summary>
        private readonly bool _isLinuxEnvironment;

		/// <summary>
		/// Loop condition of the listener thread; set true just before the thread starts and false
		/// by cleanup once the sockets are closed.
		/// </summary>
		private bool _listenSocketValid;
		/// <summary>
		/// Bound to an ephemeral port; used for unicast sends and non-Linux logical broadcasts, and
		/// also polled by the listener so replies sent to that port are received.
		/// </summary>
		private Socket _unicastSendReceiveSocket;
		private Socket _anyAddrListenerSocket;
        private readonly List<Socket> _perNetworkInterfaceSockets = new List<Socket>();
        private Thread _listenThread;
		/// <summary>
		/// 0 = stopped, 1 = running; kept as an int so Start and Stop can flip it atomically with
		/// Interlocked.CompareExchange.
		/// </summary>
		private int _running;
        #endregion

        #region Public members

        public SocketLayer(int port, INetworkInterfaceManager networkInterfaceManager, bool isLinuxEnvironment)
        {
            Port = port;
            _isLinuxEnvironment = isLinuxEnvironment;
            _networkInterfaceManager = networkInterfaceManager;
            // Subscribes at once, but the handler returns early until Start has set _running.
            _networkInterfaceManager.NetworkInterfacesChanged += NetworkInterfaceManager_NetworkInterfacesChanged;
        }

        /// <summary>
        /// Raised synchronously on the listener thread, so a slow handler delays reading every
        /// socket.
        /// </summary>
        public event EventHandler<CogNamerPacketArrivedEventArgs> PacketArrived;

        /// <summary>
        /// Raised after the sockets have been rebuilt, on the thread that raised the manager's own
        /// event.
        /// </summary>
        public event EventHandler<NetworkInterfacesChangedEventArgs> NetworkInterfacesChanged;


        public IEnumerable<NetworkInterfaceInfo> AvailableNetworkInterfaces => _networkInterfaceManager.AvailableInterfaces;

        public int Port { get; private set; }

        public void Start()
        {
            // Only the call that moves _running from 0 to 1 builds sockets; a second Start while
            // running does nothing.
            if (Interlocked.CompareExchange(ref _running, 1, 0) == 0)
            {
                _logger.Info("Initializing.");
                _networkInterfaceManager.Start();
                RecreateListenerSockets();
            }
        }

        public void Stop()
        {
            // Only the call that moves _running from 1 to 0 cleans up, so repeated Stop or Dispose
            // calls do nothing.
            if (Interlocked.CompareExchange(ref _running, 0, 1) == 1)
            {
				_logger.Info("Cleaning up.");
				_networkInterfaceManager.Stop();
				// Taken with the interface-change handler, so the two never clean up together.
				lock (_perNetworkInterfaceSockets)
					CleanupListenerSockets();
			}
        }

		public void Dispose()
        {
			Stop();
			GC.SuppressFinalize(this);
		}

        public bool SendUnicastPacket(CogNamerPacket packet, IPEndPoint targetEP)
        {
            // Returns false without sending when stopped; any failure, including serialization, is
            // logged and also returns false.
            if (_running == 0)
                return false;

            _logger.Debug($"Sending unicast {packet.Command} packet to {targetEP}.");

            try
            {
                var packetBytes = packet.Serialize();
                // Sending from the shared ephemeral-port socket lets a reply come back to a port
                // the listener polls.
                _unicastSendReceiveSocket.SendTo(packetBytes, targetEP);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to send unicast {packet.Command} packet to {targetEP}. ({ex.Message})");
                return false;
            }

            return true;
        }
        public bool BroadcastPacketOnLogicalSubnet(CogNamerPacket packet, NetworkInterfaceInfo targetInterface)
        {
            if (_running == 0)
                return false;

            // The target is the broadcast address computed for the interface's subnet, sent to the
            // same Port the peers listen on.
            var subnetBroadcastAddress = targetInterface.GetSubnetBroadcastAddress();
            var targetEndPoint = new IPEndPoint(subnetBroadcastAddress, Port);
            _logger.Debug($"Broadcasting {packet.Command} packet to logical subnet {subnetBroadcastAddress} via {targetInterface.Name}.");

            try
            {
                var packetBytes = packet.Serialize();

                if (_isLinuxEnvironment)
                {
                    // On Linux a throwaway socket bound to the interface's own address and Port
                    // makes the datagram leave through that interface with Port as its source;
                    // ReuseAddress lets it bind beside the per-interface socket already holding
                    // that address and port.
                    using (var linuxSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        linuxSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, /*optionValue:*/ true);
                        linuxSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, /*optionValue:*/ true);
                        linuxSocket.Bind(new IPEndPoint(targetInterface.IpAddress, Port));
                        linuxSocket.SendTo(packetBytes, targetEndPoint);
                    }
                }
                else
                {
                    // Elsewhere the shared unicast socket sends it, so the source port is
                    // ephemeral and routing picks the interface.
                    _unicastSendReceiveSocket.SendTo(packetBytes, targetEndPoint);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to broadcast {packet.Command} packet to logical subnet {subnetBroadcastAddress} via {targetInterface.Name}. ({ex.Message})");
                return false;
            }

            return true;
        }

        public bool BroadcastPacketOnPhysicalSubnet(CogNamerPacket packet, NetworkInterfaceInfo targetInterface)
        {
            if (_running == 0)
                return false;

            var targetEndPoint = new IPEndPoint(IPAddress.Broadcast, Port);
            _logger.Debug($"Broadcasting {packet.Command} packet to physical network via {targetInterface.Name}.");

            try
            {
                var packetBytes = packet.Serialize();

                if (_isLinuxEnvironment)
                {
                    using (var linuxSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        linuxSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, /*optionValue:*/ true);
						linuxSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, /*optionValue:*/ true);
                        // The Linux path binds port 0, so the source port is ephemeral; the bound
                        // address selects the outgoing interface and DontRoute bypasses the
                        // routing table.
                        linuxSocket.Bind(new IPEndPoint(targetInterface.IpAddress, 0));
                        linuxSocket.SendTo(packetBytes, SocketFlags.DontRoute, targetEndPoint);
                    }
                }
                else
                {
                    using (var windowsSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        windowsSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, /*optionValue:*/ true);
                        windowsSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, /*optionValue:*/ true);
                        windowsSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, /*optionValue:*/ true);
                        // The non-Windows-specific difference is the bind: here the source port is
                        // Port, shared with the per-interface socket through ReuseAddress.
                        windowsSocket.Bind(new IPEndPoint(targetInterface.IpAddress, Port));
                        windowsSocket.SendTo(packetBytes, SocketFlags.DontRoute, targetEndPoint);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to broadcast {packet.Command} packet to physical network via {targetInterface.Name}. ({ex.Message})");
                return false;
            }
            
            return true;
        }

        #endregion

        #region Private methods

        private void NetworkInterfaceManager_NetworkInterfacesChanged(object sender, NetworkInterfacesChangedEventArgs e)
        {
            // Interface changes are ignored while stopped; Start builds the sockets from the
            // current interfaces. The check and the rebuild hold the lock that Stop takes.
            lock (_perNetworkInterfaceSockets)
            {
                if (_running == 0)
                    return;

                // The counts are null-safe: a missing list logs as empty rather than throwing.
                _logger.Info($"Network interfaces changed (new: {e.NewInterfaces?.Count()}; removed: {e.RemovedInterfaces?.Count()}) Recreating listener sockets.");

                // Cleanup must finish first: it joins the old listener thread and empties the
                // socket list before new sockets are added.
                CleanupListenerSockets();
                RecreateListenerSockets();
            }

            // Raised after the lock is released, so subscribers run without holding it.
            OnNetworkInterfacesChanged(this, e);
		}

		private void RaisePacketArrived(PacketInfo packetInfo)
        {
            OnPacketArrived(this, new CogNamerPacketArrivedEventArgs(packetInfo));
        }

		private void OnNetworkInterfacesChanged(object sender, NetworkInterfacesChangedEventArgs args)
		{
			NetworkInterfacesChanged?.Invoke(sender, args);
		}

		private void OnPacketArrived(object sender, CogNamerPacketArrivedEventArgs args)
        {
            PacketArrived?.Invoke(sender, args);
        }

		private void ListenerThread()
		{
			_logger.Debug("CogNamer listener thread started.");

			// Rebuilt every pass because Select removes the sockets that are not readable from the
			// list it is given.
			List<Socket> sockets = new List<Socket>();

			while (_listenSocketValid)
			{
				sockets.Clear();
				if (_anyAddrListenerSocket != null)
					sockets.Add(_anyAddrListenerSocket);
				if (_unicastSendReceiveSocket != null)
					sockets.Add(_unicastSendReceiveSocket);
				sockets.AddRange(_perNetworkInterfaceSockets);

				try
				{
                    // 100 ms equals 100,000 microseconds; the timeout makes the loop re-check
                    // _listenSocketValid at least that often even when nothing arrives.
                    const int microsecondsInHundredMilliseconds = 100 * 1000;
					Socket.Select(sockets, null /* checkWrite */, null /* checkError */, /*microseconds:*/ microsecondsInHundredMilliseconds);

					foreach (var socket in sockets)
					{
						// Only sockets left in the list after Select have data, so each receive
						// here does not block.
						ReadSocketAndProcessIncomingData(socket);
					}
				}
				catch (SocketException sockEx) when (sockEx.SocketErrorCode == SocketError.Interrupted)
				{
					// Closing a socket during cleanup interrupts a pending Select or receive;
					// leaving the loop then lets Join in cleanup return.
					break;
				}
				catch (ObjectDisposedException)
				{
					break;
				}
				catch (Exception ex)
				{
					_logger.Error("Error occured while listening on socket: " + ex.Message);
					// Any other error, such as one bad datagram, is logged and listening goes on.
				}
			}

			_logger.Debug("CogNamer listener thread exited.");
		}

		private void ReadSocketAndProcessIncomingData(Socket socketToRead)
		{
			IPPacketInformation packetInformation;
			// A placeholder required by the ref parameter; the receive overwrites it with the
			// sender's address and port.
			EndPoint senderEP = new IPEndPoint(IPAddress.None, /*port:*/ 0);
			byte[] buffer = new byte[1024];
			SocketFlags socketFlags = SocketFlags.None;
			int bytesReceived;

			// PacketInformation, enabled on every receiving socket, fills packetInformation with
			// the datagram's destination address and the index of the interface it arrived on.
			bytesReceived = socketToRead.ReceiveMessageFrom(buffer, /*offset:*/ 0, buffer.Length, ref socketFlags, ref senderEP, out packetInformation);

			// Datagrams read after Stop has begun, and empty ones, are dropped.
			if (_running == 0 || bytesReceived == 0)
				return;

			// The interface is matched by index; a datagram from an interface the manager does not
			// list is dropped.
			NetworkInterfaceInfo sourceInterface = _networkInterfaceManager.AvailableInterfaces.FirstOrDefault(p => p.Index == packetInformation.Interface);
			if (sourceInterface != null)
			{
				AddressingType addressingType = GetAddressingType(packetInformation.Address);
				ProcessIncomingData(buffer, bytesReceived, addressingType, (IPEndPoint)senderEP, sourceInterface);
			}
		}

		private void ProcessIncomingData(byte[] buffer, int bytesReceived, AddressingType addressingType, IPEndPoint senderEP, NetworkInterfaceInfo sourceInterface)
		{
			try
			{
				var packet = CogNamerPacket.CreateFromPacketBytes(buffer, bytesReceived);

				// A null result means the bytes were not recognised as a packet; such datagrams
				// are dropped without logging.
				if (packet == null)
					return;

				var packetInfo = new PacketInfo(packet, addressingType, senderEP, sourceInterface);

				RaisePacketArrived(packetInfo);
			}
			catch (Exception ex)
			{
				// Both parse errors and exceptions thrown by PacketArrived handlers end here, so
				// the listener loop keeps running.
				_logger.Error("Error occured parsing incoming data as CogNamer packet: " + ex.Message + "\r\n" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Expects the list to be empty, as after construction or cleanup, since it only adds
		/// sockets. Each creation may retry, so this can block for seconds per socket.
		/// </summary>
		private void RecreateListenerSockets()
		{
			_logger.Info("Creating and setting up listener sockets...");
			_unicastSendReceiveSocket = CreateUnicastSendReceiveSocket();
            _anyAddrListenerSocket = CreateAnyAddressListenerSocket();

			_logger.Info("Creating and setting up per network interface sockets...");
			foreach (var networkInterface in _networkInterfaceManager.AvailableInterfaces)
			{
				_logger.Info($"Creating socket for network interface {networkInterface.Name}...");
				var nicSocket = CreatePerNetworkInterfaceSocket(networkInterface);
				if (nicSocket != null)
				{
					// An interface whose socket cannot be created is skipped with a warning; the
					// others still listen.
					_perNetworkInterfaceSockets.Add(nicSocket);
				}
				else
				{
					_logger.Warning($"Failed to create socket for network interface {networkInterface.Name}.");
				}
			}

			// Must be set before the thread starts, or its loop would exit on the first check.
			_listenSocketValid = true;

			_logger.Info("Creating and starting socket listener thread.");
			_listenThread = new Thread(ListenerThread);
			_listenThread.Start();
		}

		private void CleanupListenerSockets()
		{
			if (_anyAddrListenerSocket != null)
			{
				_logger.Info("Closing listener socket.");
				_anyAddrListenerSocket.Close();
			}
			if (_unicastSendReceiveSocket != null)
			{
				_logger.Info("Closing listener socket.");
				_unicastSendReceiveSocket.Close();
			}

			_logger.Info("Closing sockets for each network interface.");
			// Closing first makes the listener's pending Select or receive throw, which ends its
			// loop.
			foreach (var nicSocket in _perNetworkInterfaceSockets)
			{
				nicSocket.Close();
			}

			_listenSocketValid = false;

			_logger.Info("Waiting for socket listener thread to stop.");
			// Skips the join when cleanup runs on the listener thread itself, for example a
			// PacketArrived handler calling Stop, because a thread joining itself never returns.
			if (Thread.CurrentThread.ManagedThreadId != _listenThread.ManagedThreadId)
			{
				_listenThread.Join();
			}

			// Fields are cleared and the list emptied only after the join, so the listener never
			// sees the list change while it copies it.
			_anyAddrListenerSocket = null;
			_unicastSendReceiveSocket = null;
			_perNetworkInterfaceSockets.Clear();
			_listenThread = null;
		}

		/// <summary>
		/// Up to 10 attempts with a 200 ms pause after each failure, so total failure takes about 2
		/// seconds and returns null. Port 0 lets the system choose the port.
		/// </summary>
		private Socket CreateUnicastSendReceiveSocket()
        {
			const int MaxRetries = 10;
			for (int i = 0; i < MaxRetries; i++)
			{
				Socket unicastSocket = null;
				try
				{
					unicastSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

					unicastSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, /*optionValue:*/ true);
					unicastSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, /*optionValue:*/ true);
					unicastSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, _receiveBufferLength);

					ConfigureUdpResetConnectionOption(unicastSocket);

					unicastSocket.Bind(new IPEndPoint(IPAddress.Any, 0));

					return unicastSocket;
				}
				catch (Exception)
				{
					// close the failed socket, and retry...
					unicastSocket?.Close();
				}
				// wait for a bit...
				Thread.Sleep(200);
			}
			_logger.Error("Could not create unicast send/recieve socket.");
			return null;
        }

        private Socket CreateAnyAddressListenerSocket()
        {
            // Only on Linux is a wildcard socket bound to Port; elsewhere null is returned and the
            // listener leaves it out of its list.
            if (CogNamerEnvironment.RunningOnLinux)
            {
				const int MaxRetries = 10;
				for (int i = 0; i < MaxRetries; i++)
				{
					Socket anyAddrSocket = null;
					try
					{
						anyAddrSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                        if (!CogNamerEnvironment.RunningOnLinux)
                        {
                            anyAddrSocket.EnableBroadcast = true;
                        }

                        anyAddrSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, /*optionValue:*/ true);
                        anyAddrSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, /*optionValue:*/ true);
						anyAddrSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, /*optionValue:*/ true);
						anyAddrSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, _receiveBufferLength);
						
						// Binding to IPAddress.Any accepts datagrams for Port on every interface,
						// broadcasts included; ReuseAddress lets it coexist with the per-interface
						// sockets on the same port.
						anyAddrSocket.Bind(new IPEndPoint(IPAddress.Any, Port));

						return anyAddrSocket;
					}
					catch (Exception)
					{
						// close the failed socket, and retry...
						anyAddrSocket?.Close();
					}
					// wait for a bit...
					Thread.Sleep(200);
				}
                _logger.Error("Could not create 'any address' listener socket.");
            }

			return null;
        }

		/// <summary>
		/// Same retry scheme as the other creators: 10 attempts, 200 ms apart, then null after
		/// about 2 seconds.
		/// </summary>
		private Socket CreatePerNetworkInterfaceSocket(NetworkInterfaceInfo networkInterface)
		{
			const int MaxRetries = 10;
			for (int i = 0; i < MaxRetries; i++)
			{
				Socket nicSocket = null;
				try
				{
					nicSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

					if (!CogNamerEnvironment.RunningOnLinux)
					{
						nicSocket.EnableBroadcast = true;
						nicSocket.ExclusiveAddressUse = false;
					}

					nicSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, /*optionValue:*/ true);
					nicSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, /*optionValue:*/ true);
					nicSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, _receiveBufferLength);

					ConfigureUdpResetConnectionOption(nicSocket);

					// Binds to the interface's address and the shared Port; ReuseAddress and, off
					// Linux, ExclusiveAddressUse = false allow several sockets on one port.
					nicSocket.Bind(new IPEndPoint(networkInterface.IpAddress, Port));

					return nicSocket;
				}
				catch (Exception)
				{
					// close the failed socket, and retry...
					nicSocket?.Close();
				}
				// wait for a bit...
				Thread.Sleep(200);
			}
			_logger.Error("Could not create 'per NIC' socket.");
			return null;
		}

		private void ConfigureUdpResetConnectionOption(Socket socket)
		{
			if (!CogNamerEnvironment.RunningOnLinux)
			{
				// https://msdn.microsoft.com/en-us/library/system.net.sockets.socket.iocontrol.aspx
				// When the Socket object is in the connectionless mode, setting IOControlCode.UdpConnectionReset disables the generation of the SocketError.ConnectionReset error.
				// As a result, the receive operation will not throw because of this ICMP error, and subsequent send operations will not fail with SocketError.ConnectionReset.
				const int SIO_UDP_CONNRESET = -1744830452;

				try
				{
					// A one-byte false value (0) switches the reset reporting off; if the call
					// fails, the error is only logged and the socket is still used.
					var udpConnResetEnable = new byte[] { Convert.ToByte(false) };

					socket.IOControl(SIO_UDP_CONNRESET, udpConnResetEnable, null);
				}
				catch
				{
					_logger.Error("Could not set SIO_UDP_CONNRESET.");
				}
			}
		}

		private static AddressingType GetAddressingType(IPAddress targetIP)
        {
            if (targetIP.Equals(IPAddress.None))
                return AddressingType.PhysicalBroadcast;

            // A subnet broadcast address ends in 255; an inner 255 may stand in a unicast address.
            if (targetIP.GetAddressBytes().Last() == 0xff)
                return AddressingType.LogicalBroadcast;
            
            return AddressingType.Unicast;
        }
#endregion
    }
}
