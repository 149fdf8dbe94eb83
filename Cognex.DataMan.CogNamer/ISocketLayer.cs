using System;
using System.Collections.Generic;
using System.Net;

namespace Cognex.DataMan.CogNamer
{
    /// <summary>
    /// Interface describing the UDP server connectivity functions.
    /// </summary>
    public interface ISocketLayer : IDisposable
    {
        /// <summary>
        /// Event happening when a packet arrives.
        /// </summary>
        event EventHandler<CogNamerPacketArrivedEventArgs> PacketArrived;

        /// <summary>
        /// Event happening when network interfaces change.
        /// </summary>
        event EventHandler<NetworkInterfacesChangedEventArgs> NetworkInterfacesChanged;

        /// <summary>
        /// Gets the socket layer port.
        /// </summary>
        int Port { get; }

        /// <summary>
        /// Gets the list of available network interfaces.
        /// </summary>
        IEnumerable<NetworkInterfaceInfo> AvailableNetworkInterfaces { get; }

        /// <summary>
        /// Starts listening and broadcasting receive operation.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops listening and broadcasting receive operation.
        /// </summary>
        void Stop();

        /// <summary>
        /// Sends a packet to the target endpoint.
        /// </summary>
        /// <param name="packet">Packet to send</param>
        /// <param name="targetEP">Target endpoint</param>
        /// <returns>True if packet sent</returns>
        bool SendUnicastPacket(CogNamerPacket packet, IPEndPoint targetEP);

        /// <summary>
        /// Broadcast a packet on specific logical subnet.
        /// </summary>
        /// <param name="packet">Packet to send</param>
        /// <param name="targetInterface">Network interface for broadcasting</param>
        /// <returns>True if packet broadcast</returns>
        bool BroadcastPacketOnLogicalSubnet(CogNamerPacket packet, NetworkInterfaceInfo targetInterface);

        /// <summary>
        /// Broadcasts a packet on specific network interface.
        /// </summary>
        /// <param name="packet">Packet to send</param>
        /// <param name="targetInterface">Network interface for broadcasting</param>
        /// <returns>True if packet broadcast</returns>
        bool BroadcastPacketOnPhysicalSubnet(CogNamerPacket packet, NetworkInterfaceInfo targetInterface);
    }
}
