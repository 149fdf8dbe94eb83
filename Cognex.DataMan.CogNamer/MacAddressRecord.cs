using System;
using System.Text;
using System.IO;
using System.Net.NetworkInformation;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains a MAC address: the target device's in a command, the answering device's in a response.
  ///</summary>
  ///<remarks>
  ///To check its type, use the <see cref="CogNamerRecord.Type"/> property.
  ///When the record is in a CogNamer response, iterate through its records to get a particular
  ///record type instead of guess by iterate index.
  ///</remarks>
  public class MacAddressRecord : CogNamerRecord
  {
    ///<summary>
    ///Gets the MAC address.
    ///</summary>
    public PhysicalAddress MacAddress
    {
      get;
      private set;
    }

    private MacAddressRecord()
    {
      Type = RecordType.MACAddress;
      MacAddress = PhysicalAddress.None;
    }

    ///<summary>
    ///Creates a MacAddressRecord object from a MAC address.
    ///</summary>
    ///<param name="macAddress">MAC address.</param>
    public MacAddressRecord(PhysicalAddress macAddress) : this()
    {
      MacAddress = macAddress;
    }

    ///<summary>
    ///Deserializing constructor. Generally, this constructor is dynamically invoked by reading
    ///data off the network.
    ///</summary>
    ///<param name="recordBytes">The 6 bytes of the MAC address.</param>
    public MacAddressRecord(byte[] recordBytes) : this()
    {
      MacAddress = new PhysicalAddress(recordBytes);
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      CogNamerRecord.Serialize(Type, MacAddress.GetAddressBytes(), output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(500);
      sb.AppendFormat("MacAddressRecord={{");
      sb.AppendFormat("MacAddress={0}", MacAddress);
      sb.AppendFormat("}}");
      return sb.ToString();
    }
  }
}
