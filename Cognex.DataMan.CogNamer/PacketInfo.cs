/*
 * Bundles a CogNamerPacket with its addressing kind, the sender endpoint and the local interface
 * it arrived on. Values are set only in the constructor without checks, so any reference may be
 * null.
 */
using System.Net;

namespace Cognex.DataMan.CogNamer
{
  public class PacketInfo
  {
    public PacketInfo(CogNamerPacket packet, AddressingType addressingType, IPEndPoint senderEndPoint, NetworkInterfaceInfo sourceInterface)
    {
      this.Packet = packet;
      this.AddressingType = addressingType;
      this.SenderEndPoint = senderEndPoint;
      this.SourceInterface = sourceInterface;
    }

    public CogNamerPacket Packet { get; private set; }

    public AddressingType AddressingType { get; private set; }

    public IPEndPoint SenderEndPoint { get; private set; }

    public NetworkInterfaceInfo SourceInterface { get; private set; }
  }
}
