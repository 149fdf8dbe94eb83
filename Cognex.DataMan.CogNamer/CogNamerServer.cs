/*
 * Runs a CogNamer endpoint on top of an ISocketLayer. It builds command packets, sends them by
 * unicast or broadcast, and for most commands registers a packet processor with
 * IPacketProcessorManager before sending, then blocks on that processor for the device's reply.
 * Incoming packets come in through the socket layer's PacketArrived event. They are filtered by
 * target MAC and by sender address, then offered to the registered processors. Packets that no
 * processor claims, and that are not responses, go into a concurrent queue. A background
 * dispatcher thread drains that queue and raises this class's PacketArrived, so subscriber code
 * runs on that thread rather than inside the socket layer's callback. Start must run before
 * broadcasts are sent or events are delivered; Stop, which Dispose also calls, undoes Start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Cognex.DataMan.CogNamer.Logging;

namespace Cognex.DataMan.CogNamer
{
    /// <summary>
    /// Both sending and receiving go through the injected socket layer. Request and reply are
    /// paired by processors from the injected manager, which are created per attempt and checked on
    /// every arrival in SocketLayer_PacketArrived.
    /// </summary>
    public class CogNamerServer : ICogNamerServer, IDisposable
    {
        #region Constants

        /// <summary>
        /// Number of tries each retrying send method makes before it gives up and returns a Timeout
        /// result. Each try passes 1000 as the processor timeout.
        /// </summary>
        private const int _retryNumber = 3;

        #endregion

        #region Fields

        /// <summary>
        /// The only transport: all sends and broadcasts go through it, and it is subscribed to
        /// between Start and Stop.
        /// </summary>
        private readonly ISocketLayer _socketLayer;
        /// <summary>
        /// Holds the processors that wait for replies. The send methods add processors to it, and
        /// SocketLayer_PacketArrived prunes expired ones and runs the rest against each arrival.
        /// </summary>
        private readonly IPacketProcessorManager _packetProcessorManager;

        /// <summary>
        /// Created anew by each Start and joined by Stop. It runs PacketDispatcherThread.
        /// </summary>
        private Thread _packetDispatcherThread;
        /// <summary>
        /// Producer/consumer hand-off. EnqueuePacket adds to it on the socket layer's event path,
        /// and the dispatcher thread removes from it. It is created once and never cleared, so
        /// items left at Stop survive into the next Start.
        /// </summary>
        private readonly ConcurrentQueue<PacketInfo> _packetsToDispatch;
        /// <summary>
        /// Auto-reset, so several Set calls made before the dispatcher wakes collapse into one
        /// wake-up. This is why the dispatcher drains the whole queue on each wake.
        /// </summary>
        private readonly AutoResetEvent _packetAddedToDispatchQueue;
        private CancellationTokenSource _dispatchThreadCancellationSource;
        /// <summary>
        /// 1 while started and 0 while stopped. It is changed only by Interlocked.CompareExchange
        /// in Start and Stop. The broadcast methods read it to refuse sending while stopped.
        /// </summary>
        private int _running;

        private readonly ILogger _logger = CogNamerEnvironment.Logger.ForType<CogNamerServer>();

        #endregion

        #region Events

        /// <summary>
        /// Raised on the dispatcher thread, never on the socket layer's thread. It is raised only
        /// for non-response packets that passed the filters and that no processor handled.
        /// </summary>
        public event EventHandler<CogNamerPacketArrivedEventArgs> PacketArrived;
        /// <summary>
        /// Forwarded from the socket layer on the thread that raised it there, without passing
        /// through the dispatch queue.
        /// </summary>
        public event EventHandler<NetworkInterfacesChangedEventArgs> NetworkInterfacesChanged;
        #endregion

        #region Constructor
        /// <summary>
        /// Throws ArgumentNullException for a null socket layer or processor manager. The dispatch
        /// queue and its wake-up event are made here once, while the thread and its cancellation
        /// source wait for Start.
        /// </summary>
        public CogNamerServer(
            ISocketLayer socketLayer,
            IPacketProcessorManager packetProcessorManager)
        {
            if(socketLayer == null)
                throw new ArgumentNullException("socketLayer");
            if(packetProcessorManager == null)
                throw new ArgumentNullException("packetProcessorManager");

            _socketLayer = socketLayer;
            _packetProcessorManager = packetProcessorManager;

            _packetsToDispatch = new ConcurrentQueue<PacketInfo>();
            _packetAddedToDispatchQueue = new AutoResetEvent(false);

            // Own-address filtering is on unless a caller turns it off.
            IgnorePacketsFromLocalhost = true;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Passes the socket layer's list straight through. The same list is used by the
        /// own-address check in SocketLayer_PacketArrived.
        /// </summary>
        public IEnumerable<NetworkInterfaceInfo> AvailableNetworkInterfaces
        {
            get
            {
                return _socketLayer.AvailableNetworkInterfaces;
            }
        }

        public bool IgnorePacketsFromLocalhost
        {
            get; set;
        }

        /// <summary>
        /// Idempotent. A second Start while running does nothing, because the CompareExchange from
        /// 0 to 1 succeeds only for the first caller.
        /// </summary>
        public void Start()
        {
            if(Interlocked.CompareExchange(ref _running, 1, 0) == 0)
            {
                // Subscribing before _socketLayer.Start lets packets that arrive as soon as the
                // layer starts reach the handler.
                _socketLayer.PacketArrived += SocketLayer_PacketArrived;
                _socketLayer.NetworkInterfacesChanged += SocketLayer_NetworkInterfacesChanged;
                // From here on, SocketLayer_PacketArrived can call EnqueuePacket. Items wait in
                // the queue until the dispatcher thread below starts and drains them on its first
                // wake.
                _socketLayer.Start();
                // A thread and token of their own for each Start, since Stop ends and cancels them.
                _dispatchThreadCancellationSource = new CancellationTokenSource();

                // A background thread, so a host process can exit even if Stop is never called.
                _packetDispatcherThread = new Thread(PacketDispatcherThread)
                                          {
                                              Name = "CogNamerServer Event Dispatcher",
                                              IsBackground = true,
                                          };
                _packetDispatcherThread.Start();
            }
        }

        /// <summary>
        /// Idempotent like Start. Only the caller that flips _running from 1 to 0 does the shutdown
        /// work, so a Stop without a prior Start returns at once.
        /// </summary>
        public void Stop()
        {
            if(Interlocked.CompareExchange(ref _running, 0, 1) == 1)
            {
                // Handlers are removed before the socket layer stops, so no further packets are
                // queued while the dispatcher is shutting down.
                _socketLayer.PacketArrived -= SocketLayer_PacketArrived;
                _socketLayer.NetworkInterfacesChanged -= SocketLayer_NetworkInterfacesChanged;
                _socketLayer.Stop();
                //Stop the event dispatcher thread.
                _logger.Info("Notifying packet dispatcher thread to stop.");
                // Signals index 0 of the dispatcher's WaitAny array. This ends the outer loop even
                // if packets are still queued.
                _dispatchThreadCancellationSource.Cancel();
                _logger.Info("Waiting for the packet dispatcher thread to stop.");
                // Blocks until PacketDispatcherThread returns. A PacketArrived subscriber runs on
                // that same thread, so Stop must not be called from such a subscriber or Join
                // would wait on its own thread.
                _packetDispatcherThread.Join();
            }
        }

        /// <summary>
        /// Stops first, so the dispatcher thread has ended and the socket events are unhooked
        /// before the socket layer is disposed.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _socketLayer.Dispose();
            GC.SuppressFinalize(this);
        }

        #region Unicast Methods
        /// <summary>
        /// Sends Flash by unicast to targetDeviceIP and waits for a Flash reply from the device
        /// with targetDeviceMac, making up to _retryNumber tries. It returns the first reply, or a
        /// Timeout result if every try failed to send or got no reply. It never returns null, so
        /// callers inspect Packet.Error.
        /// </summary>
        public PacketInfo SendUnicastFlashPacket(
            IPAddress targetDeviceIP,
            PhysicalAddress targetDeviceMac,
            bool requestBroadcastResponse = false)
        {
            var packet = CreateFlashPacket(targetDeviceMac, requestBroadcastResponse);

            // The packet is built once and resent unchanged on each try. Each try registers a
            // fresh processor inside SendPacketAndWaitResponse.
            for(int i = 0; i < _retryNumber; ++i)
            {
                _logger.Debug(string.Format("Sending unicast {0} packet to {1}, requestBroadcastResponse = {2}",
                                            packet.Command,
                                            targetDeviceIP,
                                            requestBroadcastResponse));

                // A null result here means the send failed or the wait ended without a reply. Both
                // cases fall through to the next try.
                var result = SendPacketAndWaitResponse(packet, targetDeviceIP, CommandType.Flash, targetDeviceMac, 1000);
                if(result != null)
                {
                    _logger.Debug(string.Format("Received response to unicast {0} packet sent to {1}.",
                                                packet.Command,
                                                targetDeviceIP));
                    return result;
                }
            }
            _logger.Warning(string.Format("No response to unicast {0} packet sent to {1}.",
                                          packet.Command,
                                          targetDeviceIP));
            // A result no device sent: its Packet carries only the command and ErrorCode.Timeout.
            return CreatePacketInfo(CommandType.Flash, ErrorCode.Timeout);
        }

        /// <summary>
        /// Same retry and reply rules as SendUnicastFlashPacket. The reply is matched by
        /// targetDeviceMac, not by the old or new IP. The packet content is decided by
        /// CreateIpAssignPacket, for example whether a static IP and credentials are included.
        /// </summary>
        public PacketInfo SendUnicastIPAssignPacket(
            IPAddress targetDeviceIP,
            PhysicalAddress targetDeviceMac,
            string hostName,
            bool isDhcpEnabled,
            IPAddress newDeviceIP,
            IPAddress subnetMask,
            IPAddress gateway,
            IPAddress dnsServer,
            string domain,
            string userName,
            string password,
            bool requestBroadcastResponse = false)
        {
            // The arguments pass straight through. The null defaults and the DHCP-dependent IP
            // record are applied in CreateIpAssignPacket.
            var packet = CreateIpAssignPacket(targetDeviceMac, hostName, isDhcpEnabled, newDeviceIP, subnetMask,
                                              gateway, dnsServer, domain, userName, password, requestBroadcastResponse);

            for(int i = 0; i < _retryNumber; ++i)
            {
                _logger.Debug(string.Format("Sending unicast {0} packet to {1}, requestBroadcastResponse = {2}",
                                            packet.Command,
                                            targetDeviceIP,
                                            requestBroadcastResponse));

                var result = SendPacketAndWaitResponse(packet, targetDeviceIP, CommandType.IPAssign, targetDeviceMac, 1000);
                if(result != null)
                {
                    _logger.Debug(string.Format("Received response to unicast {0} packet sent to {1}. Error = {2}",
                                                packet.Command,
                                                targetDeviceIP,
                                                result.Packet.Error));
                    return result;
                }
            }
            _logger.Warning(string.Format("No response to unicast {0} packet sent to {1}.",
                                          packet.Command,
                                          targetDeviceIP));
            return CreatePacketInfo(CommandType.IPAssign, ErrorCode.Timeout);
        }

        /// <summary>
        /// Unicast Restart with the same three-try, MAC-matched reply loop. Credentials are added
        /// only when userName is non-empty.
        /// </summary>
        public PacketInfo SendUnicastRestartPacket(
            IPAddress targetDeviceIP, 
            PhysicalAddress targetDeviceMac,
            string userName,
            string password,
            bool requestBroadcastResponse = false)
        {
            var packet = CreateRestartPacket(targetDeviceMac, userName, password, requestBroadcastResponse);

            for(int i = 0; i < _retryNumber; ++i)
            {
                _logger.Debug(string.Format("Sending unicast {0} packet to {1}, requestBroadcastResponse = {2}",
                                            packet.Command,
                                            targetDeviceIP,
                                            requestBroadcastResponse));

                var result = SendPacketAndWaitResponse(packet, targetDeviceIP, CommandType.Restart, targetDeviceMac, 1000);
                if(result != null)
                {
                    _logger.Debug(string.Format("Received response to unicast {0} packet sent to {1}. Error = {2}",
                                                packet.Command,
                                                targetDeviceIP,
                                                result.Packet.Error));
                    return result;
                }
            }
            _logger.Warning(string.Format("No response to unicast {0} packet sent to {1}.",
                                          packet.Command,
                                          targetDeviceIP));
            return CreatePacketInfo(CommandType.Restart, ErrorCode.Timeout);
        }

        /// <summary>
        /// Unicast FactoryReset with the same three-try, MAC-matched reply loop and the same
        /// credential rule as Restart.
        /// </summary>
        public PacketInfo SendUnicastFactoryResetPacket(
            IPAddress targetDeviceIP, 
            PhysicalAddress targetDeviceMac, 
            string userName,
            string password,
            bool requestBroadcastResponse = false)
        {
            var packet = CreateFactoryResetPacket(targetDeviceMac, userName, password, requestBroadcastResponse);

            for(int i = 0; i < _retryNumber; ++i)
            {
                _logger.Debug(string.Format("Sending unicast {0} packet to {1}, requestBroadcastResponse = {2}",
                                            packet.Command,
                                            targetDeviceIP,
                                            requestBroadcastResponse));

                var result = SendPacketAndWaitResponse(packet, targetDeviceIP, CommandType.FactoryReset, targetDeviceMac, 1000);
                if(result != null)
                {
                    _logger.Debug(string.Format("Received response to unicast {0} packet sent to {1}. Error = {2}",
                                                packet.Command,
                                                targetDeviceIP,
                                                result.Packet.Error));
                    return result;
                }
            }
            _logger.Warning(string.Format("No response to unicast {0} packet sent to {1}.",
                                          packet.Command,
                                          targetDeviceIP));
            return CreatePacketInfo(CommandType.FactoryReset, ErrorCode.Timeout);
        }

        /// <summary>
        /// Unicast Identify. A device's answer is expected as a Hello from targetDeviceIP, not as
        /// an Identify response. With waitForResponse false, the first successful send returns
        /// Success and no reply is awaited. Timeout is returned only when all three sends fail.
        /// With waitForResponse true, each try waits on a new IP-keyed processor.
        /// </summary>
        public PacketInfo SendUnicastIdentifyPacket(
            IPAddress targetDeviceIP,
            KnownSystemsList knownSystems,
            bool waitForResponse = false,
            bool requestBroadcastResponse = false)
        {
            IPacketProcessor responsePacketProcessor = null;
            var packet = CreateIdentifyPacket(knownSystems, requestBroadcastResponse);

            for(int i = 0; i < _retryNumber; ++i)
            {
                // A processor expires one timeout after it is made, so each try waits with its own.
                if(waitForResponse)
                {
                    responsePacketProcessor = _packetProcessorManager.CreateIPTypePacketProcessor(CommandType.Hello, targetDeviceIP, 1000);
                    _packetProcessorManager.RegisterPacketProcessor(responsePacketProcessor);
                }
                _logger.Debug(string.Format("Sending unicast {0} packet to {1}, requestBroadcastResponse = {2}",
                                            packet.Command,
                                            targetDeviceIP,
                                            requestBroadcastResponse));

                // The destination port is the socket layer's own Port. This assumes peers listen
                // on the port this endpoint uses.
                var sent = _socketLayer.SendUnicastPacket(packet, new IPEndPoint(targetDeviceIP, _socketLayer.Port));

                // When waiting, the processor is consulted even if the send failed, so that try
                // ends only when GetResponsePacket returns.
                if (waitForResponse)
                {
                    var response = responsePacketProcessor.GetResponsePacket();
                    if (response != null)
                    {
                        return response;
                    }
                }
                else if (sent)
                {
                    // Success here means only that the packet left this host. No device has
                    // confirmed anything.
                    return CreatePacketInfo(CommandType.Identify, ErrorCode.Success);
                }
            }

            // Reached when every try either got no Hello or, when not waiting, failed to send.
            return CreatePacketInfo(CommandType.Identify, ErrorCode.Timeout);
        }

        /// <summary>
        /// One-shot unicast Hello: no retry and no reply wait. It returns the socket layer's send
        /// result. CreateHelloPacket throws ArgumentNullException before anything is sent if
        /// networkInterface or services is null.
        /// </summary>
        public bool SendUnicastHelloPacket(
            IPAddress targetDeviceIP, 
            int cogNamerDeviceType,
            string modelNumber, 
            string description,
            string firmwareVersion, 
            string serialNumber, 
            string hostName,
            int productId,
            NetworkInterfaceInfo networkInterface, 
            ServicesList services,
            IPAddress overrideIpAddress = null)
        {
            var packet = CreateHelloPacket(cogNamerDeviceType, modelNumber, description, firmwareVersion, serialNumber, hostName, productId, networkInterface, services, overrideIpAddress);
            _logger.Debug(string.Format("Sending unicast {0} packet to {1}", packet.Command, targetDeviceIP));
            return _socketLayer.SendUnicastPacket(packet, new IPEndPoint(targetDeviceIP, _socketLayer.Port));
        }

        #endregion

        #region Broadcast Methods

        /// <summary>
        /// Broadcast Flash through one interface. Before Start, or after Stop, it returns Timeout
        /// without sending. Otherwise it retries like the unicast form, with the reply matched by
        /// targetDeviceMac and the broadcast kind chosen in BroadcastPacketAndWaitResponse.
        /// </summary>
        public PacketInfo BroadcastFlashPacket(
            NetworkInterfaceInfo networkInterface, 
            bool limitedBroadcast,
            PhysicalAddress targetDeviceMac,
            bool requestBroadcastResponse = false)
        {
            // A plain read of the Interlocked flag. When it is 0 the socket events are unhooked,
            // so no processor could ever see a reply.
            if (_running == 0)
                return CreatePacketInfo(CommandType.Flash, ErrorCode.Timeout);

            var packet = CreateFlashPacket(targetDeviceMac, requestBroadcastResponse);

            for(int i = 0; i < _retryNumber; ++i)
            {
                _logger.Debug("Broadcasting {0} packet via {1} using {2} broadcast. Target device MAC = {3}",
                              packet.Command,
                              networkInterface.Name,
                              limitedBroadcast ? "limited" : "logical",
                              targetDeviceMac);

                // Returns null both when the broadcast could not be sent and when no reply came,
                // so either case moves on to the next try.
                var result = BroadcastPacketAndWaitResponse(packet, networkInterface, limitedBroadcast, CommandType.Flash, targetDeviceMac, 1000);
                if(result != null)
                {
                    _logger.Debug(string.Format("Received response to broadcast {0} packet sent via {1}.",
                                                packet.Command,
                                                networkInterface.Name));
                    return result;
                }
            }
            _logger.Warning(string.Format("No response to broadcast {0} packet sent via {1}.",
                                          packet.Command,
                                          networkInterface.Name));
            return CreatePacketInfo(CommandType.Flash, ErrorCode.Timeout);
        }

        /// <summary>
        /// Broadcast IPAssign, used to reach a device by MAC when its current IP may not be
        /// routable. It keeps the same stopped check, three tries and MAC-matched reply as
        /// BroadcastFlashPacket, and its packet is built by CreateIpAssignPacket.
        /// </summary>
        public PacketInfo BroadcastIPAssignPacket(
            NetworkInterfaceInfo networkInterface,
            bool limitedBroadcast,
            PhysicalAddress targetDeviceMac, 
            string hostName, 
            bool isDhcpEnabled, 
            IPAddress newDeviceIP,
            IPAddress subnetMask, 
            IPAddress gateway, 
            IPAddress dnsServer, 
            string domain,
            string userName,
            string password,
            bool requestBroadcastResponse = false)
        {
            if (_running == 0)
                return CreatePacketInfo(CommandType.IPAssign, ErrorCode.Timeout);

            var packet = CreateIpAssignPacket(targetDeviceMac, hostName, isDhcpEnabled, newDeviceIP, subnetMask,
                                              gateway, dnsServer, domain, userName, password, requestBroadcastResponse);

            for(int i = 0; i < _retryNumber; ++i)
            {
                _logger.Debug("Broadcasting {0} packet via {1} using {2} broadcast. Target device MAC = {3}",
                              packet.Command,
                              networkInterface.Name,
                              limitedBroadcast ? "limited" : "logical",
                              targetDeviceMac);

                var result = BroadcastPacketAndWaitResponse(packet, networkInterface, limitedBroadcast, CommandType.IPAssign, targetDeviceMac, 1000);
                if(result != null)
                {
                    _logger.Debug(string.Format("Received response to broadcast {0} packet sent via {1}. Error = {2}",
                                                packet.Command,
                                                networkInterface.Name,
                                                result.Packet.Error));
                    return result;
                }

            }
            _logger.Warning(string.Format("No response to broadcast {0} packet sent via {1}. Target device MAC was {2}",
                                          packet.Command,
                                          networkInterface.Name,
                                          targetDeviceMac));
            return CreatePacketInfo(CommandType.IPAssign, ErrorCode.Timeout);
        }

        /// <summary>
        /// Broadcast Restart, following the same stopped check, retry and MAC-matched reply
        /// pattern. Credentials are added only for a non-empty userName.
        /// </summary>
        public PacketInfo BroadcastRestartPacket(
            NetworkInterfaceInfo networkInterface,
            bool limitedBroadcast, 
            PhysicalAddress targetDeviceMac,
            string userName,
            string password,
            bool requestBroadcastResponse = false)
        {
            if (_running == 0)
                return CreatePacketInfo(CommandType.Restart, ErrorCode.Timeout);

            var packet = CreateRestartPacket(targetDeviceMac, userName, password, requestBroadcastResponse);

            for(int i = 0; i < _retryNumber; ++i)
            {
                _logger.Debug("Broadcasting {0} packet via {1} using {2} broadcast. Target device MAC = {3}",
                              packet.Command,
                              networkInterface.Name,
                              limitedBroadcast ? "limited" : "logical",
                              targetDeviceMac);

                var result = BroadcastPacketAndWaitResponse(packet, networkInterface, limitedBroadcast, CommandType.Restart, targetDeviceMac, 1000);
                if(result != null)
                {
                    _logger.Debug(string.Format("Received response to broadcast {0} packet sent via {1}. Error = {2}",
                                                packet.Command,
                                                networkInterface.Name,
                                                result.Packet.Error));
                    return result;
                }
            }
            _logger.Warning(string.Format("No response to broadcast {0} packet sent via {1}. Target device MAC was {2}",
                                          packet.Command,
                                          networkInterface.Name,
                                          targetDeviceMac));
            return CreatePacketInfo(CommandType.Restart, ErrorCode.Timeout);
        }

        /// <summary>
        /// Broadcast FactoryReset, following the same stopped check, retry and MAC-matched reply
        /// pattern as BroadcastRestartPacket.
        /// </summary>
        public PacketInfo BroadcastFactoryResetPacket(
            NetworkInterfaceInfo networkInterface,
            bool limitedBroadcast,
            PhysicalAddress targetDeviceMac, 
            string userName,
            string password,
            bool requestBroadcastResponse = false)
        {
            if (_running == 0)
                return CreatePacketInfo(CommandType.FactoryReset, ErrorCode.Timeout);

            var packet = CreateFactoryResetPacket(targetDeviceMac, userName, password, requestBroadcastResponse);

            for(int i = 0; i < _retryNumber; ++i)
            {
                _logger.Debug("Broadcasting {0} packet via {1} using {2} broadcast. Target device MAC = {3}",
                              packet.Command,
                              networkInterface.Name,
                              limitedBroadcast ? "limited" : "logical",
                              targetDeviceMac);

                var result = BroadcastPacketAndWaitResponse(packet, networkInterface, limitedBroadcast, CommandType.FactoryReset, targetDeviceMac, 1000);
                if(result != null)
                {
                    _logger.Debug(string.Format("Received response to broadcast {0} packet sent via {1}. Error = {2}",
                                                packet.Command,
                                                networkInterface.Name,
                                                result.Packet.Error));
                    return result;
                }
            }
            _logger.Warning(string.Format("No response to broadcast {0} packet sent via {1}. Target device MAC was {2}",
                                          packet.Command,
                                          networkInterface.Name,
                                          targetDeviceMac));
            return CreatePacketInfo(CommandType.FactoryReset, ErrorCode.Timeout);
        }

        /// <summary>
        /// Broadcast Identify in two modes. With neither physicalAddress nor hostName, it is a
        /// blind Identify: the first successful broadcast returns Success and no reply is awaited.
        /// With either filter, it waits for a Hello matched by MAC or host name. It returns Timeout
        /// when stopped, or when no try both sent the packet and got that Hello.
        /// </summary>
        public PacketInfo BroadcastIdentifyPacket(
            NetworkInterfaceInfo networkInterface, 
            bool limitedBroadcast,
            KnownSystemsList knownSystems,
            PhysicalAddress physicalAddress = null,
            string hostName = null,
            bool requestBroadcastResponse = false)
        {
            if (_running == 0)
                return CreatePacketInfo(CommandType.Identify, ErrorCode.Timeout);

            var packet = CreateIdentifyPacket(knownSystems, requestBroadcastResponse);

            // Stays null in blind mode. It is read only after the blind early return, so it is
            // non-null whenever it is used.
            IPacketProcessor responsePacketProcessor = null;

            // Filter records are added once, before the loop. The same packet object is
            // rebroadcast on each try, so adding them inside the loop would repeat them.
            if (physicalAddress != null)
                packet.AddRecord(new MacAddressRecord(physicalAddress));

            if (hostName != null)
                packet.AddRecord(new HostNameRecord(hostName));

            for(int i = 0; i < _retryNumber; ++i)
            {
                // A processor expires one timeout after it is made, so each try waits with its own.
                // Given both, the MAC one alone is registered: the MAC names one device.
                if (physicalAddress != null)
                {
                    responsePacketProcessor = _packetProcessorManager.CreateMacTypePacketProcessor(CommandType.Hello, physicalAddress, 1000);
                    _packetProcessorManager.RegisterPacketProcessor(responsePacketProcessor);
                }
                else if (hostName != null)
                {
                    responsePacketProcessor = _packetProcessorManager.CreateHostNameTypePacketProcessor(CommandType.Hello, hostName, 1000);
                    _packetProcessorManager.RegisterPacketProcessor(responsePacketProcessor);
                }

                _logger.Debug("Broadcasting {0} packet via {1} using {2} broadcast.",
                              packet.Command,
                              networkInterface.Name,
                              limitedBroadcast ? "limited" : "logical");

                var sent = false;

                //Link local addresses (169.254.X.X) cannot be routed thus they are forced to use limited broadcast.
                bool useLimitedBroadcast = limitedBroadcast || CogNamerUtils.IsLinkLocal(networkInterface.IpAddress);
                if (useLimitedBroadcast)
                    sent = _socketLayer.BroadcastPacketOnPhysicalSubnet(packet, networkInterface);
                else
                    sent = _socketLayer.BroadcastPacketOnLogicalSubnet(packet, networkInterface);

                // A failed broadcast skips both the blind return and the wait, so a blind Identify
                // that never sends ends in Timeout.
                if(sent)
                {
                    //For blind Identify we don't wait for response.
                    if (physicalAddress == null
                        && hostName == null)
                    {
                        // As in the unicast form, this reports that the packet was sent, not that
                        // any device answered.
                        return CreatePacketInfo(CommandType.Identify, ErrorCode.Success);
                    }

                    // Non-null here, because this point is reached only when physicalAddress or
                    // hostName was given, and each of those registered a processor in this try.
                    var response = responsePacketProcessor.GetResponsePacket();
                    if (response != null)
                    {
                        return response;
                    }
                }
            }
            return CreatePacketInfo(CommandType.Identify, ErrorCode.Timeout);
        }

        /// <summary>
        /// One-shot Bootup announcement. It returns false when stopped, and otherwise returns the
        /// send result without waiting for a reply.
        /// </summary>
        public bool BroadcastBootupPacket(
            NetworkInterfaceInfo networkInterface, 
            int cogNamerDeviceType, 
            string modelNumber,
            string description,
            string firmwareVersion, 
            string serialNumber,
            string hostName,
            int productId,
            ServicesList services, 
            IPAddress overrideIpAddress = null)
        {
            if (_running == 0)
                return false;

            var packet = CreateBootupPacket(cogNamerDeviceType, modelNumber, description, firmwareVersion, serialNumber,
                                                hostName, productId, networkInterface, services, overrideIpAddress);
            _logger.Debug("Broadcasting {0} packet via {1} using limited broadcast.",
                          packet.Command,
                          networkInterface.Name);

            // Always a physical-subnet broadcast, whatever the interface's address. There is no
            // limitedBroadcast parameter to choose otherwise.
            return _socketLayer.BroadcastPacketOnPhysicalSubnet(packet, networkInterface);
        }

        /// <summary>
        /// One-shot Hello broadcast that returns false when stopped. Otherwise it chooses limited
        /// or logical broadcast by the same rule as the other broadcast methods and returns the
        /// send result.
        /// </summary>
        public bool BroadcastHelloPacket(
            NetworkInterfaceInfo networkInterface,
            bool limitedBroadcast,
            int cogNamerDeviceType,
            string modelNumber, 
            string description,
            string firmwareVersion,
            string serialNumber, 
            string hostName,
            int productId,
            ServicesList services,
            IPAddress overrideIpAddress = null)
        {
            if (_running == 0)
                return false;

            var packet = CreateHelloPacket(cogNamerDeviceType, modelNumber, description, firmwareVersion, serialNumber,
                                               hostName, productId, networkInterface, services, overrideIpAddress);

            _logger.Debug("Broadcasting {0} packet via {1} using {2} broadcast.",
                          packet.Command,
                          networkInterface.Name,
                          CogNamerUtils.IsLinkLocal(networkInterface.IpAddress) ? "limited" : "logical");

            //Link local addresses (169.254.X.X) cannot be routed thus they are forced to use limited broadcast.
            bool useLimitedBroadcast = limitedBroadcast || CogNamerUtils.IsLinkLocal(networkInterface.IpAddress);
            if (useLimitedBroadcast)
                return _socketLayer.BroadcastPacketOnPhysicalSubnet(packet, networkInterface);
            else
                return _socketLayer.BroadcastPacketOnLogicalSubnet(packet, networkInterface);
        }
        #endregion

        /// <summary>
        /// Answers a received command with a bare response of the same command and the given error
        /// code. The rules are checked in this order: a sender-set Broadcast flag wins, then a
        /// link-local receiving interface, then the same addressing the request came by.
        /// </summary>
        public bool SendSimpleResponse(PacketInfo originalPacketInfo, ErrorCode responseErrorCode)
        {
            // The response carries only the command, the Response flag and the error. The
            // request's Broadcast flag is not copied.
            var response = new CogNamerPacket(originalPacketInfo.Packet.Command, FlagType.Response, responseErrorCode);
            // The MAC of the interface the request arrived on identifies this responder. This is
            // the MAC that the requester's MAC-keyed processor waits for.
            response.AddRecord(new MacAddressRecord(originalPacketInfo.SourceInterface.MacAddress));
            
            // Set by the requester's requestBroadcastResponse. It makes the reply a
            // physical-subnet broadcast even when the request came by unicast.
            if (originalPacketInfo.Packet.Flags.HasFlag(FlagType.Broadcast))
            {
                return _socketLayer.BroadcastPacketOnPhysicalSubnet(response, originalPacketInfo.SourceInterface);
            }
            
            //Link local addresses (169.254.X.X) cannot be routed thus they are forced to use limited broadcast.
            else if (CogNamerUtils.IsLinkLocal(originalPacketInfo.SourceInterface.IpAddress))
            {
                return _socketLayer.BroadcastPacketOnPhysicalSubnet(
                    response,
                    originalPacketInfo.SourceInterface);
            }
            else
            {
                switch (originalPacketInfo.AddressingType)
                {
                    case AddressingType.Unicast:
                        return _socketLayer.SendUnicastPacket(response, originalPacketInfo.SenderEndPoint);
                    case AddressingType.LogicalBroadcast:
                        return _socketLayer.BroadcastPacketOnLogicalSubnet(
                            response,
                            originalPacketInfo.SourceInterface);
                    case AddressingType.PhysicalBroadcast:
                        return _socketLayer.BroadcastPacketOnPhysicalSubnet(
                            response,
                            originalPacketInfo.SourceInterface);
                    default:
                        // Reached only for an AddressingType value other than the three handled
                        // above.
                        throw new InvalidOperationException();
                }
            }
        }

        #endregion

        #region Private Methods

        private PacketInfo CreatePacketInfo(CommandType commandType, ErrorCode errorCode)
        {
            var packet = new CogNamerPacket(commandType, FlagType.None, errorCode);
            var senderEndPoint = new IPEndPoint(0, 0);

            var interfaceInfo = new NetworkInterfaceInfo(
                index: 0,
                id: "DummyID",
                name: "DummyName",
                ipAddress: IPAddress.None,
                subnetMask: IPAddress.None,
                macAddress: new PhysicalAddress(new byte[6]),
                isDhcpEnabled: false,
                dnsServer: IPAddress.None,
                gateway: IPAddress.None,
                domain: "DummyDomain");

            return new PacketInfo(packet, AddressingType.Unicast, senderEndPoint, interfaceInfo);
        }

        /// <summary>
        /// One unicast try. The processor is registered before sending, so a reply that arrives
        /// before GetResponsePacket is called is still captured. It returns null when the send
        /// fails. A processor registered for a failed send stays registered; the only pruning in
        /// this class is the UnregisterExpiredPacketProcessors call on the next arrival.
        /// </summary>
        private PacketInfo SendPacketAndWaitResponse(
            CogNamerPacket packet,
            IPAddress targetDeviceIP,
            CommandType commandType,
            PhysicalAddress targetDeviceMac,
            int timeout)
        {
            // Keyed by the expected command and the device MAC, and expiring after timeout
            // milliseconds. A reply from a device with another MAC is not taken by this processor.
            var responsePacketProcessor = _packetProcessorManager.CreateMacTypePacketProcessor(commandType, targetDeviceMac, timeout);
            _packetProcessorManager.RegisterPacketProcessor(responsePacketProcessor);
            
            bool result = _socketLayer.SendUnicastPacket(packet, new IPEndPoint(targetDeviceIP, _socketLayer.Port));
            if (result)
                return responsePacketProcessor.GetResponsePacket();

            // Lets the caller's retry loop treat a failed send the same as a missed reply.
            return null;
        }

        /// <summary>
        /// One broadcast try, following the same register-then-send order and null-on-send-failure
        /// rule as SendPacketAndWaitResponse. The interface's IP decides whether limitedBroadcast
        /// can be honoured as given or is forced to true.
        /// </summary>
        private PacketInfo BroadcastPacketAndWaitResponse(
            CogNamerPacket packet,
            NetworkInterfaceInfo networkInterface,
            bool limitedBroadcast,
            CommandType commandType,
            PhysicalAddress targetDeviceMac,
            int timeout)
        {
            var responsePacketProcessor = _packetProcessorManager.CreateMacTypePacketProcessor(commandType, targetDeviceMac, timeout);
            _packetProcessorManager.RegisterPacketProcessor(responsePacketProcessor);

            bool broadcastResult = false;
            
            //Link local addresses (169.254.X.X) cannot be routed thus they are forced to use limited broadcast.
            if (limitedBroadcast || CogNamerUtils.IsLinkLocal(networkInterface.IpAddress))
                broadcastResult = _socketLayer.BroadcastPacketOnPhysicalSubnet(packet, networkInterface);
            else
                broadcastResult = _socketLayer.BroadcastPacketOnLogicalSubnet(packet, networkInterface);

            // The processor registered above is left to expire, as in the unicast helper.
            if (!broadcastResult)
                return null;

            return responsePacketProcessor.GetResponsePacket();
        }

        /// <summary>
        /// Flash targets one device by its MAC record. The Broadcast flag asks the device to answer
        /// by broadcast, as SendSimpleResponse shows.
        /// </summary>
        private CogNamerPacket CreateFlashPacket(PhysicalAddress targetDeviceMac, bool requestBroadcastResponse)
        {
            var packet = new CogNamerPacket(CommandType.Flash, requestBroadcastResponse ? FlagType.Broadcast : FlagType.None, ErrorCode.Success);
            packet.AddRecord(new MacAddressRecord(targetDeviceMac));

            return packet;
        }

        /// <summary>
        /// Builds IPAssign in this record order: MAC, host name, network settings, then, when set,
        /// a static IP and credentials. Null dnsServer and gateway become IPAddress.None, and a
        /// null domain becomes empty, before the settings record is built. subnetMask is passed
        /// through unchanged.
        /// </summary>
        private CogNamerPacket CreateIpAssignPacket(
            PhysicalAddress targetDeviceMac,
            string hostName,
            bool isDhcpEnabled,
            IPAddress targetDeviceIP,
            IPAddress subnetMask,
            IPAddress gateway,
            IPAddress dnsServer,
            string domain,
            string userName,
            string password,
            bool requestBroadcastResponse)
        {
            var packet = new CogNamerPacket(CommandType.IPAssign, requestBroadcastResponse ? FlagType.Broadcast : FlagType.None, ErrorCode.Success);
            packet.AddRecord(new MacAddressRecord(targetDeviceMac));
            packet.AddRecord(new HostNameRecord(hostName));
            
            // Defaulting here keeps the settings record from being built with a null gateway, DNS
            // server or domain.
            if(dnsServer == null)
                dnsServer = IPAddress.None;
            if (gateway == null)
                gateway = IPAddress.None;
            if (domain == null)
                domain = string.Empty;

            packet.AddRecord(new NetworkSettingsRecord(isDhcpEnabled, false, subnetMask, gateway, dnsServer, domain));

            // With DHCP on, no IP record is sent, so targetDeviceIP is ignored and may be null.
            if (!isDhcpEnabled)
                packet.AddRecord(new IPAddressRecord(targetDeviceIP));

            // A null or empty userName means no credentials record at all. With a user name, the
            // password is passed through as given, even if it is null.
            if (!string.IsNullOrEmpty(userName))
            {
                packet.AddRecord(new CredentialsRecord(userName, password));
            }
            return packet;
        }

        /// <summary>
        /// The MAC record selects the device. Credentials follow the same non-empty userName rule
        /// as IPAssign.
        /// </summary>
        private CogNamerPacket CreateRestartPacket(PhysicalAddress targetDeviceMac, string userName, string password, bool requestBroadcastResponse)
        {
            var packet = new CogNamerPacket(CommandType.Restart, requestBroadcastResponse ? FlagType.Broadcast : FlagType.None, ErrorCode.Success);
            packet.AddRecord(new MacAddressRecord(targetDeviceMac));

            if (!string.IsNullOrEmpty(userName))
            {
                packet.AddRecord(new CredentialsRecord(userName, password));
            }
            return packet;
        }

        private CogNamerPacket CreateFactoryResetPacket(PhysicalAddress targetDeviceMac, string userName, string password, bool requestBroadcastResponse)
        {
            var packet = new CogNamerPacket(CommandType.FactoryReset, requestBroadcastResponse ? FlagType.Broadcast : FlagType.None, ErrorCode.Success);
            packet.AddRecord(new MacAddressRecord(targetDeviceMac));

            if (!string.IsNullOrEmpty(userName))
            {
                packet.AddRecord(new CredentialsRecord(userName, password));
            }
            return packet;
        }

        /// <summary>
        /// The packet has no MAC record. Callers add MAC or host name filters afterwards, as
        /// BroadcastIdentifyPacket does.
        /// </summary>
        private CogNamerPacket CreateIdentifyPacket(KnownSystemsList knownSystems, bool requestBroadcastResponse)
        {
            var packet = new CogNamerPacket(CommandType.Identify, requestBroadcastResponse ? FlagType.Broadcast : FlagType.None, ErrorCode.Success);
            // A null knownSystems gives an Identify with no records, which is what the unicast and
            // blind broadcast forms send when given no list.
            if (knownSystems != null) //In case we want to do a blind Identify without known systems
            {
                packet.AddRecord(new KnownSystemsRecord(knownSystems));
            }
            return packet;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null interface or service list before any packet
        /// exists, so BroadcastBootupPacket fails before sending. The other fields go to
        /// BootupPacket unchecked.
        /// </summary>
        private CogNamerPacket CreateBootupPacket(
            int cogNamerDeviceType,
            string modelNumber,
            string description,
            string firmwareVersion,
            string serialNumber,
            string hostName,
            int productId,
            NetworkInterfaceInfo networkInterface,
            ServicesList services,
            IPAddress overrideIpAddress = null)
        {
            if (networkInterface == null)
                throw new ArgumentNullException("networkInterface");
            if (services == null)
                throw new ArgumentNullException("services");

            // The seventh argument is a fixed 0 here and in CreateHelloPacket.
            return new BootupPacket(
                cogNamerDeviceType,
                modelNumber,
                description,
                firmwareVersion,
                serialNumber,
                hostName,
                0,
                productId,
                networkInterface,
                services,
                overrideIpAddress);
        }

        /// <summary>
        /// Same argument checks and field pass-through as CreateBootupPacket, but building a
        /// HelloPacket. It serves both the unicast and the broadcast Hello.
        /// </summary>
        private CogNamerPacket CreateHelloPacket(
            int cogNamerDeviceType,
            string modelNumber,
            string description,
            string firmwareVersion,
            string serialNumber,
            string hostName,
            int productId,
            NetworkInterfaceInfo networkInterface,
            ServicesList services,
            IPAddress overrideIpAddress = null)
        {
            if (networkInterface == null)
                throw new ArgumentNullException("networkInterface");
            if (services == null)
                throw new ArgumentNullException("services");

            return new HelloPacket(
                cogNamerDeviceType,
                modelNumber,
                description,
                firmwareVersion,
                serialNumber,
                hostName,
                0,
                productId,
                networkInterface,
                services,
                overrideIpAddress);
        }

        #region Event Dispatcher

        /// <summary>
        /// Body of the dispatcher thread. It sleeps until either cancellation or a new-packet
        /// signal arrives, and returns when cancellation is signalled.
        /// </summary>
        private void PacketDispatcherThread()
        {
            // The token is read when the thread starts. Start sets the new cancellation source
            // before starting the thread, so this is the source that this Start's Stop will
            // cancel.
            var waitHandles = new WaitHandle[] 
            { 
                _dispatchThreadCancellationSource.Token.WaitHandle,
                _packetAddedToDispatchQueue
            };

            // WaitAny returns the lowest signalled index. Cancellation is at index 0, so it ends
            // the loop even when a packet signal is pending at the same moment.
            while (WaitHandle.WaitAny(waitHandles) != 0)
            {
                PacketInfo packetInfo;
                // Drains everything present. Example: three EnqueuePacket calls before this thread
                // wakes leave one signal but three items, and all three are raised in this pass,
                // in arrival order.
                while (_packetsToDispatch.TryDequeue(out packetInfo))
                {
                    OnPacketArrived(this, new CogNamerPacketArrivedEventArgs(packetInfo));
                }
            }
        }

        /// <summary>
        /// Called from SocketLayer_PacketArrived. It never blocks on subscriber code.
        /// </summary>
        private void EnqueuePacket(PacketInfo packetInfo)
        {
            // The item is queued before Set, so the dispatcher woken by Set finds it on its next
            // TryDequeue.
            _packetsToDispatch.Enqueue(packetInfo);
            _packetAddedToDispatchQueue.Set();
        }

        #endregion

        #region Event Handlers
        /// <summary>
        /// Decides each arrival's fate in this order: drop it if its MAC record names another
        /// device, drop it if it came from this host, let a waiting processor claim it, drop
        /// unclaimed responses, and queue the rest for PacketArrived. Logging happens first, so
        /// even dropped packets are recorded at debug level.
        /// </summary>
        private void SocketLayer_PacketArrived(object sender, CogNamerPacketArrivedEventArgs args)
        {
            var packetInfo = args.PacketInfo;
            LogPacket(packetInfo);

            // An answer's MAC record names the device that answered, not this one.
            if (packetInfo.AddressingType != AddressingType.Unicast
                && packetInfo.Packet.Command != CommandType.Bootup
                && packetInfo.Packet.Command != CommandType.Hello
                && !packetInfo.Packet.Flags.HasFlag(FlagType.Response))
            {
                // Only non-unicast commands get here. Example: a logical broadcast Restart
                // carrying another device's MAC is dropped, while a unicast Restart is not
                // checked.
                var targetDeviceMac = packetInfo.Packet.ExtractMacAddress();
                // A MAC of PhysicalAddress.None lets the packet through, as does the MAC of the
                // interface it arrived on.
                if (!targetDeviceMac.Equals(PhysicalAddress.None)
                    && !targetDeviceMac.Equals(packetInfo.SourceInterface.MacAddress))
                {
                    _logger.Debug(string.Format("Ignoring {0} from {1} because this packet is not intended for us.", packetInfo.Packet.Command, packetInfo.SenderEndPoint));
                    return;
                }
            }

            if (IgnorePacketsFromLocalhost)
            {
                // Reads the socket layer's current interface list on every arrival, so address
                // changes take effect at once.
                if (_socketLayer.AvailableNetworkInterfaces.Any(p => p.IpAddress.Equals(
                    packetInfo.SenderEndPoint.Address)))
                {
                    _logger.Debug("Ignoring packet that originated from ourselves.");
                    return;
                }
            }

            // Pruning runs before matching, so a processor whose timeout has passed cannot claim a
            // late packet.
            _packetProcessorManager.UnregisterExpiredPacketProcessors();
            // True when a registered processor took the packet. That packet is then returned to
            // the waiting sender and is not raised as PacketArrived.
            bool packetHandled = _packetProcessorManager.RunPacketProcessors(args.PacketInfo);

            if (!packetHandled)
            {
                // An unclaimed response has no waiting sender in this instance, so it is not
                // passed on to subscribers.
                if ((packetInfo.Packet.Flags & FlagType.Response) == FlagType.Response)
                {
                    _logger.Debug(string.Format("Ignoring response packet to command {0} from {1} because it either arrived too late or is a response to a command that originates from another CogNamer-enabled application.", packetInfo.Packet.Command, packetInfo.SenderEndPoint));
                    return;
                }

                // Only unclaimed commands reach subscribers, and they do so on the dispatcher
                // thread.
                EnqueuePacket(args.PacketInfo);
            }
        }

        /// <summary>
        /// Re-raises with this server as sender. Unlike packets, this is not queued.
        /// </summary>
        private void SocketLayer_NetworkInterfacesChanged(object sender, NetworkInterfacesChangedEventArgs args)
        {
            OnNetworkInterfacesChanged(this, args);
        }
        #endregion

        #region Event raisers and dispatcher
        /// <summary>
        /// The null-conditional reads the delegate once. With no subscribers, nothing happens and
        /// the packet is discarded.
        /// </summary>
        private void OnPacketArrived(object sender, CogNamerPacketArrivedEventArgs args)
        {
            PacketArrived?.Invoke(sender, args);
        }

        /// <summary>
        /// Same pattern as OnPacketArrived, but invoked on the socket layer's thread.
        /// </summary>
        private void OnNetworkInterfacesChanged(object sender, NetworkInterfacesChangedEventArgs args)
        {
            NetworkInterfacesChanged?.Invoke(sender, args);
        }
        #endregion

        private void LogPacket(PacketInfo packetInfo)
        {
            var log = new StringBuilder();
            log.Append("Packet arrived: ");
            // R marks a packet with the Response flag, and C marks a command.
            log.Append("[" + (packetInfo.Packet.Flags.HasFlag(FlagType.Response) ? "R" : "C") + "] ");
            log.Append(string.Format("[{0}] via ", packetInfo.Packet.Command));
            log.Append("[" + packetInfo.SourceInterface.Name + "] by ");
            log.Append(string.Format("[{0}] using ", packetInfo.SenderEndPoint));
            log.Append(string.Format("[{0}]", packetInfo.AddressingType));
            // Only Bootup and Hello are checked for an advertised IP that differs from the address
            // they came from.
            if (packetInfo.Packet.Command == CommandType.Bootup
                || packetInfo.Packet.Command == CommandType.Hello)
            {
                // Expects FindRecord to return an IPAddressRecord or null for
                // RecordType.IPAddress. A null record skips the check.
                var ipAddressRecord = (IPAddressRecord)packetInfo.Packet.FindRecord(RecordType.IPAddress);
                if (ipAddressRecord != null
                    && packetInfo.AddressingType == AddressingType.Unicast
                    && !packetInfo.SenderEndPoint.Address.Equals(ipAddressRecord.Address))
                    log.Append(string.Format(" [Behind NAT router [private IP: {0}]]", ipAddressRecord.Address));
            }

            // Logged before any filtering, so dropped packets also appear in the debug output.
            _logger.Debug(log.ToString());
        }
        #endregion
    }
}
