using System.Net;

namespace Cognex.DataMan.CogNamer
{
    /// <summary>
    /// The answer of a device to an Identify: the device's identity and network settings.
    /// </summary>
    public class HelloPacket : CogNamerPacket
    {
        /// <summary>
        /// Creates a Hello packet for the device on the given interface.
        /// </summary>
        /// <param name="reserved">Carried by no record.</param>
        /// <param name="overrideIpAddress">Announced instead of the interface's address, if not null.</param>
        public HelloPacket(
            int cogNamerDeviceType,
            string modelNumber,
            string description,
            string firmwareVersion,
            string serialNumber,
            string hostName,
            int reserved,
            int productId,
            NetworkInterfaceInfo networkInterface,
            ServicesList services,
            IPAddress overrideIpAddress = null)
            : base(CommandType.Hello, FlagType.None, ErrorCode.Success)
        {
            AddDeviceRecords(this, cogNamerDeviceType, modelNumber, description, firmwareVersion, serialNumber,
                             hostName, productId, networkInterface, services, overrideIpAddress);
        }

        /// <summary>
        /// Adds the records that a Hello and a Bootup carry, in their order.
        /// </summary>
        internal static void AddDeviceRecords(
            CogNamerPacket packet,
            int cogNamerDeviceType,
            string modelNumber,
            string description,
            string firmwareVersion,
            string serialNumber,
            string hostName,
            int productId,
            NetworkInterfaceInfo networkInterface,
            ServicesList services,
            IPAddress overrideIpAddress)
        {
            packet.AddRecord(new DeviceTypeRecord(cogNamerDeviceType));
            packet.AddRecord(new MacAddressRecord(networkInterface.MacAddress));
            packet.AddRecord(new HostNameRecord(hostName));
            packet.AddRecord(new IPAddressRecord(overrideIpAddress ?? networkInterface.IpAddress));
            packet.AddRecord(new NetworkSettingsRecord(networkInterface.IsDhcpEnabled, false, networkInterface.SubnetMask,
                                                       networkInterface.Gateway, networkInterface.DnsServer, networkInterface.Domain));
            packet.AddRecord(new ModelNumberRecord(modelNumber));
            packet.AddRecord(new SerialNumberRecord(serialNumber));
            packet.AddRecord(new FirmwareVersionRecord(firmwareVersion));
            packet.AddRecord(new DescriptionRecord(description));
            packet.AddRecord(new ServicesRecord(services));
            packet.AddRecord(new ProductIdRecord(productId));
        }
    }
}
