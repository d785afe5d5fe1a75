using System;

namespace Ru.RenleRen.Types.MappedArrays.Attributes {
    /// <summary>
    /// Moves the location counter before the member is mapped, as MACRO-11 ".=" does:
    /// ".=.-2" moves it by a number, ".=772" sets it, ".=?NAME" sets it to the value of the member
    /// labelled NAME, and ".=??NAME" to that value counted in words.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class SetAttribute : Attribute {
        /// <summary>True for ".=.±n": Adjust is added to the counter instead of replacing it.</summary>
        public readonly bool IsOffset;
        /// <summary>True for ".=?NAME" and ".=??NAME".</summary>
        public readonly bool IsIndirectOffset;
        /// <summary>True for ".=??NAME": the value of NAME counts words.</summary>
        public readonly bool IsWordOffset;
        public readonly string MacName;
        public readonly long Adjust;

        public SetAttribute(string description) {
            string expression = description.Trim();
            if (expression.StartsWith(".="))
                expression = expression.Substring(2).Trim();

            if (expression.StartsWith("?")) {
                IsIndirectOffset = true;
                IsWordOffset = expression.StartsWith("??");
                MacName = expression.TrimStart('?').Trim();
            } else if (expression.StartsWith(".")) {
                IsOffset = true;
                string adjust = expression.Substring(1).Trim();
                Adjust = adjust.Length != 0 ? MapAttribute.ParseNumber(adjust) : 0;
            } else {
                Adjust = MapAttribute.ParseNumber(expression);
            }
        }
    }
}
