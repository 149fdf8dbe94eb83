/*
 * Keeps the shared list of processors that wait for replies to sent command packets, and feeds
 * each incoming packet to them. The Create methods only build a MAC-, IP- or host-name-matched
 * processor; it takes part in matching only after RegisterPacketProcessor adds it, so a reply
 * arriving before registration finds no processor here. Pruning runs separately, and all three
 * list operations lock the list itself.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Cognex.DataMan.CogNamer
{
    /// <summary>
    /// Class describing a manager for packet processors.
    /// </summary>
    public class PacketProcessorManager : IPacketProcessorManager
    {
        /// <summary>
        /// PacketProcessorList hands out this same instance, so outside code touching it must lock
        /// on it as these methods do.
        /// </summary>
        private readonly List<IPacketProcessor> _packetProcessors;

        public PacketProcessorManager()
        {
            _packetProcessors = new List<IPacketProcessor>();
        }

        /// <summary>
        /// <see cref="IPacketProcessorManager.PacketProcessorList"/>
        /// </summary>
        public List<IPacketProcessor> PacketProcessorList => _packetProcessors;

        /// <summary>
        /// <see cref="IPacketProcessorManager.CreateMacTypePacketProcessor"/>
        /// </summary>
        public IPacketProcessor CreateMacTypePacketProcessor(CommandType commandType,
            PhysicalAddress targetDeviceMac, int timeout)
        {
            return new MacTypePacketProcessor(commandType, targetDeviceMac, timeout);
        }

        /// <summary>
        /// <see cref="IPacketProcessorManager.CreateIPTypePacketProcessor"/>
        /// </summary>
        public IPacketProcessor CreateIPTypePacketProcessor(CommandType commandType, IPAddress targetIPAddress,
            int timeout)
        {
            return new IPTypePacketProcessor(commandType, targetIPAddress, timeout);
        }

        /// <summary>
        /// <see cref="IPacketProcessorManager.CreateHostNameTypePacketProcessor"/>
        /// </summary>
        public IPacketProcessor CreateHostNameTypePacketProcessor(CommandType commandType, string targetHostName,
            int timeout)
        {
            return new HostNameTypePacketProcessor(commandType, targetHostName, timeout);
        }

        /// <summary>
        /// <see cref="IPacketProcessorManager.RegisterPacketProcessor"/>
        /// </summary>
        public void RegisterPacketProcessor(IPacketProcessor packetProcessor)
        {
            lock (_packetProcessors)
            {
                _packetProcessors.Add(packetProcessor);
            }
        }

        /// <summary>
        /// <see cref="IPacketProcessorManager.UnregisterExpiredPacketProcessors"/>
        /// </summary>
        public void UnregisterExpiredPacketProcessors()
        {
            lock (_packetProcessors)
            {
                // A processor counts as expired from its construction time, so it can be pruned
                // while its caller is still inside GetResponsePacket.
                _packetProcessors.RemoveAll(x => x.IsCompleted() || x.IsExpired());
            }
        }

        /// <summary>
        /// <see cref="IPacketProcessorManager.RunPacketProcessors"/>
        /// </summary>
        public bool RunPacketProcessors(PacketInfo packetInfo)
        {
            lock (_packetProcessors)
            {
                foreach (IPacketProcessor p in _packetProcessors)
                {
                    // Skipping completed processors keeps a later duplicate reply from overwriting
                    // the stored one. The first accepting processor in registration order ends the
                    // loop, so two pending processors matching the same reply never both complete.
                    if (!p.IsCompleted() && p.ProcessResponsePacket(packetInfo))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
