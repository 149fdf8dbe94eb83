using System;
using System.Text;
using System.IO;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains the firmware version of a device.
  ///</summary>
  ///<remarks>
  ///To check its type, use the <see cref="CogNamerRecord.Type"/> property.
  ///When the record is in a CogNamer response, iterate through its records to get a particular
  ///record type instead of guess by iterate index.
  ///</remarks>
  public class FirmwareVersionRecord : CogNamerRecord
  {
    ///<summary>
    ///The firmware version.
    ///</summary>
    public string FirmwareVersion
    {
      get;
      private set;
    }

    private FirmwareVersionRecord()
    {
      Type = RecordType.FirmwareVersion;
      FirmwareVersion = "";
    }

    ///<summary>
    ///Creates a FirmwareVersionRecord object from a string.
    ///</summary>
    ///<param name="firmwareVersion">The firmware version.</param>
    public FirmwareVersionRecord(string firmwareVersion) : this()
    {
      FirmwareVersion = firmwareVersion;
    }

    ///<summary>
    ///Deserializing constructor. Generally, this constructor is dynamically invoked by reading
    ///data off the network.
    ///</summary>
    ///<param name="recordBytes">Deserializing bytes.</param>
    public FirmwareVersionRecord(byte[] recordBytes) : this()
    {
      FirmwareVersion = SerializationUtils.GetStringFromAllInputBytes(recordBytes);
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      var payload = SerializationUtils.GetBytesWithoutLength(FirmwareVersion);
      CogNamerRecord.Serialize(Type, payload, output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(500);
      sb.AppendFormat("FirmwareVersionRecord={{");
      sb.AppendFormat("FirmwareVersion={0}", FirmwareVersion);
      sb.AppendFormat("}}");
      return sb.ToString();
    }
  }
}
