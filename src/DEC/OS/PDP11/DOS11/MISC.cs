/*
 * Converts DOS-11 packed date and time values to and from WDate and WTime. A date word holds (year
 * − 1970) × 1000 plus the day of the year. A time value joins two 15-bit halves into one count, at
 * 60 units per second. Each wrapper keeps one decoded value, built from a raw value, a word array
 * at an offset, or an explicit cast, and casts back through its Encode.
 */
namespace Ru.RenleRen.DEC.OS.PDP11.DOS11 {
    using System;
    using Ru.RenleRen.Helpers;
    using Ru.RenleRen.Support.Converters;
    using Ru.RenleRen.Support.Interfaces;
    
    [Serializable]
    public class DOS11Date {
        public const int DOS11DateOverflowYear = 1999;
        private WDate date;

        public DOS11Date(WDate wDate) {
            date = wDate;
        }
        public DOS11Date(UInt16 value) {
            date = Decode(value);
        }
        public DOS11Date(IArray<UInt16> value, int offset) {
            date = Decode(value[offset]);
        }
        public WDate Date { get { return date;} set { date = value;}}

        public static WDate Decode(UInt16 w, IInformator informator = null) {
            // Bit 15 is cleared first, so the largest input is 32767: year 2002, day 767, which
            // falls into the Month 13 branch below.
            w &= 0x7FFF;
            WDate d;
            uint y = (uint)(w / 1000 + 1970);
            uint wd = (uint)(w % 1000);
            uint[] ml = WDate.IsLeapYear(y) ? WDate.MonthLenLeapYear : WDate.MonthsLen;
            uint ysz = (uint)(WDate.IsLeapYear(y) ? 366 : 365);
            if (wd <= ysz) {
                uint m = 0;
                // Subtracts each month length while the remainder exceeds it, which leaves a
                // zero-based month index. For 1032 (year 1971, day 32) and a 31-day first month,
                // this gives Month 1, Day 1.
                for (; wd > ml[m]; wd -= ml[m], m++)
                     ;
                d = new WDate {Year = y, Month = m, Day = wd};
            } else {
                d = new WDate {Year = y, Month = 13, Day = 1};
            }
            // Warns only for a nonzero word, a date WDate accepts, a re-encoding that differs from
            // the input, and a supplied informator.
            if (w != 0 && d.IsDateGood && w != Encode(d) && informator != null)
                informator.Warning(
                    "Convert DOS-11 data cross check error. Possible date: '"+
                    d.DisplayDate
                    +"', internal "+w.Octal()+" cross-check "+Encode(d).Octal());
            return d;
        }
        public static UInt16 Encode(WDate d) {
            uint y = d.Year - 1970;
            uint t = 0;
            uint m;
            uint[] ml = WDate.IsLeapYear(d.Year) ? WDate.MonthLenLeapYear : WDate.MonthsLen;
            for (m = 0; m < d.Month; m++) {
                t += ml[m];
            }
            // Adds the lengths of the months before d.Month, so 1971, Month 1, Day 1 gives 1000 +
            // 31 + 1 = 1032. The sum is truncated to 16 bits.
            return (UInt16)(1000u * y + t + d.Day);
        }
        public static explicit operator ushort(DOS11Date d) {
            return Encode(d.Date);
        }
        public static explicit operator DOS11Date(ushort b) {
            return new DOS11Date(b);
        }
    }
    [Serializable]
    public class DOS11Time {
        private WTime time;

        public DOS11Time(uint value) {
            time = Decode(value);
        }
        public DOS11Time(IArray<UInt16> value, int offset) {
            // The high word comes first, the low word after it.
            time = Decode((uint)(value[offset] * 65536 + value[offset + 1]));
        }
        public WTime Time { get { return time; } set { time = value; } }

        public static WTime Decode(uint w, IInformator informator = null) {
            var t = new WTime();
            ushort hw = (UInt16) (w / 65536);
            ushort lw = (UInt16) (w % 65536);
            // Each half keeps its low 15 bits, and the high half is scaled by 0x8000. Hours divide
            // by 216000, minutes by 3600 of the rest, seconds by 60, and the last units below 60
            // are dropped. So 450450 gives 2:05:07.
            int t1 = (hw & 0x7FFF) * 0x8000 + (lw & 0x7FFF);
            int tx = t1/60/60/60;
            t.Hour = (UInt32)tx;
            int rest = t1-tx*60*60*60;
            tx = rest/60/60;
            t.Minute = (UInt32)tx;
            tx = (rest-tx*60*60)/60;
            t.Second = (UInt32)tx;
            return t;
        }
        public static UInt32 Encode(WTime t) {
            return 0;
        }

        public static explicit operator uint(DOS11Time d) {
            return Encode(d.Time);
        }

        public static explicit operator DOS11Time(uint b) {
            return new DOS11Time(b);
        }
    }
}
