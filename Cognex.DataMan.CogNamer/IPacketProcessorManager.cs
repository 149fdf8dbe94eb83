using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Cognex.DataMan.CogNamer
{
    /// <summary>
    /// Interface describing a manager for packet processors.
    /// </summary>
    public interface IPacketProcessorManager
    {
        /// <summary>
        /// List of packet processors.
        /// </summary>
        List<IPacketProcessor> PacketProcessorList { get; }

        /// <summary>
        /// Creates a response packet processor using MAC address as a criterion.
        /// </summary>
        /// <param name="commandType">Command type</param>
        /// <param name="targetDeviceMac">Target MAC address to match for</param>
        /// <param name="timeout">Timeout, in ms</param>
        /// <returns>Response packet processor</returns>
        IPacketProcessor CreateMacTypePacketProcessor(CommandType commandType, PhysicalAddress targetDeviceMac,
            int timeout);

        /// <summary>
        /// Creates a response packet processor using IP address as a criterion.
        /// </summary>
        /// <param name="commandType">Command type</param>
        /// <param name="targetIPAddress">Target IP address to match for</param>
        /// <param name="timeout">Timeout, in ms</param>
        /// <returns>Response packet processor</returns>
        IPacketProcessor CreateIPTypePacketProcessor(CommandType commandType, IPAddress targetIPAddress, int timeout);

        /// <summary>
        /// Creates a response packet processor using host name as a criterion.
        /// </summary>
        /// <param name="commandType">Command type</param>
        /// <param name="targetHostName">Target host name to match for</param>
        /// <param name="timeout">Timeout, in ms</param>
        /// <returns>Response packet processor</returns>
        IPacketProcessor CreateHostNameTypePacketProcessor(CommandType commandType, string targetHostName,
            int timeout);

        /// <summary>
        /// Registers a response packet processor.
        /// </summary>
        /// <param name="packetProcessor">Response packet processor</param>
        void RegisterPacketProcessor(IPacketProcessor packetProcessor);

        /// <summary>
        /// Removes completed or expired packet processors from the list.
        /// </summary>
        void UnregisterExpiredPacketProcessors();

        /// <summary>
        /// Runs all the packet processors on given packet.
        /// </summary>
        /// <param name="packetInfo">Packet info</param>
        /// <returns>True if packet processed, false otherwise</returns>
        bool RunPacketProcessors(PacketInfo packetInfo);
    }
}
