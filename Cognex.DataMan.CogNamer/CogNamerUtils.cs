using System;
using System.Net;
using System.Net.Sockets;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Assorted CogNamer class support functions.
  ///</summary>
  public static class CogNamerUtils
  {
    ///<summary>
    ///Indicates whether an IP address is a link-local address.
    ///</summary>
    ///<param name="address">IP address to examine.</param>
    public static bool IsLinkLocal(this IPAddress address)
    {
      // Addresses other than IPv4 go to the IPv6 link-local test, so non-IPv6 families return
      // false there.
      if (address.AddressFamily != AddressFamily.InterNetwork)
        return address.IsIPv6LinkLocal;

      byte[] ipBytes = address.GetAddressBytes();
      return ipBytes[0] == 169 && ipBytes[1] == 254 && ipBytes[2] > 0 && ipBytes[2] < 255;
    }

    ///<summary>
    ///Converts CIDR notation to a subnet mask.
    ///</summary>
    ///<param name="cidr">Number of subnet bits.</param>
    ///<returns></returns>
    public static IPAddress CIDRToSubnetMask(int cidr)
    {
        // Example: cidr 24 gives 0xFFFFFF00. On a little-endian host that is stored as 00 FF FF
        // FF.
        var subnetMaskBytes = BitConverter.GetBytes(UInt32.MaxValue << (32 - cidr));
        var bytes = new byte[4];
        for (int i = 0; i < 4; i++)
        {
            // The bytes are reversed so the most significant byte comes first: 255.255.255.0.
            bytes[i] =  subnetMaskBytes[3 - i];
        }
      return new IPAddress(bytes);
    }

    ///<summary>
    ///Conversts a subnet mask to CIDR notation.
    ///</summary>
    ///<param name="subnetMask">Subnet mask to convert.</param>
    ///<returns></returns>
    public static int SubnetMaskToCIDR(IPAddress subnetMask)
    {
      int mask = BitConverter.ToInt32(subnetMask.GetAddressBytes(), 0);
      int cidr = 0;
      for (int i = 0; i < 32; ++i)
      {
        if ((mask & 0x1) == 1)
          ++cidr;

        mask >>= 1;
      }
      return cidr;
    }
  }
}
