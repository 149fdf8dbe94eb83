/*
 * Combinable bit flags; ANDing a value with UnsupportedMask keeps only bits outside the three
 * defined ones.
 */
using System;

namespace Cognex.DataMan.CogNamer
{
  [Flags]
  public enum FlagType
  {
    None = 0x00,
    Response = 0x80,
    Broadcast = 0x40,
    SupportedProbe = 0x20,
    UnsupportedMask = ~(FlagType.Response | FlagType.Broadcast | FlagType.SupportedProbe)
  }
}
