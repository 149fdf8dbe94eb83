using System.Net;

namespace Cognex.DataMan.CogNamer
{
    /// <summary>
    /// The announcement of a device that starts: the same records as a Hello.
    /// </summary>
    public class BootupPacket : CogNamerPacket
    {
        /// <summary>
        /// Creates a Bootup packet for the device on the given interface.
        /// </summary>
        /// <param name="reserved">Carried by no record.</param>
        /// <param name="overrideIpAddress">Announced instead of the interface's address, if not null.</param>
        public BootupPacket(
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
            : base(CommandType.Bootup, FlagType.None, ErrorCode.Success)
        {
            HelloPacket.AddDeviceRecords(this, cogNamerDeviceType, modelNumber, description, firmwareVersion, serialNumber,
                                         hostName, productId, networkInterface, services, overrideIpAddress);
        }
    }
}
