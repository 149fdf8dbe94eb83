/*
 * Event data listing the interfaces that appeared and disappeared in one change, set once through
 * the constructor. NetworkInterfaceManager raises it only when at least one list is non-empty.
 */
using System;
using System.Collections.Generic;

namespace Cognex.DataMan.CogNamer
{
  public class NetworkInterfacesChangedEventArgs : EventArgs
  {
    public NetworkInterfacesChangedEventArgs(IEnumerable<NetworkInterfaceInfo> newInterfaces, IEnumerable<NetworkInterfaceInfo> removedInterfaces)
    {
      NewInterfaces = newInterfaces;
      RemovedInterfaces = removedInterfaces;
    }

    public IEnumerable<NetworkInterfaceInfo> NewInterfaces { get; private set; }

    public IEnumerable<NetworkInterfaceInfo> RemovedInterfaces { get; private set; }
  }
}
