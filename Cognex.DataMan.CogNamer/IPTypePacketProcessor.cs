using System;
using System.Diagnostics;
using System.Net;
using System.Threading;

namespace Cognex.DataMan.CogNamer
{
    /// <summary>
    /// Helper packet processor for sending a command packet and receiving the response packet.
    /// Matching is based on IP address.
    /// </summary>
    public class IPTypePacketProcessor : IPacketProcessor
    {
        /// <summary>
        /// Deadline as a Stopwatch timestamp, fixed at construction.
        /// </summary>
        private readonly long _expiresAt;
        private readonly CommandType _commandType;
        private readonly IPAddress _targetIPAddress;
        private readonly int _timeout;
        private ManualResetEvent _processorCompletedEvent;
        private PacketInfo _packetInfo;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="commandType">Command type</param>
        /// <param name="targetIPAddress">Target IP address to match for</param>
        /// <param name="timeout">Response timeout, in ms</param>
        public IPTypePacketProcessor(CommandType commandType, IPAddress targetIPAddress, int timeout)
        {
            _timeout = timeout;
            // Environment.TickCount advances in steps of several milliseconds, so it could still be
            // short of the deadline after GetResponsePacket has waited the timeout.
            _expiresAt = Stopwatch.GetTimestamp() + timeout * Stopwatch.Frequency / 1000;
            _commandType = commandType;
            _targetIPAddress = targetIPAddress;
            _processorCompletedEvent = new ManualResetEvent(false);
        }

        public CommandType CommandType => _commandType;

        public IPAddress IPAddress => _targetIPAddress;

        public int Timeout => _timeout;

        public string Description => $"Response to {_commandType} from IP {_targetIPAddress}";

        /// <summary>
        /// <see cref="IPacketProcessor.ProcessResponsePacket"/>
        /// </summary>
        public bool ProcessResponsePacket(PacketInfo packetInfo)
        {
            // Response must be to this command and come from the target IP; IPAddress.Equals
            // compares address family and bytes, not object identity.
            if (packetInfo.Packet.IsResponsePacketTo(_commandType) &&
                packetInfo.Packet.ExtractIPAddress().Equals(_targetIPAddress))
            {
                // Assigned before Set so GetResponsePacket, released by the event, reads the
                // packet.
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
            // Non-blocking poll; the event is manual-reset, so once matched every later call
            // returns true.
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
            // Blocks up to _timeout ms from this call; returns null if nothing matched in that
            // time.
            _processorCompletedEvent.WaitOne(_timeout, false);
            return _packetInfo;
        }
    }
}
