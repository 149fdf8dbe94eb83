using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains the MAC addresses of the systems that a caller already knows.
  ///</summary>
  public class KnownSystemsList : IEnumerable<PhysicalAddress>
  {
    readonly List<PhysicalAddress> _items = new List<PhysicalAddress>();

    #region IEnumerable Members

    ///<inheritdoc/>
    public IEnumerator<PhysicalAddress> GetEnumerator()
    {
      return _items.GetEnumerator();
    }

    ///<inheritdoc/>
    IEnumerator IEnumerable.GetEnumerator()
    {
      return _items.GetEnumerator();
    }

    #endregion

    ///<summary>
    ///Adds the MAC address of a known system.
    ///</summary>
    ///<param name="macAddress">MAC address of the system.</param>
    public void Add(PhysicalAddress macAddress)
    {
      _items.Add(macAddress);
    }
  }
}
