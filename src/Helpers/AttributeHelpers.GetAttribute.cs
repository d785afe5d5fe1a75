using System;
using Ru.RenleRen.Attributes.CommonAttributes;

namespace Ru.RenleRen.Helpers
{
    public static partial class AttributeHelpers
    {
        /// <summary>
        /// Returns the Name of the T attribute on this enum member, or null when the value matches no
        /// named member or has no such attribute; the member name is never used in its place.
        /// </summary>
        private static string GetAttribute<T>(Enum value) where T : Attribute, INameAttribute
        {
            var enumType = value.GetType();
            var enumName = Enum.GetName(enumType, value);
            if (GenericHelpers.IsNull(enumName))
                return null;
            var hopefullyEnumField = enumType.GetField(enumName);
            if (GenericHelpers.IsNull(hopefullyEnumField))
                return null;
            return (Attribute.GetCustomAttribute(hopefullyEnumField, typeof(T)) as T)?.Name;
        }
    }
}
