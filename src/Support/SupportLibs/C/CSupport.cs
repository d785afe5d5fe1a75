/*
 * Gives managed arrays C-style fill and copy helpers. Lengths are clamped to the array bounds
 * instead of throwing, and a len of 0 means the whole array; memcpy takes it from the source. All
 * memcpy overloads funnel into the four-argument form, which does the clamping.
 */
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Support.Interfaces;
using System;
using System.Text;

namespace Ru.RenleRen.Support.SupportLibs.C
{
  public static class CSupport
  {

    public static void memset<T>(this T[] arr, T val, int len = 0)
    {
      memset(arr, 0, val, len);
    }

    public static void memset<T>(this T[] arr, UInt32 offset, T val, int len = 0)
    {
      if (len == 0)
      {
        len = arr.Length;
      }
      // Shortens the fill so it ends at the array end. An offset past the end makes len negative,
      // and then nothing is written.
      if (offset + len > arr.Length)
      {
        len = (int)(arr.Length - offset);
      }
      for (UInt32 i = 0; i < len; i++)
      {
        arr[offset + i] = val;
      }
    }

    public static void strcpy(this byte[] arr, UInt32 offset, string s)
    {
      // ASCII encoding turns non-ASCII characters into '?'. No terminating zero is written, and
      // copying stops at the end of arr.
      byte[] ss = Encoding.ASCII.GetBytes(s);
      for (UInt32 i = 0; (i + offset) < arr.Length && i < ss.Length; i++)
      {
        arr[offset + i] = ss[i];
      }
    }

    public static void memcpy<T>(this T[] target, T[] source, Int32 len = 0)
    {
      if (len == 0)
      {
        len = source.Length;
      }
      memcpy(target, 0, source, 0u, len);
    }

    public static void memcpy<T>(this T[] target, T[] source, UInt32 soffset, Int32 len = 0)
    {
      if (len == 0)
      {
        len = source.Length;
      }
      memcpy(target, 0, source, soffset, len);
    }

    public static void memcpy<T>(this T[] target, UInt32 toffset, T[] source, Int32 len = 0)
    {
      if (len == 0)
      {
        len = source.Length;
      }
      memcpy(target, toffset, source, 0u, len);
    }

    public static void memcpy<T>(this T[] target, UInt32 toffset, T[] source, UInt32 soffset, Int32 len = 0)
    {
      if (len == 0)
      {
        len = source.Length;
      }

      // Clamping runs in this order. For a target of 10, a source of 4, toffset 8 and len 0: len
      // becomes 4, stays 4, then drops to 2 so it fits from offset 8. Two elements are copied.
      if (len > target.Length) len = target.Length;
      if (len > source.Length) len = source.Length;

      if (toffset + len > target.Length) { len = (int)(target.Length - toffset); }
      if (soffset + len > source.Length) { len = (int)(source.Length - soffset); }

      for (UInt32 i = 0; i < len; i++)
      {
        target[toffset + i] = source[soffset + i];
      }
    }
  }
}
