using System;
using System.Linq;
using Ru.RenleRen.Attributes.CommonAttributes;

namespace Ru.RenleRen.Helpers
{
    /// <summary>
    /// Flag tests and conversions from the texts of the command line to enum values.
    /// </summary>
    public static class EnumHelpers
    {
        public static bool Has<T>(this T value, T flag) where T : struct, Enum
            => value.HasFlag(flag);

        /// <summary>
        /// Finds the member whose name, Name attribute or synonyms equal the text, ignoring case;
        /// a number is no member.
        /// </summary>
        public static bool ToEnumValue<T>(this string text, out T value) where T : struct, Enum
        {
            foreach (T member in Enum.GetValues(typeof(T)))
            {
                if (string.Equals(member.ToString(), text, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(member.GetName(), text, StringComparison.OrdinalIgnoreCase)
                    || member.GetSynonyms().Any(x => string.Equals(x, text, StringComparison.OrdinalIgnoreCase)))
                {
                    value = member;
                    return true;
                }
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Parses what ToString of the enum gives (member names, or numbers for other values).
        /// </summary>
        public static T ToEnumValue<T>(this string text) where T : struct, Enum
            => Enum.Parse<T>(text);

        /// <summary>
        /// Finds the member whose CommandName or synonyms equal an option name given without its
        /// dash; the case counts.
        /// </summary>
        public static bool FromCommandNameToEnumValue<T>(string name, out T value) where T : Enum
        {
            foreach (T member in Enum.GetValues(typeof(T)))
            {
                if (member.GetCommandName() == name || member.GetSynonyms().Contains(name))
                {
                    value = member;
                    return true;
                }
            }
            value = default;
            return false;
        }
    }
}
