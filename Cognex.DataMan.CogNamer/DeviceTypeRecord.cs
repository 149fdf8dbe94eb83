using System;
using System.Buffers.Binary;
using System.Text;
using System.IO;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains the device type that a device announces.
  ///</summary>
  ///<remarks>
  ///To check its type, use the <see cref="CogNamerRecord.Type"/> property.
  ///When the record is in a CogNamer response, iterate through its records to get a particular
  ///record type instead of guess by iterate index.
  ///</remarks>
  public class DeviceTypeRecord : CogNamerRecord
  {
    ///<summary>
    ///Gets the device type.
    ///</summary>
    public Int32 DeviceType
    {
      get;
      private set;
    }

    private DeviceTypeRecord()
    {
      Type = RecordType.DeviceType;
    }

    ///<summary>
    ///Creates a DeviceTypeRecord object from a device type.
    ///</summary>
    ///<param name="deviceType">Device type.</param>
    public DeviceTypeRecord(Int32 deviceType) : this()
    {
      DeviceType = deviceType;
    }

    ///<summary>
    ///Creates a DeviceTypeRecord object from bytes. This constructor is invoked
    ///indirectly by reading data off of the network.
    ///</summary>
    ///<param name="recordBytes">Device type bytes, little-endian.</param>
    public DeviceTypeRecord(byte[] recordBytes) : this()
    {
      const Int32 bytesPerInt32 = 4;
      if (bytesPerInt32 != recordBytes.Length)
        return;

      DeviceType = BinaryPrimitives.ReadInt32LittleEndian(recordBytes);
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      var payload = new byte[4];
      BinaryPrimitives.WriteInt32LittleEndian(payload, DeviceType);
      CogNamerRecord.Serialize(Type, payload, output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(500);
      sb.AppendFormat("DeviceTypeRecord={{");
      sb.AppendFormat("DeviceType={0}", DeviceType);
      sb.AppendFormat("}}");
      return sb.ToString();
    }
  }
}
