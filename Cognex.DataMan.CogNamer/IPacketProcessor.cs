namespace Cognex.DataMan.CogNamer
{
    /// <summary>
    /// Interface describing a packet processor.
    /// </summary>
    public interface IPacketProcessor
    {
        /// <summary>
        /// Command whose response this processor waits for.
        /// </summary>
        CommandType CommandType { get; }

        /// <summary>
        /// Response wait in milliseconds.
        /// </summary>
        int Timeout { get; }
        
        string Description { get; }

        /// <returns><c>true</c> if packet was processed</returns>
        bool ProcessResponsePacket(PacketInfo packetInfo);

        /// <summary>
        /// True once a matching response has been accepted.
        /// </summary>
        bool IsCompleted();

        /// <summary>
        /// True once the deadline set at creation has passed.
        /// </summary>
        bool IsExpired();

        PacketInfo GetResponsePacket();
    }
}
