using System;

namespace Ru.RenleRen.Types.MappedArrays.Attributes {
    /// <summary>
    /// Marks the bool member that tells whether the word at the current location equals the sum of
    /// the words before it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class CheckSummAttribute : Attribute {
    }
}
