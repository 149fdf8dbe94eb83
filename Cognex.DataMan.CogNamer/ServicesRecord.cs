using System;
using System.Linq;
using System.Text;
using System.IO;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains the services that a device offers, with their ports.
  ///</summary>
  ///<remarks>
  ///On the wire, for each service: a one-byte name length, the name, two bytes of port (little-endian).
  ///To check its type, use the <see cref="CogNamerRecord.Type"/> property.
  ///When the record is in a CogNamer response, iterate through its records to get a particular
  ///record type instead of guess by iterate index.
  ///</remarks>
  public class ServicesRecord : CogNamerRecord
  {
    ///<summary>
    ///Gets the services.
    ///</summary>
    public ServicesList Services { get; private set; }

    private ServicesRecord()
    {
      Type = RecordType.Services;
      Services = new ServicesList();
    }

    ///<summary>
    ///Creates a ServicesRecord object from a services list.
    ///</summary>
    ///<param name="services">Services.</param>
    public ServicesRecord(ServicesList services) : this()
    {
      Services = services;
    }

    ///<summary>
    ///Deserializing constructor. Generally, this constructor is dynamically invoked by reading
    ///data off the network.
    ///</summary>
    ///<param name="recordBytes">Deserializing bytes.</param>
    public ServicesRecord(byte[] recordBytes) : this()
    {
      int offset = 0;
      while (offset < recordBytes.Length && offset + 1 + recordBytes[offset] + 2 <= recordBytes.Length)
      {
        var nameLength = recordBytes[offset];
        var name = SerializationUtils.GetStringFromAllInputBytes(recordBytes[(offset + 1)..(offset + 1 + nameLength)]);
        offset += 1 + nameLength;
        Services.Add(name, recordBytes[offset] | (recordBytes[offset + 1] << 8));
        offset += 2;
      }
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      var payload = new MemoryStream();
      foreach (var service in Services)
      {
        var name = SerializationUtils.GetBytesWithoutLength(service.Key);
        payload.WriteByte((byte)name.Length);
        payload.Write(name, 0, name.Length);
        payload.WriteByte((byte)(service.Value & 0xFF));
        payload.WriteByte((byte)((service.Value >> 8) & 0xFF));
      }
      CogNamerRecord.Serialize(Type, payload.ToArray(), output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(500);
      sb.AppendFormat("ServicesRecord={{");
      sb.AppendFormat("Services={0}", string.Join(",", Services.Select(p => p.Key + ":" + p.Value)));
      sb.AppendFormat("}}");
      return sb.ToString();
    }
  }
}
