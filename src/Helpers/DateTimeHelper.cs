/*
 * Holds calendar dates and clock times as plain unsigned fields that may be out of range, and
 * checks, formats and converts them. WDate keeps Month zero-based (0 is JAN) and Day one-based;
 * every conversion from DateTime subtracts one from the month, and every conversion back adds it.
 * Validity is chained: a day is good only if its month is, and a month only if its year is, and
 * WTime chains hour, minute and second the same way. WDateTime pairs one WDate with one WTime and
 * combines their checks and fallbacks.
 */
using System;
using System.Globalization;

namespace Ru.RenleRen.Helpers
{
    [Serializable]
    public class WDate
    {
        /// <summary>
        /// Days per month indexed by the zero-based Month; IsDayGood picks this table or the
        /// leap-year one.
        /// </summary>
        public static readonly uint[] MonthsLen = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
        public static readonly uint[] MonthLenLeapYear = { 31, 29, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
        /// <summary>
        /// Upper-case month abbreviations indexed by Month, used by DisplayDate.
        /// </summary>
        public static readonly string[] Months = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };

        public uint Year;
        public uint Month;
        public uint Day;

        /// <summary>
        /// Each read builds a new object, so a caller may change the result without touching other
        /// holders.
        /// </summary>
        public static WDate ZeroDate
        {
            get
            {
                return new WDate() { Year = 1, Month = 0, Day = 1 };
            }
        }

        public static WDate ZeroDate1972
        {
            get
            {
                return new WDate() { Year = 1972, Month = 0, Day = 1 };
            }
        }

        /// <summary>
        /// All zeros: HasDate is false and IsYearGood fails, so DisplayDate is empty and DateTime
        /// falls back to 0001-01-01.
        /// </summary>
        public static WDate UnknownDate
        {
            get
            {
                return new WDate() { Year = 0, Month = 0, Day = 0 };
            }
        }

        /// <summary>
        /// Example: 15 March 1975 gives Year 1975, Month 2, Day 15.
        /// </summary>
        public static WDate Convert(DateTime dateTime)
        {
            return new WDate()
            {
                Year = (uint)dateTime.Year,
                Month = (uint)(dateTime.Month - 1),
                Day = (uint)dateTime.Day
            };
        }


        /// <summary>
        /// Accepts only day-month-year text with a three-letter month in the invariant culture,
        /// such as 05-Mar-1975; text that does not parse gives UnknownDate.
        /// </summary>
        public static WDate Convert(string date)
        {
            var res = UnknownDate;
            var isOK = DateTime.TryParseExact(date, "dd-MMM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt);
            if (isOK)
            {
                res = new WDate
                {
                    Year = (uint)dt.Year,
                    Month = (uint)(dt.Month - 1),
                    Day = (uint)dt.Day
                };
            }

            return res;
        }
        /// <summary>
        /// Reads the local clock, with the same month shift as Convert.
        /// </summary>
        public static WDate Now
        {
            get
            {
                var dateTime = DateTime.Now;
                return new WDate()
                {
                    Year = (uint)(dateTime.Year),
                    Month = (uint)(dateTime.Month - 1),
                    Day = (uint)dateTime.Day
                };
            }
        }
        /// <summary>
        /// Gregorian rule: 2000 is a leap year, 1900 is not.
        /// </summary>
        public static bool IsLeapYear(uint y)
        {
            return ((y % 4) == 0 && (y % 100) != 0) || (y % 400) == 0;
        }

        /// <summary>
        /// Year 1 with Month 0 and Day 1 or 0 still counts as empty, so both ZeroDate and
        /// UnknownDate give no date.
        /// </summary>
        public bool HasDate
        {
            get
            {
                return (Year > 1) || (Month != 0) || (Day > 1);
            }
        }

        /// <summary>
        /// Same as IsDayGood, which already requires a good year and month.
        /// </summary>
        public bool IsDateGood
        {
            get
            {
                return IsDayGood;
            }
        }

        /// <summary>
        /// Accepts 1 to 9999, the year range DateTime can hold.
        /// </summary>
        public bool IsYearGood
        {
            get
            {
                return (0 < Year) && (Year <= 9999);
            }
        }

        /// <summary>
        /// Requires a good year as well; Month runs 0 to 11.
        /// </summary>
        public bool IsMonthGood
        {
            get
            {
                return IsYearGood && (0 <= Month) && (Month <= 11);
            }
        }

        /// <summary>
        /// Checks Day against the month's length in this year. Example: Year 1900, Month 1, Day 29
        /// fails because 1900 is not a leap year, while the same day in 2000 passes.
        /// </summary>
        public bool IsDayGood
        {
            get
            {
                var res = false;
                if (IsMonthGood && (0 < Day))
                {
                    var days = IsLeapYear(Year) ? MonthLenLeapYear : MonthsLen;
                    res = Day <= days[Month];
                }
                return res;
            }
        }

        /// <summary>
        /// Formats as dd-MMM-yyyy with an upper-case month, e.g. 05-MAR-1975; a bad part shows as
        /// xx, xxx or xxxx, so Day 30 in Month 1 of 1975 gives xx-FEB-1975. Because the checks are
        /// chained, a bad year also blanks the month and day.
        /// </summary>
        public string DisplayDate
        {
            get
            {
                if (!HasDate) return string.Empty;

                return Cnv2(IsDayGood, Day) + "-" + CnvMonth(IsMonthGood, Month) + "-" + Cnv4(IsYearGood, Year);
            }
        }

        /// <summary>
        /// Each part that fails its check falls back to year 1, January or day 1. These fallbacks
        /// keep every argument within DateTime's range, so the constructor does not throw, and the
        /// zero-based Month gets its one added back.
        /// </summary>
        public DateTime DateTime
        {
            get
            {
                var y = 1;
                var m = 0;
                var d = 1;
                if (IsYearGood) y = (int)Year;
                if (IsMonthGood) m = (int)Month;
                if (IsDayGood) d = (int)Day;
                return new DateTime(y, m + 1, d);
            }
        }

        private string Cnv2(bool isGood, uint value)
        {
            return isGood ? value.ToString("00") : "xx";
        }

        private string Cnv4(bool isGood, uint value)
        {
            return isGood ? value.ToString("0000") : "xxxx";
        }

        private string CnvMonth(bool isGood, uint value)
        {
            return isGood ? Months[value] : "xxx";
        }
    }


    [Serializable]
    public class WTime
    {
        public uint Hour;
        public uint Minute;
        public uint Second;

        public static WTime ZeroTime
        {
            get
            {
                return new WTime() { Hour = 0, Minute = 0, Second = 0 };
            }
        }

        public static WTime Convert(DateTime dateTime)
        {
            return new WTime()
            {
                Hour = (uint)dateTime.Hour,
                Minute = (uint)dateTime.Minute,
                Second = (uint)dateTime.Second
            };
        }

        public static WTime Now
        {
            get
            {
                var dateTime = DateTime.Now;
                return new WTime()
                {
                    Hour = (uint)dateTime.Hour,
                    Minute = (uint)dateTime.Minute,
                    Second = (uint)dateTime.Second
                };
            }
        }

        /// <summary>
        /// Midnight, all zeros, counts as no time, so DisplayTime and DisplayHourMin give empty
        /// strings for it.
        /// </summary>
        public bool HasTime
        {
            get
            {
                return (Hour != 0) || (Minute != 0) || (Second != 0);
            }
        }

        public bool IsTimeGood
        {
            get
            {
                return IsSecondGood;
            }
        }

        public bool IsHourGood
        {
            get
            {
                return (0 <= Hour) && (Hour <= 23);
            }
        }

        public bool IsMinuteGood
        {
            get
            {
                return IsHourGood && (0 <= Minute) && (Minute <= 59);
            }
        }

        /// <summary>
        /// Chained like WDate: a second is good only if its minute and hour are, so Hour 24 marks
        /// the minutes and seconds bad too.
        /// </summary>
        public bool IsSecondGood
        {
            get
            {
                return IsMinuteGood && (0 <= Second) && (Second <= 59);
            }
        }

        /// <summary>
        /// Two digits per part, e.g. 09:05:00; bad parts show as xx.
        /// </summary>
        public string DisplayTime
        {
            get
            {
                if (!HasTime) return string.Empty;

                return Cnv2(IsHourGood, Hour) + ":" + Cnv2(IsMinuteGood, Minute) + ":" + Cnv2(IsSecondGood, Second);
            }
        }

        /// <summary>
        /// Same as DisplayTime without seconds; still empty when HasTime is false.
        /// </summary>
        public string DisplayHourMin
        {
            get
            {
                if (!HasTime)
                    return "";

                return Cnv2(IsHourGood, Hour) + ":" + Cnv2(IsMinuteGood, Minute);
            }
        }

        /// <summary>
        /// Puts the time on 0001-01-01, replacing any part that fails its check with zero.
        /// </summary>
        public DateTime DateTime
        {
            get
            {
                var h = 0;
                var m = 0;
                var s = 0;
                if (IsHourGood) h = (int)Hour;
                if (IsMinuteGood) m = (int)Minute;
                if (IsSecondGood) s = (int)Second;
                return new DateTime(1, 1, 1, h, m, s);
            }
        }

        private string Cnv2(bool isGood, uint value)
        {
            return isGood ? value.ToString("00") : "xx";
        }

        private string Cnv4(bool isGood, uint value)
        {
            return isGood ? value.ToString("0000") : "xxxx";
        }
    }

    [Serializable]
    public class WDateTime
    {
        public WDate Date;
        public WTime Time;

        /// <summary>
        /// Both parts are empty, so HasDateTime is false.
        /// </summary>
        public static WDateTime ZeroDate
        {
            get
            {
                return new WDateTime { Date = WDate.ZeroDate, Time = WTime.ZeroTime };
            }
        }

        public static WDateTime ZeroDate1972
        {
            get
            {
                return new WDateTime { Date = WDate.ZeroDate1972, Time = WTime.ZeroTime };
            }
        }

        public static WDateTime UnknownDate
        {
            get
            {
                return new WDateTime { Date = WDate.UnknownDate, Time = WTime.ZeroTime };
            }
        }

        public static WDateTime Convert(DateTime dateTime)
        {
            return new WDateTime
            {
                Date = new WDate()
                {
                    Year = (uint)dateTime.Year,
                    Month = (uint)(dateTime.Month - 1),
                    Day = (uint)dateTime.Day
                },
                Time = new WTime()
                {
                    Hour = (uint)dateTime.Hour,
                    Minute = (uint)dateTime.Minute,
                    Second = (uint)dateTime.Second
                }
            };
        }

        /// <summary>
        /// Reads DateTime.Now once so date and time come from the same instant; building from
        /// WDate.Now and WTime.Now separately could take them from different sides of midnight.
        /// </summary>
        public static WDateTime Now
        {
            get
            {
                var dateTime = DateTime.Now;
                return new WDateTime
                {
                    Date = new WDate()
                    {
                        Year = (uint)dateTime.Year,
                        Month = (uint)(dateTime.Month - 1),
                        Day = (uint)dateTime.Day
                    },
                    Time = new WTime()
                    {
                        Hour = (uint)dateTime.Hour,
                        Minute = (uint)dateTime.Minute,
                        Second = (uint)dateTime.Second
                    }
                };
            }
        }

        /// <summary>
        /// Date and Time must both be set before this is read; true if either part has content.
        /// </summary>
        public bool HasDateTime
        {
            get
            {
                return Date.HasDate || Time.HasTime;
            }
        }

        /// <summary>
        /// Combines both fallback rules: bad date parts become year 1, January or day 1, and bad
        /// time parts become zero. Example: Year 1975, Month 1, Day 30 with 12:00:00 gives
        /// 1975-02-01 at noon, since day 30 fails for February.
        /// </summary>
        public DateTime DateTime
        {
            get
            {
                var y = 1;
                var m = 0;
                var d = 1;
                var h = 0;
                var n = 0;
                var s = 0;
                if (Date.IsYearGood) y = (int)Date.Year;
                if (Date.IsMonthGood) m = (int)Date.Month;
                if (Date.IsDayGood) d = (int)Date.Day;
                if (Time.IsHourGood) h = (int)Time.Hour;
                if (Time.IsMinuteGood) n = (int)Time.Minute;
                if (Time.IsSecondGood) s = (int)Time.Second;

                return new DateTime(y, m + 1, d, h, n, s);
            }
        }

    }
}
