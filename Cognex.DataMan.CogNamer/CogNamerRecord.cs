using System;
using System.Collections.Generic;
using System.IO;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Base of all records that a CogNamer packet carries. On the wire a record is one byte of
  ///<see cref="RecordType"/>, two bytes of payload length (little-endian) and the payload.
  ///</summary>
  public abstract class CogNamerRecord
  {
    ///<summary>
    ///The deserializing constructor of each record type that has a class.
    ///</summary>
    private static readonly Dictionary<RecordType, Func<byte[], CogNamerRecord>> _recordReaders =
      new Dictionary<RecordType, Func<byte[], CogNamerRecord>>
      {
        { RecordType.KnownSystems, bytes => new KnownSystemsRecord(bytes) },
        { RecordType.Credentials, bytes => new CredentialsRecord(bytes) },
        { RecordType.DeviceType, bytes => new DeviceTypeRecord(bytes) },
        { RecordType.MACAddress, bytes => new MacAddressRecord(bytes) },
        { RecordType.HostName, bytes => new HostNameRecord(bytes) },
        { RecordType.IPAddress, bytes => new IPAddressRecord(bytes) },
        { RecordType.NetworkSettings, bytes => new NetworkSettingsRecord(bytes) },
        { RecordType.ModelNumber, bytes => new ModelNumberRecord(bytes) },
        { RecordType.SerialNumber, bytes => new SerialNumberRecord(bytes) },
        { RecordType.FirmwareVersion, bytes => new FirmwareVersionRecord(bytes) },
        { RecordType.Description, bytes => new DescriptionRecord(bytes) },
        { RecordType.Services, bytes => new ServicesRecord(bytes) },
        { RecordType.LanguageId, bytes => new LanguageIdRecord(bytes) },
        { RecordType.ProductId, bytes => new ProductIdRecord(bytes) },
      };

    ///<summary>
    ///Gets the record type.
    ///</summary>
    public RecordType Type { get; protected set; }

    ///<summary>
    ///Writes the record, header and payload, to the output.
    ///</summary>
    ///<param name="output">Stream to write to.</param>
    public abstract void Serialize(MemoryStream output);

    ///<summary>
    ///Writes a record header for the given type and payload, then the payload.
    ///</summary>
    ///<param name="type">Record type.</param>
    ///<param name="payload">Record payload.</param>
    ///<param name="output">Stream to write to.</param>
    public static void Serialize(RecordType type, byte[] payload, MemoryStream output)
    {
      output.WriteByte((byte)type);
      output.WriteByte((byte)(payload.Length & 0xFF));
      output.WriteByte((byte)((payload.Length >> 8) & 0xFF));
      output.Write(payload, 0, payload.Length);
    }

    ///<summary>
    ///Turns a record type and its payload, as read off the network, back into a record.
    ///</summary>
    ///<param name="type">Record type.</param>
    ///<param name="payload">Record payload.</param>
    ///<returns>The record of the type's class; a NoneRecord for None; else an UnknownCognamerRecord.</returns>
    internal static CogNamerRecord Deserialize(RecordType type, byte[] payload)
    {
      if (type == RecordType.None)
        return new NoneRecord();

      if (_recordReaders.TryGetValue(type, out var reader))
        return reader(payload);

      return new UnknownCognamerRecord(type, payload);
    }
  }
}
