/*
 * Command codes with fixed values 0x0 to 0xB; renumbering any member changes its numeric value.
 */
namespace Cognex.DataMan.CogNamer
{
  public enum CommandType
  {
    Noop = 0x0,
    Hello = 0x1,
    Identify = 0x2,
    Bootup = 0x3,
    IPAssign = 0x4,
    FactoryReset = 0x5,
    SetAttribute = 0x6,
    Flash = 0x7,
    QueryCache = 0x8,
    Restart = 0x9,
    GetAttribute = 0xA,
    ResetPassword = 0xB
  }
}
