using System;
using System.Diagnostics;
using System.Threading;

namespace Cognex.DataMan.CogNamer
{
    /// <summary>
    /// Helper packet processor for sending a command packet and receiving the response packet.
    /// Matching is based on host name.
    /// </summary>
    public class HostNameTypePacketProcessor : IPacketProcessor
    {
        /// <summary>
        /// Deadline as a Stopwatch timestamp, fixed once at construction, so the timeout counts
        /// from creation rather than from registration or sending.
        /// </summary>
        private readonly long _expiresAt;
        private readonly CommandType _commandType;
        private readonly string _targetHostName;
        private readonly int _timeout;
        private ManualResetEvent _processorCompletedEvent;
        private PacketInfo _packetInfo;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="commandType">Command type</param>
        /// <param name="targetHostName">Target host name to match for</param>
        /// <param name="timeout">Response timeout, in ms</param>
        public HostNameTypePacketProcessor(CommandType commandType, string targetHostName, int timeout)
        {
            _timeout = timeout;
            // Environment.TickCount advances in steps of several milliseconds, so it could still be
            // short of the deadline after GetResponsePacket has waited the timeout.
            _expiresAt = Stopwatch.GetTimestamp() + timeout * Stopwatch.Frequency / 1000;
            _commandType = commandType;
            _targetHostName = targetHostName;
            _processorCompletedEvent = new ManualResetEvent(false);
        }

        public CommandType CommandType => _commandType;

        public string HostName => _targetHostName;

        public int Timeout => _timeout;

        public string Description => $"Response to {_commandType} from host {_targetHostName}";

        /// <summary>
        /// <see cref="IPacketProcessor.ProcessResponsePacket"/>
        /// </summary>
        public bool ProcessResponsePacket(PacketInfo packetInfo)
        {
            // Both the command type and the host name must match; Equals is ordinal and
            // case-sensitive, and a null extracted name would throw here.
            if (packetInfo.Packet.IsResponsePacketTo(_commandType) &&
                packetInfo.Packet.ExtractHostName().Equals(_targetHostName))
            {
                // The packet is stored before the event is set so a waiter released by Set always
                // sees it.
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
            // A zero wait only polls the manual-reset event; once set it stays set, so completion
            // is permanent.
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
            // Returns null if no match arrives within _timeout ms of this call, independent of
            // _expiresAt.
            _processorCompletedEvent.WaitOne(_timeout, false);
            return _packetInfo;
        }
    }
}
