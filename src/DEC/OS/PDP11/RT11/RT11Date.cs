/*
 * Converts between the packed RT-11 16-bit date word and WDate, with zero meaning no date in both
 * directions.
 */
using System;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Types.MappedArrays.Attributes;
using Ru.RenleRen.DEC.OS.PDP11.RT11.SYSTEM;

namespace Ru.RenleRen.DEC.OS.PDP11.RT11
{
    [Serializable]
    public class RT11Date
    {
        WDate date;	//RT-11 date
        public RT11Date(UInt16 value)
        {
            // No informator is passed here, so no cross-check warning can be raised.
            date = Decode(null, value);
        }
        public WDate Date
        {
            get { return date; }
            set { date = value; }
        }
        public UInt16 RT11Format()
        {
            return Encode(date);
        }
        public static WDate Decode(IInformator informator, UInt16 w)
        {
            WDate result;
	if (w != 0) {
            // The word packs four fields: bits 0-4 hold years past 1972, bits 14-15 add 32-year
            // epochs, bits 5-9 hold the day, and bits 10-13 hold the month one higher than
            // WDate's. For example, 3562 = 3<<10 | 15<<5 | 10 gives year 1982, Month 2, Day 15.
            UInt32 year = 1972u + (w & 0x1fu) + (uint)(32*((w >> 14) & 0x3));
            UInt32 month = (uint)(((w >> 10) & 0x0f) - 1);
            UInt32 day = (uint)(((w >> 5) & 0x1f) - 0);
            result = new WDate() { Year = year, Month = month, Day = day };
    } else {
            result = new WDate();
    }
    // Only a good date with an informator is re-encoded; a mismatch is reported as a warning, not
    // an error.
    if (((w != 0) && result.IsDateGood)) {
        if ((w != Encode(result))  && (informator != null)) {
            informator.Warning("Convert RT-11 data cross check error. Possible date: '" + result.DisplayDate + "', internal " + OctalConverters.Octal(w, 1) + " cross-check " + OctalConverters.Octal(Encode(result), 1));
        }
  }
            return result;
        }
        public static UInt16 Encode(WDate t)
        {
            UInt16 result = 0;
	// A date with none (the unknown date or ZeroDate) encodes as zero, so it round-trips with Decode's zero case.
	if (t.HasDate) {
            UInt32 year = t.Year - 1972;
            // Years beyond one 32-year span go to the top two bits: 2010 gives 38, which is epoch
            // 1 with remainder 6.
            UInt32 year_base = year / 32;
            year = year % 32;
            result = (UInt16)((year_base << 14) | year | ((t.Month+1) << 10) | (t.Day << 5));
    } else {
        result = 0;
    }
            return result;
        }
        public static explicit operator UInt16(RT11Date d)
        {
            return RT11Date.Encode(d.Date);
        }
        public static explicit operator RT11Date(UInt16 b)
        {
            return new RT11Date(b);
        }
    }
}
