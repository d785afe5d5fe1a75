/*
 * Reads and writes 16-bit values, and reads 32- and 64-bit unsigned values, at a byte offset in
 * either a byte array or an IArray<Byte>. The byte orders are little-endian, big-endian, and a
 * word order where each pair of bytes is little-endian but earlier pairs are more significant.
 * Most methods require an even offset and throw ArgumentException otherwise.
 * GetLBEDWordNoWordRound, GetBBEWord and GetBWEWord take any offset. The fixed-size word-ordered
 * readers delegate to GetBWEWord. Range checks are left to the array indexer.
 */
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.SupportLibs;
using System;

namespace Ru.RenleRen.Support.Converters
{
  public static class BytesWordsGenericHelpers
  {
    public static UInt16 GetLEWord(this IArray<Byte> arr, Int64 offset)
    {
      if (offset.IsOdd())
      {
        throw new ArgumentException("Odd index");
      }
      else
      {
        // The byte at offset is the low half, so bytes 34 12 give 0x1234; the sum is at most
        // 65535, so the cast never truncates.
        return (ushort)((arr[offset + 1] * 256) + (arr[offset]));
      }
    }

    public static UInt16 GetLEWord(this Byte[] arr, Int64 offset)
    {
      if (offset.IsOdd())
      {
        throw new ArgumentException("Odd index");
      }
      else
      {
        return (ushort)((arr[offset + 1] * 256) + (arr[offset]));
      }
    }

    /// <summary>
    /// Writes the low byte at offset and the high byte after it, the inverse of GetLEWord.
    /// </summary>
    public static void PutLEWord(this IArray<Byte> arr, Int64 offset, UInt16 value)
    {
      if (offset.IsOdd())
      {
        throw new ArgumentException("Odd index");
      }
      else
      {
        arr[offset] = (byte)(value & 0xFF);
        arr[offset + 1] = (byte)(value >> 8);
      }
    }

    public static void PutLEWord(this Byte[] arr, Int64 offset, UInt16 value)
    {
      if (offset.IsOdd())
      {
        throw new ArgumentException("Odd index");
      }
      else
      {
        arr[offset] = (byte)(value & 0xFF);
        arr[offset + 1] = (byte)(value >> 8);
      }
    }

    public static UInt16 GetBEWord(this IArray<Byte> arr, Int64 offset)
    {
      if (offset.IsOdd())
      {
        throw new ArgumentException("Odd index");
      }
      else
      {
        // The byte at offset is the high half, so bytes 12 34 give 0x1234.
        return (ushort)((arr[offset] * 256) + (arr[offset + 1]));
      }
    }

    public static UInt16 GetBEWord(this Byte[] arr, Int64 offset)
    {
      if (offset.IsOdd())
      {
        throw new ArgumentException("Odd index");
      }
      else
      {
        return (ushort)((arr[offset] * 256) + (arr[offset + 1]));
      }
    }

    /// <summary>
    /// Writes the high byte at offset and the low byte after it, the inverse of GetBEWord.
    /// </summary>
    public static void PutBEWord(this IArray<Byte> arr, Int64 offset, UInt16 value)
    {
      if (offset.IsOdd())
      {
        throw new ArgumentException("Odd index");
      }
      else
      {
        arr[offset + 1] = (byte)(value & 0xFF);
        arr[offset + 0] = (byte)(value >> 8);
      }
    }

    public static void PutBEWord(this Byte[] arr, Int64 offset, UInt16 value)
    {
      if (offset.IsOdd())
      {
        throw new ArgumentException("Odd index");
      }
      else
      {
        arr[offset + 1] = (byte)(value & 0xFF);
        arr[offset + 0] = (byte)(value >> 8);
      }
    }

    public static UInt32 GetLBEDWord(this IArray<Byte> arr, Int64 offset)
    {
      if (offset.IsOdd())
      {
        throw new ArgumentException("Odd index");
      }
      else
      {
        // Bytes 01 02 03 04 give 0x04030201. The upper three bytes are summed as Int32, which
        // holds at most 0xFFFFFF. The cast to UInt32 comes before the last multiply by 256, so a
        // top byte above 0x7F does not overflow Int32.
        return ((UInt32)(((arr[offset + 3] * 256) + arr[offset + 2]) * 256 + arr[offset + 1]) * 256 + arr[offset]);
      }
    }

    /// <summary>
    /// Same little-endian result as GetLBEDWord, but with no alignment check, so odd offsets are
    /// accepted.
    /// </summary>
    public static UInt32 GetLBEDWordNoWordRound(this IArray<Byte> arr, Int64 offset)
    {
      return ((UInt32)(((arr[offset + 3] * 256) + arr[offset + 2]) * 256 + arr[offset + 1]) * 256 + arr[offset]);
    }

    public static UInt32 GetBBEDWord(this IArray<Byte> arr, Int64 offset)
    {
      if (offset.IsOdd())
      {
        throw new ArgumentException("Odd index");
      }
      else
      {
        // Big-endian double word: bytes 01 02 03 04 give 0x01020304.
        return ((UInt32)(((arr[offset] * 256) + arr[offset + 1]) * 256 + arr[offset + 2]) * 256 + arr[offset + 3]);
      }
    }

    /// <summary>
    /// Little-endian 16-bit words with the lower-addressed word most significant (PDP-11 order
    /// of a double word, high word first): bytes 01 02 03 04 give 0x02010403.
    /// </summary>
    public static UInt32 GetBWEDWord(this IArray<Byte> arr, Int64 offset)
    {
      if (offset.IsOdd())
      {
        throw new ArgumentException("Odd index");
      }
      else
      {
        return (UInt32)arr.GetBWEWord(offset, 4);
      }
    }

    public static UInt64 GetTWord(this IArray<Byte> arr, Int64 offset)
    {
      if (offset.IsOdd())
      {
        throw new ArgumentException("Odd index");
      }
      else
      {
        // Uses the same word order as GetBWEDWord over eight bytes, so bytes 01 through 08 give
        // 0x0201040306050807.
        return arr.GetBWEWord(offset, 8);
      }
    }

    /// <summary>
    /// Big-endian value of len bytes. The loop starts at the last byte with weight 1 and multiplies
    /// the weight by 256 per byte, so bytes 01 02 03 with len 3 give 0x010203. A len of zero or
    /// less returns 0.
    /// </summary>
    public static UInt64 GetBBEWord(this IArray<Byte> arr, Int64 offset, Int64 len)
    {
      UInt64 res = 0;
      UInt64 k = 1;
      for (Int64 i = len - 1; i >= 0; i--)
      {
        res = arr[offset + i] * k + res;
        k *= 256;
      }
      return res;
    }

    /// <summary>
    /// Pairs of bytes form little-endian words, earlier words more significant: bytes 01 02 03 04
    /// give 0x02010403; an odd final byte becomes the top part.
    /// </summary>
    public static UInt64 GetBWEWord(this IArray<Byte> arr, Int64 offset, Int64 len)
    {
      UInt64 res = 0;
      UInt64 k = 1;
      // For an even len the last pair starts at len-2; for an odd len it starts at len-3, leaving
      // the final byte for the block below. With len 5 and bytes 01 to 05, the pairs yield
      // 0x02010403 and k reaches 2^32, so the result is 0x0502010403.
      for (Int64 i = len - 2 - (len & 1); i >= 0; i -= 2)
      {
        res = (arr[offset + i + 1] * 256ul + arr[offset + i]) * k + res;
        k *= 65536;
      }
      if (len.IsOdd())
      {
        res = arr[offset + len - 1] * k + res;
      }
      return res;
    }
  }
}
