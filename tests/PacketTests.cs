/*
 * Checks the packet wire format: every record kind written by Serialize is read back unchanged by
 * CreateFromPacketBytes, malformed input gives null, and only the stated length of a buffer is
 * read. Unknown records and the final NoneRecord survive a round trip byte for byte.
 * IsResponsePacketTo is checked too: a packet answers a command only when the commands match and
 * the Response flag is set, except for Hello.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using Cognex.DataMan.CogNamer;
using Xunit;

namespace DeviceDiscovery.Tests
{
  public class PacketTests
  {
    private static readonly PhysicalAddress Mac = PhysicalAddress.Parse("02-00-00-00-00-01");

    /// <summary>
    /// Single throws unless the packet holds exactly one record of the type, so each kind is added
    /// once below.
    /// </summary>
    private static T Record<T>(CogNamerPacket packet) where T : CogNamerRecord => packet.Records.OfType<T>().Single();

    [Fact]
    public void EveryRecordKindSurvivesTheWire()
    {
      var known = new KnownSystemsList { PhysicalAddress.Parse("02-00-00-00-00-02"), PhysicalAddress.Parse("02-00-00-00-00-03") };
      var services = new ServicesList { { "http", 80 }, { "telnet", 23 } };
      var packet = new CogNamerPacket(CommandType.IPAssign, FlagType.Broadcast, ErrorCode.InvalidPassword);
      packet.AddRecord(new KnownSystemsRecord(known));
      packet.AddRecord(new CredentialsRecord("admin", "secret-pass"));
      // A negative device type checks that the value keeps its sign.
      packet.AddRecord(new DeviceTypeRecord(-7));
      packet.AddRecord(new MacAddressRecord(Mac));
      packet.AddRecord(new HostNameRecord("device-1"));
      packet.AddRecord(new IPAddressRecord(IPAddress.Parse("198.51.100.7")));
      // With DHCP on and the reserved flag off, the record writes flags byte 0x01, then the mask,
      // gateway and DNS server, and then the domain as UTF-8 with no length.
      packet.AddRecord(new NetworkSettingsRecord(true, false, IPAddress.Parse("255.255.255.0"), IPAddress.Parse("198.51.100.254"), IPAddress.Parse("198.51.100.53"), "example.test"));
      packet.AddRecord(new ModelNumberRecord("M-100"));
      packet.AddRecord(new SerialNumberRecord("SN-42"));
      packet.AddRecord(new FirmwareVersionRecord("1.2.3"));
      // Non-ASCII text checks the UTF-8 conversion in both directions.
      packet.AddRecord(new DescriptionRecord("Ünïcode desk"));
      // Each service goes out as its name length, name and port low byte first, so http:80 becomes
      // 4, "http", 0x50, 0x00.
      packet.AddRecord(new ServicesRecord(services));
      packet.AddRecord(new LanguageIdRecord("EN"));
      // Four different bytes in the product id would show up any swap of byte order.
      packet.AddRecord(new ProductIdRecord(0x01020304));

      var bytes = packet.Serialize();
      // The password must not appear as plain UTF-8 in the packet, yet it is read back as written.
      Assert.DoesNotContain("secret-pass", Encoding.UTF8.GetString(bytes));
      var read = CogNamerPacket.CreateFromPacketBytes(bytes, bytes.Length);

      Assert.Equal((CommandType.IPAssign, FlagType.Broadcast, ErrorCode.InvalidPassword), (read.Command, read.Flags, read.Error));
      // Records come back in the order added.
      Assert.Equal(packet.Records.Select(p => p.Type), read.Records.Select(p => p.Type));
      Assert.Equal(known, Record<KnownSystemsRecord>(read).KnownSystems);
      Assert.Equal(("admin", "secret-pass"), (Record<CredentialsRecord>(read).UserName, Record<CredentialsRecord>(read).Password));
      Assert.Equal(-7, Record<DeviceTypeRecord>(read).DeviceType);
      Assert.Equal(Mac, read.ExtractMacAddress());
      Assert.Equal("device-1", read.ExtractHostName());
      Assert.Equal(IPAddress.Parse("198.51.100.7"), read.ExtractIPAddress());
      var settings = Record<NetworkSettingsRecord>(read);
      Assert.True(settings.IsDhcpEnabled);
      Assert.False(settings.ReservedFlag);
      Assert.Equal(new[] { "255.255.255.0", "198.51.100.254", "198.51.100.53" }, new[] { settings.SubnetMask, settings.Gateway, settings.DnsServer }.Select(p => p.ToString()));
      Assert.Equal("example.test", settings.Domain);
      Assert.Equal("M-100", Record<ModelNumberRecord>(read).ModelNumber);
      Assert.Equal("SN-42", Record<SerialNumberRecord>(read).SerialNumber);
      Assert.Equal("1.2.3", Record<FirmwareVersionRecord>(read).FirmwareVersion);
      Assert.Equal("Ünïcode desk", Record<DescriptionRecord>(read).Description);
      Assert.Equal(services, Record<ServicesRecord>(read).Services);
      Assert.Equal("EN", Record<LanguageIdRecord>(read).LanguageID);
      Assert.Equal(0x01020304, Record<ProductIdRecord>(read).ProductId);
    }

    [Theory]
    [InlineData(new byte[] { 0x07, 0x00 })]                         // shorter than the header
    [InlineData(new byte[] { 0x0C, 0x00, 0x00 })]                   // no such command
    [InlineData(new byte[] { 0x07, 0x01, 0x00 })]                   // a flag outside the supported bits
    [InlineData(new byte[] { 0x07, 0x80, 0x00, 0x21, 0x06, 0x00, 0x02, 0x00 })] // record runs past the end
    [InlineData(new byte[] { 0x07, 0x80, 0x00, 0x21, 0x00 })]       // record header cut short
    public void CreateFromPacketBytesRejectsWhatIsNotAPacket(byte[] bytes)
    {
      // Every malformed input gives null rather than an exception.
      Assert.Null(CogNamerPacket.CreateFromPacketBytes(bytes, bytes.Length));
    }

    [Fact]
    public void CreateFromPacketBytesReadsOnlyTheReceivedLengthAndKeepsUnknownRecords()
    {
      // The buffer is larger than the packet and its tail is zero, so reading past the given
      // length of 11 would show up.
      var buffer = new byte[1024];
      new byte[] { 0x01, 0x00, 0x00, 0x29, 0x02, 0x00, 0xAB, 0xCD, 0x00, 0x00, 0x00 }.CopyTo(buffer, 0);

      var packet = CogNamerPacket.CreateFromPacketBytes(buffer, 11);

      // A record type with no record class of its own is kept as UnknownCognamerRecord with its
      // raw bytes.
      var record = Assert.IsType<UnknownCognamerRecord>(packet.Records.First());
      Assert.Equal(RecordType.GroupName, record.Type);
      Assert.Equal(new byte[] { 0xAB, 0xCD }, record.RecordBytes);
      Assert.IsType<NoneRecord>(packet.Records.Last());
      // Serializing again reproduces the 11 received bytes exactly, unknown record and trailing
      // NoneRecord included.
      Assert.Equal(buffer.Take(11), packet.Serialize());
    }

    [Fact]
    public void IsResponsePacketToNeedsTheResponseFlagExceptForHello()
    {
      // A packet answers a command only when its command matches and it carries the Response flag;
      // Hello counts as an answer without the flag.
      Assert.True(new CogNamerPacket(CommandType.Flash, FlagType.Response, ErrorCode.Success).IsResponsePacketTo(CommandType.Flash));
      Assert.False(new CogNamerPacket(CommandType.Flash, FlagType.None, ErrorCode.Success).IsResponsePacketTo(CommandType.Flash));
      Assert.False(new CogNamerPacket(CommandType.Restart, FlagType.Response, ErrorCode.Success).IsResponsePacketTo(CommandType.Flash));
      Assert.True(new CogNamerPacket(CommandType.Hello, FlagType.None, ErrorCode.Success).IsResponsePacketTo(CommandType.Hello));
    }
  }
}
