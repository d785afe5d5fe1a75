/*
 * Reads attributes placed on enum members, so an enum value can carry a display name, command,
 * argument and device names, a file filter, an external name and synonyms. GetSynonyms and
 * GetCombinedSynonyms do the lookup themselves: they resolve the value's declared name, fetch the
 * public field of that name and read its SynonymsAttribute, giving an empty result at any failed
 * step. The other accessors hand the work to GetAttribute.
 */
using System;
using Ru.RenleRen.Attributes.CommonAttributes;

namespace Ru.RenleRen.Helpers
{
    public static partial class AttributeHelpers
    {
        public static string[] GetSynonyms(this Enum value)
        {
            var res = new string[] { };
            var enumType = value.GetType();
            // A value with no declared name, such as an undefined number or a combination of
            // flags, gives null here, and the method then returns the empty array.
            var enumName = Enum.GetName(enumType, value);

            if (GenericHelpers.IsNotNull(enumName))
            {
                // Get the enum field.
                var hopefullyEnumField = enumType.GetField(enumName);
                if (GenericHelpers.IsNotNull(hopefullyEnumField))
                {
                    if (Attribute.GetCustomAttribute(
                        hopefullyEnumField, typeof(SynonymsAttribute)) is SynonymsAttribute att)
                        res = att.Synonyms;
                }
            }
            return res;


        }

        public static string GetName(this Enum value)
            => GetAttribute<NameAttribute>(value);

        /// <summary>
        /// Another name for GetName, giving the NameAttribute text.
        /// </summary>
        public static string ToFriendlyName(this Enum value)
            => value.GetName();

        public static string GetCommandName(this Enum value)
            => GetAttribute<CommandNameAttribute>(value);

        public static string GetArgumentName(this Enum value)
            => GetAttribute<ArgumentNameAttribute>(value);

        public static string GetDeviceName(this Enum value)
            => GetAttribute<DeviceNameAttribute>(value);

        public static string GetDeviceMnemonic(this Enum value)
            => GetAttribute<DeviceMnemonicAttribute>(value);

        public static string GetFileFilter(this Enum value)
            => GetAttribute<FileFilterAttribute>(value);

        public static string GetExternalName(this Enum value)
            => GetAttribute<ExternalNameAttribute>(value);

        /// <summary>
        /// Works like GetSynonyms but returns the attribute's CombinedName, or an empty string when
        /// the value has no declared name or no SynonymsAttribute.
        /// </summary>
        public static string GetCombinedSynonyms(this Enum value)
        {
            var res = string.Empty;
            var enumType = value.GetType();
            var enumName = Enum.GetName(enumType, value);

            if (GenericHelpers.IsNotNull(enumName))
            {
                // Get the enum field.
                var hopefullyEnumField = enumType.GetField(enumName);
                if (GenericHelpers.IsNotNull(hopefullyEnumField))
                {
                    if (Attribute.GetCustomAttribute(hopefullyEnumField,
                        typeof(SynonymsAttribute)) is SynonymsAttribute att)

                        res = att.CombinedName;
                }
            }

            return res;
        }
    }
}
