using System;
using System.Text;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Types;

namespace Ru.RenleRen.DEC.OS.PDP11.CAPS11
{
    /// <summary>
    /// Creation date of a cassette file header: six ASCII digits "DDMMYY" for years 1900-1999.
    /// Blanks, zeros or anything that is not a date mean no date.
    /// </summary>
    [Serializable]
    public class CAPS11Date
    {
        public const int DateLength = 6;
        WDate date;

        public CAPS11Date(WDate wDate)
        {
            date = wDate;
        }
        public CAPS11Date(IArray<byte> data, int offset)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < DateLength && offset + i < data.Length; i++)
                sb.Append((char)data[offset + i]);
            date = Decode(sb.ToString());
        }
        /// <summary>
        /// Used when the date is read through a mapped header view.
        /// </summary>
        public CAPS11Date(MappedToByteArray data, int offset)
            : this(data.Bytes, offset)
        {
        }
        /// <summary>
        /// Parses the text ToString gives, so the date survives LightSerialization.
        /// </summary>
        public CAPS11Date(string value)
        {
            date = Decode(value);
        }
        public WDate Date
        {
            get { return date; }
            set { date = value; }
        }
        public override string ToString()
        {
            return Encode(date);
        }
        public static WDate Decode(string s)
        {
            WDate result = WDate.UnknownDate;
            if (s == null || s.Length != DateLength)
                return result;
            foreach (char c in s)
                if (c < '0' || c > '9')
                    return result;
            // For example "150385" is 15-MAR-1985; month 00 wraps and fails the check below.
            var d = new WDate
            {
                Day = uint.Parse(s.Substring(0, 2)),
                Month = uint.Parse(s.Substring(2, 2)) - 1,
                Year = 1900 + uint.Parse(s.Substring(4, 2))
            };
            if (d.IsDateGood)
                result = d;
            return result;
        }
        /// <summary>
        /// A date that is not good, or outside 1900-1999, is written as six blanks.
        /// </summary>
        public static string Encode(WDate d)
        {
            if (d == null || !d.IsDateGood || d.Year < 1900 || d.Year > 1999)
                return new string(' ', DateLength);
            return d.Day.ToString("00") + (d.Month + 1).ToString("00") + (d.Year % 100).ToString("00");
        }
        /// <summary>
        /// No date is written as six zero bytes, as in the all-zero sentinel header.
        /// </summary>
        public static explicit operator byte[](CAPS11Date d)
        {
            string text = Encode(d.Date);
            return text.Trim().Length == 0 ? new byte[DateLength] : Encoding.ASCII.GetBytes(text);
        }
    }
}
