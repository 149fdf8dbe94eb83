using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///A CogNamer packet: byte 0 the command, byte 1 the flags, byte 2 the error code, then the
  ///records back to back.
  ///</summary>
  public class CogNamerPacket
  {
    private const int _headerLength = 3;
    private const int _recordHeaderLength = 3;

    private readonly List<CogNamerRecord> _records = new List<CogNamerRecord>();

    ///<summary>
    ///Creates a packet without records.
    ///</summary>
    ///<param name="command">Command.</param>
    ///<param name="flags">Flags.</param>
    ///<param name="error">Error code.</param>
    public CogNamerPacket(CommandType command, FlagType flags, ErrorCode error)
    {
      Command = command;
      Flags = flags;
      Error = error;
    }

    ///<summary>
    ///Gets the command.
    ///</summary>
    public CommandType Command { get; private set; }

    ///<summary>
    ///Gets the flags.
    ///</summary>
    public FlagType Flags { get; private set; }

    ///<summary>
    ///Gets the error code.
    ///</summary>
    public ErrorCode Error { get; private set; }

    ///<summary>
    ///Gets the records in the order they were added or read.
    ///</summary>
    public IEnumerable<CogNamerRecord> Records => _records;

    ///<summary>
    ///Appends a record.
    ///</summary>
    ///<param name="record">Record to append.</param>
    public void AddRecord(CogNamerRecord record)
    {
      _records.Add(record);
    }

    ///<summary>
    ///Finds the first record of a type.
    ///</summary>
    ///<param name="type">Record type.</param>
    ///<returns>The record, or null if the packet has none of that type.</returns>
    public CogNamerRecord FindRecord(RecordType type)
    {
      return _records.FirstOrDefault(p => p.Type == type);
    }

    ///<summary>
    ///Serializes the packet to its bytes on the wire.
    ///</summary>
    public byte[] Serialize()
    {
      using (var output = new MemoryStream())
      {
        output.WriteByte((byte)Command);
        output.WriteByte((byte)Flags);
        output.WriteByte((byte)Error);
        foreach (var record in _records)
        {
          record.Serialize(output);
        }
        return output.ToArray();
      }
    }

    ///<summary>
    ///Gets the address of the MACAddress record, or PhysicalAddress.None.
    ///</summary>
    public PhysicalAddress ExtractMacAddress()
    {
      return (FindRecord(RecordType.MACAddress) as MacAddressRecord)?.MacAddress ?? PhysicalAddress.None;
    }

    ///<summary>
    ///Gets the host name of the HostName record, or null.
    ///</summary>
    public string ExtractHostName()
    {
      return (FindRecord(RecordType.HostName) as HostNameRecord)?.HostName;
    }

    ///<summary>
    ///Gets the address of the IPAddress record, or IPAddress.None.
    ///</summary>
    public IPAddress ExtractIPAddress()
    {
      return (FindRecord(RecordType.IPAddress) as IPAddressRecord)?.Address ?? IPAddress.None;
    }

    ///<summary>
    ///Indicates whether this packet answers a command: the same command with the Response flag.
    ///A Hello answers an Identify and is sent without the flag, so it answers by its command alone.
    ///</summary>
    ///<param name="command">Command of the awaited answer.</param>
    public bool IsResponsePacketTo(CommandType command)
    {
      return Command == command && (Command == CommandType.Hello || Flags.HasFlag(FlagType.Response));
    }

    ///<summary>
    ///Reads a packet from received bytes.
    ///</summary>
    ///<param name="buffer">Received bytes.</param>
    ///<param name="length">Number of received bytes in the buffer.</param>
    ///<returns>The packet, or null if the bytes are not a CogNamer packet.</returns>
    public static CogNamerPacket CreateFromPacketBytes(byte[] buffer, int length)
    {
      if (length < _headerLength)
        return null;

      var command = (CommandType)buffer[0];
      var flags = (FlagType)buffer[1];
      if (!Enum.IsDefined(command) || (flags & FlagType.UnsupportedMask) != 0)
        return null;

      var packet = new CogNamerPacket(command, flags, (ErrorCode)buffer[2]);
      var offset = _headerLength;
      while (offset < length)
      {
        if (offset + _recordHeaderLength > length)
          return null;

        var type = (RecordType)buffer[offset];
        var payloadLength = buffer[offset + 1] | (buffer[offset + 2] << 8);
        offset += _recordHeaderLength;
        if (offset + payloadLength > length)
          return null;

        var payload = new byte[payloadLength];
        Array.Copy(buffer, offset, payload, 0, payloadLength);
        packet.AddRecord(CogNamerRecord.Deserialize(type, payload));
        offset += payloadLength;
      }
      return packet;
    }
  }
}
