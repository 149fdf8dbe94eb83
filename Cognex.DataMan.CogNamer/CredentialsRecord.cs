using System;
using System.Text;
using System.IO;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains the user name and password that a command is authorized with.
  ///</summary>
  ///<remarks>
  ///On the wire: the user name with a one-byte length, then the password as
  ///<see cref="CryptoUtils.AVEncrypt(string)"/> encodes it. The properties hold the plain values.
  ///To check its type, use the <see cref="CogNamerRecord.Type"/> property.
  ///When the record is in a CogNamer response, iterate through its records to get a particular
  ///record type instead of guess by iterate index.
  ///</remarks>
  public class CredentialsRecord : CogNamerRecord
  {
    ///<summary>
    ///Gets the user name.
    ///</summary>
    public string UserName { get; private set; }

    ///<summary>
    ///Gets the password.
    ///</summary>
    public string Password { get; private set; }

    private CredentialsRecord()
    {
      Type = RecordType.Credentials;
      UserName = "";
      Password = "";
    }

    ///<summary>
    ///Creates a CredentialsRecord object from a user name and password.
    ///</summary>
    ///<param name="userName">User name.</param>
    ///<param name="password">Password.</param>
    public CredentialsRecord(string userName, string password) : this()
    {
      UserName = userName;
      Password = password;
    }

    ///<summary>
    ///Deserializing constructor. Generally, this constructor is dynamically invoked by reading
    ///data off the network.
    ///</summary>
    ///<param name="recordBytes">Deserializing bytes.</param>
    public CredentialsRecord(byte[] recordBytes) : this()
    {
      if (recordBytes.Length == 0 || recordBytes.Length < 1 + recordBytes[0])
        return;

      var userNameLength = recordBytes[0];
      UserName = SerializationUtils.GetStringFromAllInputBytes(recordBytes[1..(1 + userNameLength)]);
      Password = SerializationUtils.GetStringFromAllInputBytes(CryptoUtils.AVDecrypt(recordBytes[(1 + userNameLength)..]));
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      var userName = SerializationUtils.GetBytesWithoutLength(UserName);
      var password = CryptoUtils.AVEncrypt(Password);
      var payload = new MemoryStream();
      payload.WriteByte((byte)userName.Length);
      payload.Write(userName, 0, userName.Length);
      payload.Write(password, 0, password.Length);
      CogNamerRecord.Serialize(Type, payload.ToArray(), output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(500);
      sb.AppendFormat("CredentialsRecord={{");
      sb.AppendFormat("UserName={0}, Password=<...>", UserName);
      sb.AppendFormat("}}");
      return sb.ToString();
    }
  }
}
