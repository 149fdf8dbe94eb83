using System;
using System.Text;
using System.IO;
using System.Net;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains a device's network settings: DHCP, subnet mask, gateway, DNS server and domain.
  ///</summary>
  ///<remarks>
  ///On the wire: a flags byte (bit 0 DHCP, bit 1 the reserved flag), the subnet mask, the gateway
  ///and the DNS server (4 bytes each), then the domain.
  ///To check its type, use the <see cref="CogNamerRecord.Type"/> property.
  ///When the record is in a CogNamer response, iterate through its records to get a particular
  ///record type instead of guess by iterate index.
  ///</remarks>
  public class NetworkSettingsRecord : CogNamerRecord
  {
    private const byte _dhcpFlag = 0x01;
    private const byte _reservedFlag = 0x02;
    private const int _domainOffset = 13;

    ///<summary>
    ///Gets whether DHCP is enabled.
    ///</summary>
    public bool IsDhcpEnabled { get; private set; }

    ///<summary>
    ///Gets the second flag, which the callers leave false.
    ///</summary>
    public bool ReservedFlag { get; private set; }

    ///<summary>
    ///Gets the subnet mask.
    ///</summary>
    public IPAddress SubnetMask { get; private set; }

    ///<summary>
    ///Gets the default gateway.
    ///</summary>
    public IPAddress Gateway { get; private set; }

    ///<summary>
    ///Gets the DNS server.
    ///</summary>
    public IPAddress DnsServer { get; private set; }

    ///<summary>
    ///Gets the domain.
    ///</summary>
    public string Domain { get; private set; }

    private NetworkSettingsRecord()
    {
      Type = RecordType.NetworkSettings;
      SubnetMask = IPAddress.Any;
      Gateway = IPAddress.Any;
      DnsServer = IPAddress.Any;
      Domain = "";
    }

    ///<summary>
    ///Creates a NetworkSettingsRecord object from settings.
    ///</summary>
    ///<param name="isDhcpEnabled">true if DHCP is enabled.</param>
    ///<param name="reservedFlag">The second flag; callers pass false.</param>
    ///<param name="subnetMask">Subnet mask.</param>
    ///<param name="gateway">Default gateway.</param>
    ///<param name="dnsServer">DNS server.</param>
    ///<param name="domain">Domain.</param>
    public NetworkSettingsRecord(bool isDhcpEnabled, bool reservedFlag, IPAddress subnetMask, IPAddress gateway, IPAddress dnsServer, string domain) : this()
    {
      IsDhcpEnabled = isDhcpEnabled;
      ReservedFlag = reservedFlag;
      SubnetMask = subnetMask;
      Gateway = gateway;
      DnsServer = dnsServer;
      Domain = domain;
    }

    ///<summary>
    ///Deserializing constructor. Generally, this constructor is dynamically invoked by reading
    ///data off the network.
    ///</summary>
    ///<param name="recordBytes">Deserializing bytes.</param>
    public NetworkSettingsRecord(byte[] recordBytes) : this()
    {
      if (recordBytes.Length < _domainOffset)
        return;

      IsDhcpEnabled = (recordBytes[0] & _dhcpFlag) != 0;
      ReservedFlag = (recordBytes[0] & _reservedFlag) != 0;
      SubnetMask = new IPAddress(new ReadOnlySpan<byte>(recordBytes, 1, 4));
      Gateway = new IPAddress(new ReadOnlySpan<byte>(recordBytes, 5, 4));
      DnsServer = new IPAddress(new ReadOnlySpan<byte>(recordBytes, 9, 4));
      Domain = SerializationUtils.GetStringFromAllInputBytes(recordBytes[_domainOffset..]);
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      var payload = new MemoryStream();
      payload.WriteByte((byte)((IsDhcpEnabled ? _dhcpFlag : 0) | (ReservedFlag ? _reservedFlag : 0)));
      foreach (var address in new[] { SubnetMask, Gateway, DnsServer })
      {
        payload.Write((address ?? IPAddress.Any).GetAddressBytes(), 0, 4);
      }
      var domain = SerializationUtils.GetBytesWithoutLength(Domain);
      payload.Write(domain, 0, domain.Length);
      CogNamerRecord.Serialize(Type, payload.ToArray(), output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(500);
      sb.AppendFormat("NetworkSettingsRecord={{");
      sb.AppendFormat("IsDhcpEnabled={0}, SubnetMask={1}, Gateway={2}, DnsServer={3}, Domain={4}", IsDhcpEnabled, SubnetMask, Gateway, DnsServer, Domain);
      sb.AppendFormat("}}");
      return sb.ToString();
    }
  }
}
