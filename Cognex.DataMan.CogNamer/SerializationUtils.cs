using System.Text;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Converts record text to and from its bytes on the wire (UTF-8).
  ///</summary>
  public static class SerializationUtils
  {
    ///<summary>
    ///Gets the UTF-8 bytes of a string, without a length; null gives no bytes.
    ///</summary>
    ///<param name="value">String to convert.</param>
    public static byte[] GetBytesWithoutLength(string value)
    {
      return Encoding.UTF8.GetBytes(value ?? string.Empty);
    }

    ///<summary>
    ///Reads all the given bytes as one UTF-8 string.
    ///</summary>
    ///<param name="bytes">Bytes to read.</param>
    public static string GetStringFromAllInputBytes(byte[] bytes)
    {
      return Encoding.UTF8.GetString(bytes);
    }
  }
}
