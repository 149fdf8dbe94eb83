using System;
using System.Linq;
using System.Text;
using System.IO;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains an unknown record as received from the camera.
  ///</summary>
  ///<remarks>
  ///1. Unknow Record is only used to read a response message.<br />
  ///2. This API does not obtain OEMName, SIC, or MacOUI. Use the CogNamer.TryGetDiscoveryResponder method instead.<br />
  ///3. Lease Limit and Current Lease Count properties apply to the ImageControl package only.<br />
  ///These fields are available when you use CogNamer to read a CogNamer response message,
  ///but they are not populated when you use the DiscoveryResponse class to read a DiscoveryResponse.
  ///To determine whether an image stream is available for a camera, use 
  ///the camera's IP address to create a GigEVision class. Then, query the 
  ///image stream to determine whether pictures can be acquired or whether
  ///the image stream is already in use in another application.
  ///</remarks>
  public class UnknownCognamerRecord : CogNamerRecord
  {
    ///<summary>
    ///Fetches the record serialized in a byte array.
    ///</summary>
    public byte[] RecordBytes
    {
      get;
      private set;
    }

    private UnknownCognamerRecord()
    {
      // This placeholder type is always overwritten by the public constructor.
      Type = RecordType.None;
      RecordBytes = new byte[0];
    }

    ///<summary>
    ///Create on object from known input.
    ///</summary>
    ///<param name="recordType">Record type.</param>
    ///<param name="recordBytes">Record serialized in byte array.</param>
    public UnknownCognamerRecord(RecordType recordType, byte[] recordBytes) : this()
    {
      Type = recordType;
      // The array is stored by reference, not copied. Changes the caller makes to it later show up
      // in RecordBytes and in the serialized output.
      RecordBytes = recordBytes;
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      // The original type and raw bytes are written back unchanged, so records this library does
      // not recognise survive a round trip.
      CogNamerRecord.Serialize(Type, RecordBytes, output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(500);
      sb.AppendFormat("UnknownCognamerRecord={{");
      // Only the payload length is shown, not its contents. The type is printed as unsigned hex so
      // any raw value is visible.
      sb.AppendFormat("Type=0x{0:X}, Data[{1}]=<...>", (uint)Type, RecordBytes.Length);
      sb.AppendFormat("}}");
      return sb.ToString();
    }
  }
}
