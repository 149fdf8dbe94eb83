using System;
using System.Text;
using System.IO;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///A placeholder record.
  ///</summary>
  ///<remarks>
  ///To check its type, use the <see cref="CogNamerRecord.Type"/> property.
  ///When the record is in a CogNamer response, iterate through its records to get a particular
  ///record type instead of guess by iterate index.
  ///</remarks>
  public class NoneRecord : CogNamerRecord
  {
    /// <summary>
    /// The constructor is internal, so only library code can create this record.
    /// </summary>
    internal NoneRecord()
    {
      Type = RecordType.None;
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      // The record still gets written with its type, but its payload is empty.
      byte[] payload = new byte[0];
      CogNamerRecord.Serialize(Type, payload, output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(500);
      sb.AppendFormat("NoneRecord={{");
      sb.AppendFormat("}}");
      return sb.ToString();
    }
  }
}
