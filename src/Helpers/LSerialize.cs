/*
 * Turns an object's marked fields and properties into name='value' text lines and builds an object
 * back from such lines. Serialize reads each marked member by reflection and writes its value with
 * ToString, joining array elements with commas. Deserialize creates a new object, finds each
 * line's member by the same name, and hands the text to ReflectionHelpers.SetValue, whose
 * conversion turns it back into the member's type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ru.RenleRen.Helpers
{
    /// <summary>
    /// Marks a member for LightSerialization; MappedName, when set, replaces the member's own name
    /// both in the output and in lookups.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class LSerializeAttribute : Attribute
    {
        public readonly string? MappedName;
        public LSerializeAttribute(string? mappedName = null)
        {
            MappedName = mappedName;
        }
    }

    public static class LightSerialization
    {
        /// <summary>
        /// Produces an ATTR named lines for serialization of a class
        /// </summary>
        /// <param name="obj">class to serialize</param>
        /// <returns> ATTR named lines</returns>
        public static string[] Serialize(this object obj)
        {
            var res = new List<string>();

            // GetMembers returns public members only, so a mark on a private field is not written.
            var rec = obj.GetType().GetMembers();
            foreach (var member in rec)
            {
                var at = GenericHelpers.GetCustomAttribute(member, typeof(LSerializeAttribute)) as LSerializeAttribute;

                if (at is not null)
                {
                    var name = at.MappedName;
                    if (name.IsNullOrEmpty()) name = member.Name;
                    var value = obj.GetValue(member);
                    // Example: a byte array holding 1, 2 and 3 gives UnUsedTrailer='1,2,3'; an
                    // empty array gives ''.
                    if (member.IsArray())
                    {
                        var data = (Array)value;
                        string val = string.Empty;
                        for (int i = 0; i < data.Length; i++)
                        {
                            var v = data.GetValue(i).ToString();
                            val += "," + v;
                        }

                        if (val.Length > 0)
                        {
                            // Drops the comma written before the first element.
                            val = val.Substring(1, val.Length - 1);
                        }

                        res.Add(name + "='" + val + "'");
                    }
                    else
                    {
                        var val = value.ToString();
                        res.Add(name + "='" + val + "'");
                    }
                }
            }

            return res.ToArray();
        }

        public static T? Deserialize<T>(this string[] lines)
        {
            T? res = default;
            var type = typeof(T);
            // Without a public parameterless constructor no object is built, and the default of T,
            // null for a class, is returned.
            var ctor = typeof(T).GetConstructor(new System.Type[0]);
            if (GenericHelpers.IsNotNull(ctor))
            {
                res = (T?)ctor!.Invoke(new object?[] { });
                foreach (var line in lines)
                {
                    // Only the first '=' ends the name, so a value may hold '='.
                    var toks = line.Split('=', 2);
                    if (toks.Length == 2)
                    {
                        var name = toks[0];
                        var val = toks[1].Trim(new[] { '\'' });
                        // A member is found by the name Serialize wrote: its MappedName, or else its own name.
                        var all = type.GetMembers().Where(m => (GenericHelpers.GetCustomAttribute(m, typeof(LSerializeAttribute)) as LSerializeAttribute)?.MappedName == name).ToArray();
                        // Falls back to a public member with exactly that name, which need not be
                        // marked.
                        if (all.Length == 0) all = type.GetMember(name);

                        // A line whose name matches no member, or more than one, is skipped.
                        if (all.Length == 1)
                        {
                            var member = all[0];
                            res.SetValue(member, val);
                        }

                    }
                }

            }

            return res;
        }
    }
}
