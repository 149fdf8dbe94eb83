using System;
using System.Text;
using System.IO;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains the camera's model number, which is typically set by Cognex.
  ///</summary>
  ///<remarks>
  ///After construction, you may change contents using the public <see cref="ModelNumber"/> property.
  ///To check its type, use the <see cref="CogNamerRecord.Type"/> property.
  ///When the record is in a CogNamer response, iterate through its records to get a particular
  ///record type instead of guess by iterate index.
  ///</remarks>
  public class ModelNumberRecord : CogNamerRecord
  {
    ///<summary>
    ///Gets the camera's user-facing model number. This model number describes hardware and the installed
    ///embedded software package. Different series of camera may report the model number in different formats.
    ///Please follow the documentation for your specific camera if you need to decode this model number and programatically
    ///determine the camera's capabilities.
    ///</summary>
    public string ModelNumber
    {
      get;
      private set;
    }

    private ModelNumberRecord()
    {
      // Every public constructor chains here, so Type is always set and ModelNumber starts as an
      // empty string.
      Type = RecordType.ModelNumber;
      ModelNumber = "";
    }

    ///<summary>
    ///Creates a ModelNumberRecord object from a string.
    ///</summary>
    ///<param name="modelNumber">Cognex-defined model number string.</param>
    public ModelNumberRecord(string modelNumber) : this()
    {
      ModelNumber = modelNumber;
    }

    ///<summary>
    ///Deserializing constructor. Generally, this constructor is dynamically invoked by reading
    ///data off the network.
    ///</summary>
    ///<param name="recordBytes">Deserializing bytes.</param>
    public ModelNumberRecord(byte[] recordBytes) : this()
    {
      // The entire payload is taken as the string. Record boundaries were already fixed by the
      // caller's framing.
      ModelNumber = SerializationUtils.GetStringFromAllInputBytes(recordBytes);
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      // No length prefix is written here; the base Serialize frames the payload with its type.
      var payload = SerializationUtils.GetBytesWithoutLength(ModelNumber);
      CogNamerRecord.Serialize(Type, payload, output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(500);
      // Doubled braces are format escapes that produce single braces in the output.
      sb.AppendFormat("ModelNumberRecord={{");
      sb.AppendFormat("ModelNumber={0}", ModelNumber);

      sb.AppendFormat("}}");
      return sb.ToString();
    }
  }
}
