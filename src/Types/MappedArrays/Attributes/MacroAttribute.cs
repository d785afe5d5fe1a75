using System;

namespace Ru.RenleRen.Types.MappedArrays.Attributes {
    /// <summary>
    /// Names the MACRO-11 macro that defines the layout of a class or the value of a constant.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field)]
    public class MacroAttribute : Attribute {
        public readonly string Name;
        public MacroAttribute(string name) {
            Name = name;
        }
    }
}
