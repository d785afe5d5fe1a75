using System;

namespace Ru.RenleRen.Types.MappedArrays.Attributes {
    /// <summary>
    /// The mapped length of the member is rounded up to a multiple of this many bytes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class RoundAttribute : Attribute {
        public readonly int RoundByBytes;
        public RoundAttribute(int roundByBytes) {
            RoundByBytes = roundByBytes;
        }
    }
}
