using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;

namespace Cognex.DataMan.CogNamer
{
    /// <summary>
    /// Helper packet processor for sending a command packet and receiving the response packet.
    /// Matching is based on MAC address.
    /// </summary>
    public class MacTypePacketProcessor : IPacketProcessor
    {
        /// <summary>
        /// Deadline as a Stopwatch timestamp, taken when the processor is built, not when its
        /// command is sent.
        /// </summary>
        private readonly long _expiresAt;
        private readonly CommandType _commandType;
        private readonly PhysicalAddress _targetDeviceMac;
        private readonly int _timeout;
        private ManualResetEvent _processorCompletedEvent;
        private PacketInfo _packetInfo;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="commandType">Command type</param>
        /// <param name="targetDeviceMac">Target MAC address to match for</param>
        /// <param name="timeout">Response timeout, in ms</param>
        public MacTypePacketProcessor(CommandType commandType, PhysicalAddress targetDeviceMac, int timeout)
        {
            _timeout = timeout;
            // Environment.TickCount advances in steps of several milliseconds, so it could still be
            // short of the deadline after GetResponsePacket has waited the timeout.
            _expiresAt = Stopwatch.GetTimestamp() + timeout * Stopwatch.Frequency / 1000;
            _commandType = commandType;
            _targetDeviceMac = targetDeviceMac;
            _processorCompletedEvent = new ManualResetEvent(false);
        }

        public CommandType CommandType => _commandType;

        public PhysicalAddress MacAddress => _targetDeviceMac;

        public int Timeout => _timeout;

        public string Description => $"Response to {_commandType} from MAC {_targetDeviceMac}";

        /// <summary>
        /// <see cref="IPacketProcessor.ProcessResponsePacket"/>
        /// </summary>
        public bool ProcessResponsePacket(PacketInfo packetInfo)
        {
            // PhysicalAddress.Equals compares the address bytes, so a separately parsed MAC with
            // the same bytes still matches.
            if (packetInfo.Packet.IsResponsePacketTo(_commandType) &&
                packetInfo.Packet.ExtractMacAddress().Equals(_targetDeviceMac))
            {
                // Stored before signalling so a thread woken in GetResponsePacket finds the packet
                // set.
                _packetInfo = packetInfo;
                _processorCompletedEvent.Set();
                return true;
            }
            return false;
        }

        /// <summary>
        /// <see cref="IPacketProcessor.IsCompleted"/>
        /// </summary>
        public bool IsCompleted()
        {
            // Zero-timeout wait is a poll; the manual-reset event stays set after the first match.
            return _processorCompletedEvent.WaitOne(0, false);
        }

        /// <summary>
        /// <see cref="IPacketProcessor.IsExpired"/>
        /// </summary>
        public bool IsExpired()
        {
            return (_expiresAt < Stopwatch.GetTimestamp());
        }

        /// <summary>
        /// <see cref="IPacketProcessor.GetResponsePacket"/>
        /// </summary>
        public PacketInfo GetResponsePacket()
        {
            // Waits up to _timeout ms from now; a null result means no matching reply arrived.
            _processorCompletedEvent.WaitOne(_timeout, false);
            return _packetInfo;
        }
    }
}
