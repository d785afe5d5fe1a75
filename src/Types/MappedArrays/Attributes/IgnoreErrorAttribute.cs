using System;

namespace Ru.RenleRen.Types.MappedArrays.Attributes {
    /// <summary>
    /// A member that fails to map is left unset instead of stopping the mapping; the public bool
    /// field or property named here tells whether it failed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class IgnoreErrorAttribute : Attribute {
        public readonly string Name;
        public IgnoreErrorAttribute(string name) {
            Name = name;
        }
    }
}
