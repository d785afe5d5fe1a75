/*
 * Turns a byte array into uppercase hexadecimal text, two digits per byte with no separator, so {
 * 0x0A, 0xFF } gives "0AFF"; a null array throws ArgumentNullException.
 */
using Ru.RenleRen.Helpers;
using System;
using System.Text;

namespace Ru.RenleRen.Support.Converters
{
  public static class ByteConverters
  {
    public static String BytesToString(this byte[] value)
    {
      if (GenericHelpers.IsNotNull(value))
      {
        StringBuilder sb = new StringBuilder();
        for (Int32 i = 0; i < value.Length; i++)
        {
          sb.AppendFormat("{0:X2}", value[i]);
        }
        return sb.ToString();
      }
      else
      {
        throw new ArgumentNullException(nameof(value));
      }

    }
  }
}
