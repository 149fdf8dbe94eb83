using System;
using System.Text;
using System.IO;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains the description of a device.
  ///</summary>
  ///<remarks>
  ///To check its type, use the <see cref="CogNamerRecord.Type"/> property.
  ///When the record is in a CogNamer response, iterate through its records to get a particular
  ///record type instead of guess by iterate index.
  ///</remarks>
  public class DescriptionRecord : CogNamerRecord
  {
    ///<summary>
    ///The description.
    ///</summary>
    public string Description
    {
      get;
      private set;
    }

    private DescriptionRecord()
    {
      Type = RecordType.Description;
      Description = "";
    }

    ///<summary>
    ///Creates a DescriptionRecord object from a string.
    ///</summary>
    ///<param name="description">The description.</param>
    public DescriptionRecord(string description) : this()
    {
      Description = description;
    }

    ///<summary>
    ///Deserializing constructor. Generally, this constructor is dynamically invoked by reading
    ///data off the network.
    ///</summary>
    ///<param name="recordBytes">Deserializing bytes.</param>
    public DescriptionRecord(byte[] recordBytes) : this()
    {
      Description = SerializationUtils.GetStringFromAllInputBytes(recordBytes);
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      var payload = SerializationUtils.GetBytesWithoutLength(Description);
      CogNamerRecord.Serialize(Type, payload, output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(500);
      sb.AppendFormat("DescriptionRecord={{");
      sb.AppendFormat("Description={0}", Description);
      sb.AppendFormat("}}");
      return sb.ToString();
    }
  }
}
