using System.Runtime.InteropServices;
using Cognex.DataMan.CogNamer.Logging;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///The platform the library runs on, and the logger that its classes use.
  ///</summary>
  public static class CogNamerEnvironment
  {
    ///<summary>
    ///Gets or sets the logger. Classes take their logger when they are created, so a caller
    ///replaces it before creating them. By default informational messages and above go to the console.
    ///</summary>
    public static ILogger Logger { get; set; } = new LogLevelFilterLogger(new ConsoleLogger(), LogLevel.Information);

    ///<summary>
    ///Indicates whether the library runs on Linux.
    ///</summary>
    public static bool RunningOnLinux => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

    ///<summary>
    ///Indicates whether the library runs on an Arm or Arm64 processor.
    ///</summary>
    public static bool RunningOnARM =>
      RuntimeInformation.ProcessArchitecture == Architecture.Arm || RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
  }
}
