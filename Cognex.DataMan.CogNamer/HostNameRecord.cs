using System;
using System.Text;
using System.IO;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains the host name of a system.
  ///</summary>
  ///<remarks>
  ///To check its type, use the <see cref="CogNamerRecord.Type"/> property.
  ///When the record is in a CogNamer response, iterate through its records to get a particular
  ///record type instead of guess by iterate index.
  ///</remarks>
  public class HostNameRecord : CogNamerRecord
  {
    ///<summary>
    ///The host name.
    ///</summary>
    public string HostName
    {
      get;
      private set;
    }

    private HostNameRecord()
    {
      Type = RecordType.HostName;
      HostName = "";
    }

    ///<summary>
    ///Creates a HostNameRecord object from a string.
    ///</summary>
    ///<param name="hostName">The host name.</param>
    public HostNameRecord(string hostName) : this()
    {
      HostName = hostName;
    }

    ///<summary>
    ///Deserializing constructor. Generally, this constructor is dynamically invoked by reading
    ///data off the network.
    ///</summary>
    ///<param name="recordBytes">Deserializing bytes.</param>
    public HostNameRecord(byte[] recordBytes) : this()
    {
      HostName = SerializationUtils.GetStringFromAllInputBytes(recordBytes);
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      var payload = SerializationUtils.GetBytesWithoutLength(HostName);
      CogNamerRecord.Serialize(Type, payload, output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(500);
      sb.AppendFormat("HostNameRecord={{");
      sb.AppendFormat("HostName={0}", HostName);
      sb.AppendFormat("}}");
      return sb.ToString();
    }
  }
}
