/*
 * Converts between octal text and integers. A string is checked or parsed as a UInt16, and numbers
 * are formatted as octal digits left-padded with zeros to a minimum length. Signed and Byte values
 * go through Convert.ToString with base 8, which gives the two's-complement digits for negative
 * signed values. Unsigned 16-, 32- and 64-bit values are built digit by digit.
 */
using System;
using Ru.RenleRen.Helpers;

namespace Ru.RenleRen.Support.Converters
{
  public static class OctalConverters
  {
    public static Boolean IsUInt16Octal(this string str)
    {
      Boolean res = true;
      // The loop stops at the first character outside 0 to 7, leaving res false.
      for (Int32 i = 0; res && i < str.Length; i++)
      {
        res = (str[i] >= '0' && str[i] <= '7');
      }
      if (res)
      {
        try
        {
          // Parsing into 64 bits lets values above 177777 octal (65535) report false. Text too
          // long even for 64 bits throws OverflowException, which the catch also turns into false.
          UInt64 v = Convert.ToUInt64(str, 8);
          res = v >= 0 && v <= 65535;
        }
        catch
        {
          res = false;
        }
      }
      return res;
    }

    public static UInt16 Octal(this string str)
    {
      if (!str.IsNotNullOrEmpty())
      {
        return 0;
      }
      // Null or empty text yields 0 above. Here, a non-octal digit or a value above 177777 octal
      // throws.
      return Convert.ToUInt16(str, 8);
    }
    public static string Octal(this Byte val, Int32 len = 1)
    {
      return Convert.ToString(val, 8).PadLeft(len, '0');
    }
    public static string Octal(this Int32 val, Int32 len = 1)
    {
      return Convert.ToString(val, 8).PadLeft(len, '0');
    }
    public static string Octal(this Int64 val, Int32 len = 1)
    {
      return Convert.ToString(val, 8).PadLeft(len, '0');
    }
    public static string Octal(this UInt16 val, Int32 len = 1)
    {
      string s = "";
      do
      {
        // "060" parses to 48, the code of '0', so each remainder becomes its digit character.
        // Digits are prepended from the least significant, so 8 gives "10" and 0 gives "0".
        s = ((char)((val % 8) + "060".Octal())).ToString() + s;
        val /= 8;
      } while (val > 0);
      // PadLeft only widens. A result longer than len is returned whole, never cut.
      return s.PadLeft(len, '0');
    }
    public static string Octal(this UInt32 val, Int32 len = 1)
    {
      string s = "";
      do
      {
        s = ((char)((val % 8) + "060".Octal())).ToString() + s;
        val /= 8;
      } while (val > 0);
      return s.PadLeft(len, '0');
    }
    public static string Octal(this UInt64 val, Int32 len = 1)
    {
      string s = "";
      do
      {
        s = ((char)((val % 8) + "060".Octal())).ToString() + s;
        val /= 8;
      } while (val > 0);
      return s.PadLeft(len, '0');
    }
    public static string[] ZeroOctal(this UInt16[] vals)
    {
      string[] r = null;
      if (GenericHelpers.IsNotNull(vals) && vals.Length > 0)
      {
        r = new String[vals.Length];
        for (Int32 i = 0; i < vals.Length; i++)
        {
          // Six digits fit every UInt16 value, since the largest is 177777. A null or empty input
          // array returns null rather than an empty array.
          r[i] = Octal(vals[i], 6);
        }
      }
      return r;
    }
  }
}
