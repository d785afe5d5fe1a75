using System;

namespace Ru.RenleRen.Types.MappedArrays.Attributes {
    /// <summary>
    /// Character that pads a string member to its mapped length when it is written.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class FillCharAttribute : Attribute {
        public readonly char Filler;
        public FillCharAttribute(char filler) {
            Filler = filler;
        }
    }
}
