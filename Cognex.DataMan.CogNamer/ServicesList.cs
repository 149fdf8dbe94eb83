using System;
using System.Collections;
using System.Collections.Generic;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains a collection of service port values indexed by protocol names.
  ///</summary>
  public class ServicesList : IEnumerable<KeyValuePair<string, Int32>>
  {
    /// <summary>
    /// Keys use the default ordinal, case-sensitive comparer, so "HTTP" and "http" are separate
    /// entries.
    /// </summary>
    readonly Dictionary<string, Int32> _items;

    ///<summary>
    ///Creates a serivces list.
    ///</summary>
    public ServicesList()
    {
      _items = new Dictionary<string, Int32>();
    }

    ///<summary>
    ///Creates a services list by copying from another service list.
    ///</summary>
    ///<param name="services">Services list to copy from.</param>
    public ServicesList(ServicesList services)
    {
      _items = new Dictionary<string, Int32>();
      foreach (KeyValuePair<string, Int32> service in services)
      {
        // The entries are copied, so later changes to either list do not affect the other.
        _items.Add(service.Key, service.Value);
      }
    }

    #region IEnumerable Members

    ///<inheritdoc/>
    public IEnumerator<KeyValuePair<string, Int32>> GetEnumerator()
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
    ///Adds a protocol name and port value to the services list.
    ///</summary>
    ///<param name="protocol">Protocol name that is the dictionary key.</param> 
    ///<param name="port">Port number of the protocol.</param>
    public void Add(string protocol, Int32 port)
    {
      // Adding a protocol that is already present throws ArgumentException; a null protocol throws
      // ArgumentNullException.
      _items.Add(protocol, port);
    }

    ///<summary>
    ///Returns the port number for a given protocol. If not found, provides a default value.
    ///</summary>
    ///<param name="service">Protocol to look up.</param>
    ///<param name="defaultValue">Default value if a port number cannot be found.</param>
    ///<returns></returns>
    public int GetPort(string service, int defaultValue)
    {
      // A null service name throws here instead of returning the default value.
      if (_items.ContainsKey(service)) return _items[service];

      return defaultValue;
    }
  }
}
