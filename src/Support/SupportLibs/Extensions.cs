/*
 * Parity tests for signed and unsigned integers. BytesWordsGenericHelpers uses IsOdd on Int64
 * offsets to reject odd offsets.
 */
using System;

namespace Ru.RenleRen.Support.SupportLibs
{
  public static class Extensions
  {

    public static Boolean IsEven(this UInt16 word) { return (word % 2) == 0; }
    public static Boolean IsEven(this UInt32 word) { return (word % 2) == 0; }
    public static Boolean IsEven(this UInt64 word) { return (word % 2) == 0; }

    /// <summary>
    /// Signed IsEven compares the remainder with 0, which holds for negatives too: -4 % 2 is 0.
    /// </summary>
    public static Boolean IsEven(this Int16 word) { return (word % 2) == 0; }
    public static Boolean IsEven(this Int32 word) { return (word % 2) == 0; }
    public static Boolean IsEven(this Int64 word) { return (word % 2) == 0; }

    /// <summary>
    /// An unsigned remainder is always 0 or 1, so comparing with 1 is exact here.
    /// </summary>
    public static Boolean IsOdd(this UInt16 word) { return (word % 2) == 1; }
    public static Boolean IsOdd(this UInt32 word) { return (word % 2) == 1; }
    public static Boolean IsOdd(this UInt64 word) { return (word % 2) == 1; }

    /// <summary>
    /// For negative signed values the remainder is -1, so the test is against 0: (-3).IsOdd() is
    /// true.
    /// </summary>
    public static Boolean IsOdd(this Int16 word) { return (word % 2) != 0; }
    public static Boolean IsOdd(this Int32 word) { return (word % 2) != 0; }
    public static Boolean IsOdd(this Int64 word) { return (word % 2) != 0; }
  }
}
