using System.Collections.Generic;

namespace Cognex.DataMan.CogNamer
{
  /// <summary>
  ///   Platform-agnostic definition for a network configuration file manager.
  /// </summary>
  public interface INetworkConfigurationFileManager
  {
    /// <summary>
    /// A list of interface definitions.
    /// </summary>
    IEnumerable<NetworkInterfaceDefinition> InterfaceDefinitions { get; }

    /// <summary>
    /// Saves the network interface file.
    /// </summary>
    void Save();
  }
}
