using System;
using System.Text;
using System.IO;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains a string typically set as the SerialNumber.
  ///</summary>
  ///<remarks>
  ///After construction, you may change contents using the public <see cref="SerialNumber"/> property. 
  ///To check its type, use the <see cref="CogNamerRecord.Type"/> property.
  ///When the record is in a CogNamer response, iterate through its records to get a particular
  ///record type instead of guess by iterate index.
  ///</remarks>
  public class SerialNumberRecord : CogNamerRecord
  {
    ///<summary>
    ///Gets the string that represents the SerialNumber.
    ///</summary>
    ///<returns>
    ///The SerialNumber string. .
    ///</returns>
    public string SerialNumber
    {
      get;
      private set;
    }

    private SerialNumberRecord()
    {
      // Every public constructor chains here, so Type is set and SerialNumber starts as an empty
      // string.
      Type = RecordType.SerialNumber;
      SerialNumber = "";
    }

    ///<summary>
    ///Creates a SerialNumberRecord object from a string.
    ///</summary>
    ///<param name="serialNumber">Serial number.</param>
    public SerialNumberRecord(string serialNumber) : this()
    {
      SerialNumber = serialNumber;
    }

    ///<summary>
    ///Creates a SerialNumberRecord object from bytes. This constructor is invoked indirectly by reading data off of the network.
    ///</summary>
    ///<param name="recordBytes">Serial number bytes.</param>
    public SerialNumberRecord(byte[] recordBytes) : this()
    {
      // All input bytes form the string, with no length prefix read.
      SerialNumber = SerializationUtils.GetStringFromAllInputBytes(recordBytes);
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      // The payload has no length prefix; the base Serialize adds the type framing.
      var payload = SerializationUtils.GetBytesWithoutLength(SerialNumber);
      CogNamerRecord.Serialize(Type, payload, output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(500);
      // Doubled braces escape to single literal braces.
      sb.AppendFormat("SerialNumberRecord={{");
      sb.AppendFormat("SerialNumber={0}", SerialNumber);
      sb.AppendFormat("}}");
      return sb.ToString();
    }
  }
}
