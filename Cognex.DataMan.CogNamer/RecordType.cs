/*
 * Record type codes with explicit values: None, KnownSystems and Credentials at 0x00 to 0x02, then
 * a separate contiguous run from 0x20 to 0x31.
 */
using System;

namespace Cognex.DataMan.CogNamer
{
  public enum RecordType
  {
    None = 0x00,
    KnownSystems = 0x01,
    Credentials = 0x02,

    DeviceType = 0x20,
    MACAddress = 0x21,
    HostName = 0x22,
    IPAddress = 0x23,
    NetworkSettings = 0x24,
    ModelNumber = 0x25,
    SerialNumber = 0x26,
    FirmwareVersion = 0x27,
    Description = 0x28,
    GroupName = 0x29,
    OrderingNumber = 0x2A,
    Services = 0x2B,
    LanguageId = 0x2C,
    Comments = 0x2D,
    ApplicationId = 0x2E,
    DefaultName = 0x2F,
    ProductId = 0x30,
    MinimumFirmwareVersion = 0x31,
  }
}
