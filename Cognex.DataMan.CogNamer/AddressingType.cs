/*
 * Labels how a packet was addressed; PacketInfo carries one per packet.
 */
namespace Cognex.DataMan.CogNamer
{
  public enum AddressingType
  {
    Unicast,
    LogicalBroadcast,
    PhysicalBroadcast
  }
}
