using System;
using System.Text;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Not user available.
  ///</summary>
  internal sealed class CryptoUtils
  {
    //Values for a Linear congruential random number generator (LCG).
    private const Int32 _multiplier = 3417;
    /// <summary>
    /// Multiplication by these constants wraps under the default unchecked arithmetic. In a checked
    /// context it would throw.
    /// </summary>
    private const Int32 _adder = 23;
    private const Int32 _randMask = 0x00000FE0;

    private class SeedValue
    {
      internal Int32 Seed;
      internal Int32 Value;
    }


    //Values for control the size of the output
    private const Int32 _offset0 = 26;
    private const Int32 _offsetUs = 36; // _    UNSCORE
    private const Int32 _offsetMinus = 37; // -    DASH
    private const Int32 _offsetA = 38; // A... Z

    //lookup values to encode/decode with
    private static readonly byte[] _lut;

    // Initializes an instance of the CryptoUtils class.
    //
    static CryptoUtils()
    {
      // This table is the inverse of GetOffset. Indexes 0-25 hold 'a'-'z', 26-35 hold '0'-'9', 36
      // holds '_', 37 holds '-', and 38-63 hold 'A'-'Z'.
      _lut = new byte[64];
      Int32 currentIndex = 0;
      for (var i = 97; i <= 122; i++)
      {
        _lut[currentIndex] = (byte)i;
        currentIndex++;
      }
      for (var i = 48; i <= 57; i++)
      {
        _lut[currentIndex] = (byte)i;
        currentIndex++;
      }
      _lut[currentIndex++] = 95; // _
      _lut[currentIndex++] = 45; // -
      for (var i = 65; i <= 90; i++)
      {
        _lut[currentIndex] = (byte)i;
        currentIndex++;
      }
    }

    // Performs an octal (subset of base64) encryption on a given string.
    //
    public static byte[] AVEncrypt(string src)
    {
      // Null and empty input both give an empty array, never null.
      if (string.IsNullOrEmpty(src))
        return new byte[0];
      return AVEncrypt(Encoding.UTF8.GetBytes(src));
    }

    // Encrypts an array of bytes, using Octal (subset of Base64) encryption.
    //
    public static byte[] AVEncrypt(byte[] str)
    {
      if (str == null || str.Length == 0)
        return new byte[0];
      // account for the seed value that is encoded into the source
      var target = new byte[str.Length + 1];
      var v = new SeedValue();

      Random r = new Random();
      // The seed is in 1..63, never 0. That keeps _lut[seed] in range, and AVRandom needs a
      // nonzero seed to reseed.
      v.Seed = (int)(r.NextDouble() * 63) + 1;

      target[0] = _lut[v.Seed];

      // This first call loads Value from the seed. Clearing Seed afterwards makes later calls
      // continue the sequence instead of restarting it.
      AVRandom(v); // if we don't spin the reel, this algorithm isn't very elegant
      v.Seed = 0;
      for (var a = 0; a < str.Length; a++)
      {
        var Valgator = AVRandom(v) % 64;
        var Xvalue = GetOffset(str[a]);
        // Bytes outside the 64-character set get a negative offset and are written unchanged.
        // AVDecrypt must keep this same pass-through rule.
        target[a + 1] = Xvalue < 0 ? (byte)-Xvalue : _lut[(Valgator + Xvalue) % 64];
      }
      return target;
    }

    // Performs an octal (subset of Base64) Decryption on a given string.
    //
    public static string AVDecrypt(string src)
    {
      if (string.IsNullOrEmpty(src))
        return string.Empty;

      // Each char is narrowed to a byte. The result maps back byte-for-byte to chars, with no
      // UTF-8 decoding.
      var chars = src.ToCharArray();
      var encrypt = new byte[chars.Length];

      for (var i = 0; i < chars.Length; i++)
        encrypt[i] = (byte)chars[i];

      var decrypt = AVDecrypt(encrypt);
      var decryptchar = new char[decrypt.Length];
      for (var i = 0; i < decrypt.Length; i++)
        decryptchar[i] = (char)decrypt[i];

      return new string(decryptchar);
    }

    // Decrypts an array of bytes that were encrypted with the avEncrypt method, using Octal (subset of Base64) encryption.
    //
    public static byte[] AVDecrypt(byte[] encrypt)
    {
      if (encrypt == null || encrypt.Length == 0)
        return new byte[0];

      // Byte 0 only carries the seed, so the output is one shorter than the input.
      var target = new byte[encrypt.Length - 1];

      var v = new SeedValue();
      v.Seed = GetOffset(encrypt[0]);

      // This must repeat AVEncrypt's reseed steps exactly, or every key offset shifts.
      AVRandom(v); // if we don't spin the reel, this algorithm isn't very elegant
      v.Seed = 0;
      // we skip the first byte since that is our encoded seed value
      for (int i = 1; i < encrypt.Length; i++)
      {
        var Valgator = AVRandom(v) % 64;
        var char0 = GetOffset(encrypt[i]);
        if (char0 >= 0)
        {
          var bounder = char0 - Valgator;
          // bounder is never below -63, so adding 64 once brings it into 0..63.
          int bds = bounder < 0 ? bounder + 64 : bounder;
          target[i - 1] = _lut[bds];
        }
        else target[i - 1] = (byte)-char0;
      }
      return target;
    }

    private static Int32 AVRandom(SeedValue v)
    {
      if (v.Seed != 0)
        v.Value = -1*v.Seed;
      v.Value = v.Value*_multiplier + _adder;
      // The mask keeps bits 5-11. After the shift the result is a non-negative even number up to
      // 254, which callers reduce with % 64.
      return URShift(v.Value & _randMask, 4);
    }

    #region Helper Methods

    private static Int32 URShift(Int32 number, Int32 bits)
    {
      if (number >= 0)
        return number >> bits;

      return (number >> bits) + (2 << ~bits);
    }

    private static Int32 GetOffset(byte b)
    {
      var c = b & 0xFF;
      if (c >= 'a' && c <= 'z') return c - 'a';
      if (c >= 'A' && c <= 'Z') return c - 'A' + _offsetA;
      if (c >= '0' && c <= '9') return c - '0' + _offset0;
      if (c == '_') return _offsetUs;
      if (c == '-') return _offsetMinus;
      // Characters outside the set return their negated code to mark them as not encoded.
      return -c;
    }

    #endregion
  }
}
