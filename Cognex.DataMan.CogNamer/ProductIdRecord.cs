using System;
using System.Text;
using System.IO;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Contains an assigned, unique product Id for this camera.
  ///</summary>
  ///<remarks>
  ///This record is in factory firmware only. After construction, you may change contents using the public 
  ///<see cref="ProductId"/> property. To check its type, use the <see cref="CogNamerRecord.Type"/> property.
  ///When the record is in a CogNamer response, iterate through its records to get a particular
  ///record type instead of guess by iterate index.
  ///</remarks>
  public class ProductIdRecord : CogNamerRecord
  {
    ///<summary>
    ///Gets the factory assigned unique product Id.
    ///</summary>
    ///<returns>
    ///A product Id.
    ///</returns>
    public Int32 ProductId
    {
      get;
      private set;
    }

    private ProductIdRecord()
    {
      Type = RecordType.ProductId;
    }

    ///<summary>
    ///Creates a ProductIDRecord object from a product Id.
    ///</summary>
    ///<param name="productId">Product Id.</param>
    public ProductIdRecord(Int32 productId) : this()
    {
      ProductId = productId;
    }

    ///<summary>
    ///Creates a ProductIdRecord object from bytes. This constructor is invoked 
    ///indirectly by reading data off of the network.
    ///</summary>
    ///<param name="recordBytes">Product Id bytes.</param>
    public ProductIdRecord(byte[] recordBytes) : this()
    {
      const Int32 bytesPerInt32 = 4;
      if (bytesPerInt32 != recordBytes.Length)
        return;

      ProductId = (recordBytes[0] + (recordBytes[1] << 8) + (recordBytes[2] << 16) + (recordBytes[3] << 24));
    }

    ///<inheritdoc/>
    public override void Serialize(MemoryStream output)
    {
      var payload = new byte[4];
      payload[0] = (byte)(ProductId & 0xFF);
      payload[1] = (byte)((ProductId >> 8) & 0xFF);
      payload[2] = (byte)((ProductId >> 16) & 0xFF);
      payload[3] = (byte)((ProductId >> 24) & 0xFF);
      CogNamerRecord.Serialize(Type, payload, output);
    }

    ///<inheritdoc/>
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder(500);
        sb.AppendFormat("ProductIdRecord={{");
        sb.AppendFormat("ProductId={0}", ProductId);
        sb.AppendFormat("}}");
        return sb.ToString();
    }
  }
}
