using System;
using System.Text;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl
{
  /// <summary>
  /// ODS-1 header date and time: ASCII "DDMMMYY" (7 bytes) optionally followed by "HHMMSS"
  /// (6 bytes), e.g. "05JAN83143000". A blank, NUL or unreadable field gives no date, not an error.
  /// </summary>
  [Serializable]
  public class ODS1DateTime
  {
    public const Int32 DateLength = 7;
    public const Int32 TimeLength = 6;

    private WDateTime dateTime;

    /// <summary>
    /// Reads from offset to the end of data (at most 13 bytes); 7 bytes hold the date alone.
    /// </summary>
    public ODS1DateTime(IArray<Byte> data, Int32 offset)
    {
      var sb = new StringBuilder();
      for (Int64 i = offset; i < data.Length && sb.Length < DateLength + TimeLength; i++)
        sb.Append((Char)data[i]);
      dateTime = Decode(sb.ToString());
    }

    public ODS1DateTime(WDateTime value)
    {
      dateTime = value;
    }

    public WDateTime DateTime => dateTime;

    /// <summary>
    /// "DD-MMM-YYYY", empty when there is no date.
    /// </summary>
    public String Date => dateTime.Date.DisplayDate;

    /// <summary>
    /// "HH:MM", empty when there is no time (a date-only field, or midnight).
    /// </summary>
    public String HourMin => dateTime.Time.DisplayHourMin;

    public override String ToString() => (Date + " " + HourMin).Trim();

    /// <summary>
    /// Years are two characters after 1900; a tens character past '9' (':' = 10) gives 2000 and
    /// later, so "01JAN:3" is 1-JAN-2003, and two digits below 70 are 20yy, as the file system
    /// writes them.
    /// </summary>
    public static WDateTime Decode(String s)
    {
      var res = new WDateTime { Date = WDate.UnknownDate, Time = WTime.ZeroTime };
      if (s.Length < DateLength) return res;

      Int32 month = Array.IndexOf(WDate.Months, s.Substring(2, 3));
      UInt32 day, hour, minute, second;
      if (month < 0 || !Digits(s, 0, out day) || s[5] < '0' || !IsDigit(s[6])) return res;
      Int32 year = (s[5] - '0') * 10 + (s[6] - '0');
      var date = new WDate { Year = (UInt32)(1900 + (year < 70 ? year + 100 : year)), Month = (UInt32)month, Day = day };
      if (!date.IsDateGood) return res;
      res.Date = date;

      if (s.Length >= DateLength + TimeLength && Digits(s, 7, out hour) && Digits(s, 9, out minute) && Digits(s, 11, out second))
      {
        var time = new WTime { Hour = hour, Minute = minute, Second = second };
        if (time.IsTimeGood) res.Time = time;
      }
      return res;
    }

    /// <summary>
    /// The 13 bytes of date and time; a field of 7 bytes takes the first 7. No date gives zeros.
    /// </summary>
    public static explicit operator Byte[](ODS1DateTime d)
    {
      var res = new Byte[DateLength + TimeLength];
      var date = d.dateTime.Date;
      if (date.IsDateGood && date.Year >= 1900)
      {
        var y = date.Year - 1900;
        var t = d.dateTime.Time;
        var s = date.Day.ToString("00") + WDate.Months[date.Month] + (Char)('0' + y / 10) + (Char)('0' + y % 10)
              + t.Hour.ToString("00") + t.Minute.ToString("00") + t.Second.ToString("00");
        Encoding.ASCII.GetBytes(s, 0, res.Length, res, 0);
      }
      return res;
    }

    private static Boolean IsDigit(Char c) => c >= '0' && c <= '9';

    private static Boolean Digits(String s, Int32 at, out UInt32 value)
    {
      value = 0;
      if (!IsDigit(s[at]) || !IsDigit(s[at + 1])) return false;
      value = (UInt32)((s[at] - '0') * 10 + (s[at + 1] - '0'));
      return true;
    }
  }
}
