using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Cognex.DataMan.CogNamer
{
    /// <summary>
    /// Interface describing common features of the CogNamer server (background processing).
    /// </summary>
    public interface ICogNamerServer : IDisposable
    {
        /// <summary>
        /// Event that is fired when a packet arrives (on network level).
        /// </summary>
        event EventHandler<CogNamerPacketArrivedEventArgs> PacketArrived;

        /// <summary>
        /// Event that is fired when network interfaces have changed (connected or disconnected).
        /// </summary>
        event EventHandler<NetworkInterfacesChangedEventArgs> NetworkInterfacesChanged;

        /// <summary>
        /// Available network interfaces.
        /// </summary>
        IEnumerable<NetworkInterfaceInfo> AvailableNetworkInterfaces { get; }

        /// <summary>
        /// Ignore packets from localhost if true.
        /// </summary>
        bool IgnorePacketsFromLocalhost { get; set; }

        /// <summary>
        /// Starts the server.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the server.
        /// </summary>
        void Stop();

        /// <summary>
        /// Send CogNamer flash unicast packet.
        /// </summary>
        /// <param name="targetDeviceIP">Target device IP address</param>
        /// <param name="targetDeviceMac">Target device MAC address</param>
        /// <param name="requestBroadcastResponse">Response should be broadcast on network</param>
        /// <returns>Response packet info</returns>
        PacketInfo SendUnicastFlashPacket(IPAddress targetDeviceIP, PhysicalAddress targetDeviceMac,
            bool requestBroadcastResponse = false);

        /// <summary>
        /// Send CogNamer IPAssign unicast packet.
        /// </summary>
        /// <param name="targetDeviceIP">Target device IP address</param>
        /// <param name="targetDeviceMac">Target device MAC address</param>
        /// <param name="hostName">Assigned host name</param>
        /// <param name="isDhcpEnabled">Flag if DHCP is enabled</param>
        /// <param name="newDeviceIP">New device IP address</param>
        /// <param name="subnetMask">Subnet mask</param>
        /// <param name="gateway">Gateway</param>
        /// <param name="dnsServer">DNS server</param>
        /// <param name="domain">Domain</param>
        /// <param name="userName">User name for authentication</param>
        /// <param name="password">User password for authentication</param>
        /// <param name="requestBroadcastResponse">Response should be broadcast on network</param>
        /// <returns>Response packet info</returns>
        PacketInfo SendUnicastIPAssignPacket(IPAddress targetDeviceIP, PhysicalAddress targetDeviceMac,
            string hostName, bool isDhcpEnabled, IPAddress newDeviceIP, IPAddress subnetMask, IPAddress gateway,
            IPAddress dnsServer, string domain, string userName, string password,
            bool requestBroadcastResponse = false);

        /// <summary>
        /// Send CogNamer restart unicast packet.
        /// </summary>
        /// <param name="targetDeviceIP">Target device IP address</param>
        /// <param name="targetDeviceMac">Target device MAC address</param>
        /// <param name="userName">User name for authentication</param>
        /// <param name="password">User password for authentication</param>
        /// <param name="requestBroadcastResponse">Response should be broadcast on network</param>
        /// <returns>Response packet info</returns>
        PacketInfo SendUnicastRestartPacket(IPAddress targetDeviceIP, PhysicalAddress targetDeviceMac,
            string userName, string password, bool requestBroadcastResponse = false);

        /// <summary>
        /// Send CogNamer factory reset unicast packet.
        /// </summary>
        /// <param name="targetDeviceIP">Target device IP address</param>
        /// <param name="targetDeviceMac">Target device MAC address</param>
        /// <param name="userName">User name</param>
        /// <param name="password">User password</param>
        /// <param name="requestBroadcastResponse">Response should be broadcast on network</param>
        /// <returns>Response packet info</returns>
        PacketInfo SendUnicastFactoryResetPacket(IPAddress targetDeviceIP, PhysicalAddress targetDeviceMac,
            string userName, string password, bool requestBroadcastResponse = false);

        /// <summary>
        /// Send CogNamer identify unicast packet.
        /// </summary>
        /// <param name="targetDeviceIP">Target device IP address</param>
        /// <param name="knownSystems">List of known systems</param>
        /// <param name="waitForResponse">Wait for completion</param>
        /// <param name="requestBroadcastResponse">Response should be broadcast on network</param>
        /// <returns>Response packet info</returns>
        PacketInfo SendUnicastIdentifyPacket(IPAddress targetDeviceIP, KnownSystemsList knownSystems,
            bool waitForResponse = false, bool requestBroadcastResponse = false);

        /// <summary>
        /// Send CogNamer hello unicast packet.
        /// </summary>
        /// <param name="targetDeviceIP">Target device IP address</param>
        /// <param name="cogNamerDeviceType">Device type</param>
        /// <param name="modelNumber">Model number</param>
        /// <param name="description">Description</param>
        /// <param name="firmwareVersion">Firmware version</param>
        /// <param name="serialNumber">Serial number</param>
        /// <param name="hostName">Host name</param>
        /// <param name="productId">Product ID</param>
        /// <param name="networkInterface">Network interface to send from</param>
        /// <param name="services">List of services</param>
        /// <param name="overrideIpAddress">Override source IP with this address</param>
        /// <returns>True if send success, false otherwise</returns>
        bool SendUnicastHelloPacket(IPAddress targetDeviceIP, int cogNamerDeviceType, string modelNumber,
            string description, string firmwareVersion, string serialNumber, string hostName, int productId,
            NetworkInterfaceInfo networkInterface, ServicesList services, IPAddress overrideIpAddress = null);

        /// <summary>
        /// Send CogNamer flash broadcast packet.
        /// </summary>
        /// <param name="networkInterface">Network interface to broadcast to</param>
        /// <param name="limitedBroadcast">Send limited broadcast if true, directed broadcast if false</param>
        /// <param name="targetDeviceMac">Target device MAC address</param>
        /// <param name="requestBroadcastResponse">Response should be broadcast on network</param>
        /// <returns>Response packet info</returns>
        PacketInfo BroadcastFlashPacket(NetworkInterfaceInfo networkInterface, bool limitedBroadcast,
            PhysicalAddress targetDeviceMac, bool requestBroadcastResponse = false);

        /// <summary>
        /// Send CogNamer IPAssign broadcast packet.
        /// </summary>
        /// <param name="networkInterface">Network interface to broadcast to</param>
        /// <param name="limitedBroadcast">Send limited broadcast if true, directed broadcast if false</param>
        /// <param name="targetDeviceMac">Target device MAC address</param>
        /// <param name="hostName">Assigned host name</param>
        /// <param name="isDhcpEnabled">Flag if DHCP is enabled</param>
        /// <param name="newDeviceIP">New device IP address</param>
        /// <param name="subnetMask">Subnet mask</param>
        /// <param name="gateway">Gateway</param>
        /// <param name="dnsServer">DNS server</param>
        /// <param name="domain">Domain</param>
        /// <param name="userName">User name</param>
        /// <param name="password">User password</param>
        /// <param name="requestBroadcastResponse">Response should be broadcast on network</param>
        /// <returns>Response packet info</returns>
        PacketInfo BroadcastIPAssignPacket(NetworkInterfaceInfo networkInterface, bool limitedBroadcast,
            PhysicalAddress targetDeviceMac, string hostName, bool isDhcpEnabled, IPAddress newDeviceIP,
            IPAddress subnetMask, IPAddress gateway, IPAddress dnsServer, string domain, string userName,
            string password, bool requestBroadcastResponse = false);

        /// <summary>
        /// Send CogNamer restart broadcast packet.
        /// </summary>
        /// <param name="networkInterface">Network interface to broadcast to</param>
        /// <param name="limitedBroadcast">Send limited broadcast if true, directed broadcast if false</param>
        /// <param name="targetDeviceMac">Target device MAC address</param>
        /// <param name="userName">User name</param>
        /// <param name="password">User password</param>
        /// <param name="requestBroadcastResponse">Response should be broadcast on network</param>
        /// <returns>Response packet info</returns>
        PacketInfo BroadcastRestartPacket(NetworkInterfaceInfo networkInterface, bool limitedBroadcast,
            PhysicalAddress targetDeviceMac, string userName, string password,
            bool requestBroadcastResponse = false);

        /// <summary>
        /// Send CogNamer factory reset broadcast packet.
        /// </summary>
        /// <param name="networkInterface">Network interface to broadcast to</param>
        /// <param name="limitedBroadcast">Send limited broadcast if true, directed broadcast if false</param>
        /// <param name="targetDeviceMac">Target device MAC address</param>
        /// <param name="userName">User name</param>
        /// <param name="password">User password</param>
        /// <param name="requestBroadcastResponse">Response should be broadcast on network</param>
        /// <returns>Response packet info</returns>
        PacketInfo BroadcastFactoryResetPacket(NetworkInterfaceInfo networkInterface, bool limitedBroadcast,
            PhysicalAddress targetDeviceMac, string userName, string password, bool requestBroadcastResponse = false);

        /// <summary>
        /// Send CogNamer identify broadcast packet.
        /// </summary>
        /// <param name="networkInterface">Network interface to broadcast to</param>
        /// <param name="limitedBroadcast">Send limited broadcast if true, directed broadcast if false</param>
        /// <param name="knownSystems">List of known systems</param>
        /// <param name="physicalAddress">Physical address; pass null of no check is to be made</param>
        /// <param name="hostName">Host name; pass null of no check is to be made; with a physical address, the answer is matched by the physical address</param>
        /// <param name="requestBroadcastResponse">Response should be broadcast on network</param>
        /// <returns>Response packet info</returns>
        PacketInfo BroadcastIdentifyPacket(NetworkInterfaceInfo networkInterface, bool limitedBroadcast,
            KnownSystemsList knownSystems, PhysicalAddress physicalAddress = null,
            string hostName = null, bool requestBroadcastResponse = false);

        /// <summary>
        /// Send CogNamer bootup broadcast packet.
        /// </summary>
        /// <param name="networkInterface">Network interface to broadcast on</param>
        /// <param name="cogNamerDeviceType">Device type</param>
        /// <param name="modelNumber">Model number</param>
        /// <param name="description">Description</param>
        /// <param name="firmwareVersion">Firmware version</param>
        /// <param name="serialNumber">Serial number</param>
        /// <param name="hostName">Host name</param>
        /// <param name="productId">Product ID</param>
        /// <param name="services">List of services</param>
        /// <param name="overrideIpAddress">Override source IP with this address</param>
        /// <returns>True if send success, false otherwise</returns>
        bool BroadcastBootupPacket(NetworkInterfaceInfo networkInterface, int cogNamerDeviceType, string modelNumber,
            string description, string firmwareVersion, string serialNumber, string hostName, int productId,
            ServicesList services, IPAddress overrideIpAddress = null);

        /// <summary>
        /// Send CogNamer hello broadcast packet.
        /// </summary>
        /// <param name="networkInterface">Network interface to broadcast on</param>
        /// <param name="limitedBroadcast">Send limited broadcast if true, directed broadcast if false</param>
        /// <param name="cogNamerDeviceType">Device type</param>
        /// <param name="modelNumber">Model number</param>
        /// <param name="description">Description</param>
        /// <param name="firmwareVersion">Firmware version</param>
        /// <param name="serialNumber">Serial number</param>
        /// <param name="hostName">Host name</param>
        /// <param name="productId">Product ID</param>
        /// <param name="services">List of services</param>
        /// <param name="overrideIpAddress">Override source IP with this address</param>
        /// <returns>True if send success, false otherwise</returns>
        bool BroadcastHelloPacket(NetworkInterfaceInfo networkInterface, bool limitedBroadcast,
            int cogNamerDeviceType, string modelNumber, string description, string firmwareVersion,
            string serialNumber, string hostName, int productId, ServicesList services,
            IPAddress overrideIpAddress = null);

        /// <summary>
        /// Send simple response.
        /// </summary>
        /// <param name="originalPacketInfo">Reference to original packet info</param>
        /// <param name="responseErrorCode">Response error code to send</param>
        /// <returns>True if send success, false otherwise</returns>
        bool SendSimpleResponse(PacketInfo originalPacketInfo, ErrorCode responseErrorCode);
    }
}
