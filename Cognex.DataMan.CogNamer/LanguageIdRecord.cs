using System;
using System.Text;
using System.IO;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains a string typically set as the LanguageID.
  ///</summary>
  ///<remarks>
  ///After construction, you may change contents using the public <see cref="LanguageID"/> property. 
  ///To check its type, use the <see cref="CogNamerRecord.Type"/> property.
  ///When the record is in a CogNamer response, iterate through its records to get a particular
  ///record type instead of guess by iterate index.
  ///</remarks>
  public class LanguageIdRecord : CogNamerRecord
  {
    ///<summary>
    ///Gets the language ID, which is defined as the first two uppercase characters
    ///of the language in uppercase. The languages attributable to the camera are always from
    ///this list: "EN", "ES", "CS", "DA", "DE", "FR", "IT", "NL", "PL", "PT", "FI", "SV", "RU", "JA", "ZH".
    ///Some camera models may have been configured to only accept a subset of languages, consult the 
    ///camera's user manual for more information.
    ///</summary>
    public string LanguageID
    {
      get;
      private set;
    }

    private LanguageIdRecord()
    {
      // Every public constructor chains here, so Type is always set and LanguageID starts as an
      // empty string.
      Type = RecordType.LanguageId;
      LanguageID = "";
    }

    ///<summary>
    ///Creates a LanguageIdRecord object from a string.
    ///</summary>
    ///<param name="languageId">Cognex-defined language ID string.</param>
    public LanguageIdRecord(string languageId) : this()
    {
      LanguageID = languageId;
    }

    ///<summary>
    ///Deserializing constructor. Generally, this constructor is dynamically invoked by reading
    ///data off the network.
    ///</summary>
    ///<param name="recordBytes">Deserializing bytes.</param>
    public LanguageIdRecord(byte[] recordBytes) : this()
    {
      // The whole payload is taken as the string. The record framing has already separated this
      // record from its neighbours.
      LanguageID = SerializationUtils.GetStringFromAllInputBytes(recordBytes);
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      // No length prefix is written here; CogNamerRecord.Serialize frames the payload together
      // with the type.
      var payload = SerializationUtils.GetBytesWithoutLength(LanguageID);
      CogNamerRecord.Serialize(Type, payload, output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(500);
      // "{{" and "}}" are format escapes, so they write single literal braces.
      sb.AppendFormat("LanguageIDRecord={{");
      sb.AppendFormat("LanguageID={0}", LanguageID);
    
      sb.AppendFormat("}}");
      return sb.ToString();
    }
  }
}
