using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.NetworkInformation;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains the MAC addresses of the systems that the sender of an Identify already knows.
  ///</summary>
  ///<remarks>
  ///On the wire: 6 bytes a system.
  ///To check its type, use the <see cref="CogNamerRecord.Type"/> property.
  ///When the record is in a CogNamer response, iterate through its records to get a particular
  ///record type instead of guess by iterate index.
  ///</remarks>
  public class KnownSystemsRecord : CogNamerRecord
  {
    private const int _bytesPerSystem = 6;

    ///<summary>
    ///Gets the known systems.
    ///</summary>
    public KnownSystemsList KnownSystems { get; private set; }

    private KnownSystemsRecord()
    {
      Type = RecordType.KnownSystems;
      KnownSystems = new KnownSystemsList();
    }

    ///<summary>
    ///Creates a KnownSystemsRecord object from a list of known systems.
    ///</summary>
    ///<param name="knownSystems">Known systems.</param>
    public KnownSystemsRecord(KnownSystemsList knownSystems) : this()
    {
      KnownSystems = knownSystems;
    }

    ///<summary>
    ///Deserializing constructor. Generally, this constructor is dynamically invoked by reading
    ///data off the network.
    ///</summary>
    ///<param name="recordBytes">Deserializing bytes.</param>
    public KnownSystemsRecord(byte[] recordBytes) : this()
    {
      for (int offset = 0; offset + _bytesPerSystem <= recordBytes.Length; offset += _bytesPerSystem)
      {
        KnownSystems.Add(new PhysicalAddress(recordBytes[offset..(offset + _bytesPerSystem)]));
      }
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      var payload = KnownSystems.SelectMany(p => p.GetAddressBytes()).ToArray();
      CogNamerRecord.Serialize(Type, payload, output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(500);
      sb.AppendFormat("KnownSystemsRecord={{");
      sb.AppendFormat("KnownSystems={0}", string.Join(",", KnownSystems));
      sb.AppendFormat("}}");
      return sb.ToString();
    }
  }
}
