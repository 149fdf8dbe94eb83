using System;

namespace Cognex.DataMan.CogNamer
{
    /// <summary>
    /// Event arguments of a packet that arrived, with its addressing, sender and interface.
    /// </summary>
    public class CogNamerPacketArrivedEventArgs : EventArgs
    {
        public CogNamerPacketArrivedEventArgs(PacketInfo packetInfo)
        {
            PacketInfo = packetInfo;
        }

        public PacketInfo PacketInfo { get; private set; }
    }
}
