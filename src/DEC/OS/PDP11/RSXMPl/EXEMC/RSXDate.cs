using System;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.EXEMC {
    /// <summary>
    /// Date of three words as the task builder stores it: year since 1900, month 1-12, day.
    /// </summary>
    [Serializable]
    public class RSXDate {
        private WDate date;

        public RSXDate(IArray<UInt16> value, int offset) {
            // Three zero words mean no date.
            date = value[offset] == 0 && value[offset + 1] == 0 && value[offset + 2] == 0
                 ? WDate.UnknownDate
                 : new WDate { Year = 1900u + value[offset], Month = (uint)(value[offset + 1] - 1), Day = value[offset + 2] };
        }
        public WDate Date { get { return date; } set { date = value; } }

        /// <summary>
        /// "DD-MMM-YYYY", empty for no date.
        /// </summary>
        public override string ToString() {
            return date.DisplayDate;
        }
    }
}
