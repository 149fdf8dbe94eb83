using System;
using System.Text;
using System.IO;
using System.Net;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains an IPv4 address: a device's own, or the new one in an IP-assign command.
  ///</summary>
  ///<remarks>
  ///To check its type, use the <see cref="CogNamerRecord.Type"/> property.
  ///When the record is in a CogNamer response, iterate through its records to get a particular
  ///record type instead of guess by iterate index.
  ///</remarks>
  public class IPAddressRecord : CogNamerRecord
  {
    ///<summary>
    ///Gets the IPv4 address.
    ///</summary>
    public IPAddress Address
    {
      get;
      private set;
    }

    private IPAddressRecord()
    {
      Type = RecordType.IPAddress;
      Address = IPAddress.None;
    }

    ///<summary>
    ///Creates an IPAddressRecord object from an address.
    ///</summary>
    ///<param name="address">IPv4 address.</param>
    public IPAddressRecord(IPAddress address) : this()
    {
      Address = address;
    }

    ///<summary>
    ///Creates an IPAddressRecord object from bytes. This constructor is invoked
    ///indirectly by reading data off of the network.
    ///</summary>
    ///<param name="recordBytes">The 4 address bytes.</param>
    public IPAddressRecord(byte[] recordBytes) : this()
    {
      const Int32 bytesPerAddress = 4;
      if (bytesPerAddress != recordBytes.Length)
        return;

      Address = new IPAddress(recordBytes);
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      CogNamerRecord.Serialize(Type, Address.GetAddressBytes(), output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(500);
      sb.AppendFormat("IPAddressRecord={{");
      sb.AppendFormat("Address={0}", Address);
      sb.AppendFormat("}}");
      return sb.ToString();
    }
  }
}
