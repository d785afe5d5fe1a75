using System;

namespace Ru.RenleRen.Types.MappedArrays.Attributes {
    /// <summary>
    /// The member is mapped only when the member labelled Field holds more than the value given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class OnlyIfGTAttribute : Attribute {
        public readonly string Field;
        public readonly long Value;
        public OnlyIfGTAttribute(string field, long value) {
            Field = field;
            Value = value;
        }
        public bool CompareTo(long len) {
            return len > Value;
        }
    }
}
