using System;

namespace Ru.RenleRen.Types.MappedArrays.Attributes {
    /// <summary>
    /// Size of one element of a mapped class when it differs from the sum of its mapped members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class FullLengthAttribute : Attribute {
        public readonly long SizeInBytes;
        public FullLengthAttribute(long sizeInBytes) {
            SizeInBytes = sizeInBytes;
        }
    }
}
