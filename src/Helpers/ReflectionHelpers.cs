/*
 * Reads, writes and converts the values of fields and properties through reflection, and finds
 * methods by exact signature. SetValue passes each value through DynamicCast, which tries
 * conversions in a fixed order until one applies, so text read by LightSerialization can land in
 * numeric, enum, array or constructible member types. MyGetMethod returns a method only when
 * exactly one public method matches, and DynamicCast relies on it for explicit operators and
 * EnumHelpers.ToEnumValue. Members that are neither fields nor properties give false or null and
 * are not written.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Ru.RenleRen.Helpers
{
    public static class ReflectionHelpers
    {
        /// <summary>
        /// For a property the first accessor, public or not, decides; a field uses its own flag,
        /// and any other member kind is not static.
        /// </summary>
        public static bool IsStatic(this MemberInfo memberInfo)
        {
            var field = memberInfo as FieldInfo;
            var property = memberInfo as PropertyInfo;

            return (field is not null && field.IsStatic) ||
                   (property is not null && property.GetAccessors(true)[0].IsStatic);
        }
        /// <summary>
        /// Only fields and properties can be arrays; any other member gives false.
        /// </summary>
        public static bool IsArray(this MemberInfo memberInfo)
        {
            var res = false;
            var field = memberInfo as FieldInfo;
            var property = memberInfo as PropertyInfo;
            if (GenericHelpers.IsNotNull(field))
            {
                res = field.FieldType.IsArray;
            }
            if (GenericHelpers.IsNotNull(property))
            {
                res = property.PropertyType.IsArray;
            }
            return res;
        }

        /// <summary>
        /// Null when the member is neither a field nor a property.
        /// </summary>
        public static Type? GetMemberType(this MemberInfo member)
        {
            var fi = member as FieldInfo;
            var pi = member as PropertyInfo;
            return (fi?.FieldType ?? pi?.PropertyType);
        }
        /// <summary>
        /// Null for non-array members; otherwise the element type, e.g. byte for byte[].
        /// </summary>
        public static Type? GetArrayElementType(this MemberInfo member)
        {
            Type? res = null;
            if (member.IsArray())
            {
                var t = member.GetMemberType();
                res = t?.GetElementType();
            }
            return res;
        }

        /// <summary>
        /// Reads a property without index arguments; other member kinds give null.
        /// </summary>
        public static object? GetValue(this object obj, MemberInfo memberInfo)
        {
            object? res = null;
            var field = memberInfo as FieldInfo;
            var property = memberInfo as PropertyInfo;
            if (GenericHelpers.IsNotNull(field))
            {
                res = field.GetValue(obj);
            }

            if (GenericHelpers.IsNotNull(property))
            {
                res = property.GetValue(obj, null);
            }
            return res;
        }
        /// <summary>
        /// Converts the value to the member's declared type first; if the member is neither a field
        /// nor a property, nothing is written.
        /// </summary>
        public static void SetValue(this object obj, MemberInfo member, object? val)
        {
            var field = member as FieldInfo;
            var property = member as PropertyInfo;

            field?.SetValue(obj, DynamicCast(val, field.FieldType));
            property?.SetValue(obj, DynamicCast(val, property.PropertyType), null);
        }
        /// <summary>
        /// Tries in this order: keep the value; an explicit operator declared on the source type;
        /// the IConvertible method named after the target type; enum parsing or Enum.ToObject;
        /// splitting text on commas into an array; a constructor taking the source, then one taking
        /// the source and an int set to 0; then Activator with the source, and with the source and
        /// 0L. The first step that applies wins, and if none does the last exception is rethrown.
        /// </summary>
        static object? DynamicCast(this object? source, Type destType)
        {
            var res = source;
            // A null source, or one the member's type already holds, is set as it is.
            var srcType = source?.GetType();
            if (srcType is not null && srcType != destType && !destType.IsAssignableFrom(srcType))
            {
                // The return type must match exactly, because a type may declare several
                // op_Explicit operators from the same source type that differ only in their
                // result.
                var castToDestType = srcType.MyGetMethod("op_Explicit", new[] { srcType }, destType);
                if (GenericHelpers.IsNotNull(castToDestType))
                {
                    res = castToDestType.Invoke(null, new object[] { source });
                }
                else
                {
                    // Picks the target by name: for a UInt16 member this is IConvertible.ToUInt16,
                    // so the text 12 becomes 12; the null argument is the format provider.
                    var convertible = srcType.GetInterface("IConvertible")?.GetMethod("To" + destType.Name);
                    if (GenericHelpers.IsNotNull(convertible))
                    {
                        res = convertible.Invoke(source, new object?[] { null });
                    }
                    else
                    {
                        if (destType.IsEnum)
                        {
                            if (source is string)
                            {
                                // Text is handed to EnumHelpers.ToEnumValue, instantiated for this
                                // enum type.
                                res = typeof(EnumHelpers)
                                    .MyGetMethod(nameof(EnumHelpers.ToEnumValue), 1, new[] { source.GetType() })!
                                    .MakeGenericMethod(destType)
                                    .Invoke(null, new[] { source });
                            }
                            else
                            {
                                // Numbers map to the enum value with the same underlying number.
                                if (source is ushort u16)
                                {
                                    res = Enum.ToObject(destType, u16);
                                }
                                else
                                if (source is byte u8)
                                {
                                    res = Enum.ToObject(destType, u8);
                                }
                                else
                                    res = Enum.ToObject(destType, source);
                            }
                        }
                        else
                        {

                            // Example: the text 1,2,3 for a byte[] member splits into three parts,
                            // each converted to a byte by its own DynamicCast.
                            if (destType.IsArray && source is string str)
                            {
                                var toks = str.Split(new[] { ',' });
                                res = destType.CreateArray(toks);
                            }
                            else
                            {
                                var ctor = destType.GetConstructor(new[] { srcType });
                                if (GenericHelpers.IsNotNull(ctor))
                                {
                                    res = ctor.Invoke(new[] { source });
                                }
                                else
                                {
                                    ctor = destType.GetConstructor(new[] { srcType, typeof(int) });
                                    if (GenericHelpers.IsNotNull(ctor))
                                    {
                                        res = ctor.Invoke(new[] { source, 0 });
                                    }
                                    else
                                    {
                                        // The second try passes 0L, which fits a constructor such
                                        // as CAPS11FileHeader's that takes data and a long base
                                        // offset.
                                        try
                                        {
                                            res = Activator.CreateInstance(destType, new[] { source });
                                        }
                                        catch
                                        {
                                            try
                                            {
                                                res = Activator.CreateInstance(destType, new[] { source, 0L });
                                            }
                                            catch
                                            {
                                                throw;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Builds an array of the target's element type with one slot per input, converting each
        /// input by DynamicCast; null when the type has no element type.
        /// </summary>
        static Array? CreateArray(this Type destType, object[] data)
        {
            Array? res = null;
            var elmType = destType.GetElementType();
            if (GenericHelpers.IsNotNull(elmType))
            {
                var len = data.Length;
                res = Array.CreateInstance(elmType, len);
                for (var i = 0U; i < res.Length; i++)
                {
                    var val = data[i].DynamicCast(elmType);
                    res.SetValue(val, i);
                }
            }
            return res;
        }
        /// <summary>
        /// Searches the public methods for a generic method with the given name, number of type
        /// parameters and exact parameter types. No match or several matches both give null, so a
        /// caller never gets an arbitrary overload.
        /// </summary>
        public static MethodInfo? MyGetMethod
        (
            this Type type
            , string name, int genericParameterCount
            , Type[] types)
        {
            MethodInfo? res = null;
            var allMethods = type.GetMethods();
            var candidates = new List<MethodInfo>();
            foreach (var mi in allMethods)
            {
                if (mi.Name == name && mi.IsGenericMethod && mi.GetGenericArguments().Length == genericParameterCount)
                {
                    var parameters = mi.GetParameters();
                    var isGood = parameters.Length == types.Length;
                    if (isGood)
                    {
                        for (int i = 0; isGood && i < types.Length; i++)
                        {
                            isGood = parameters[i].ParameterType == types[i];
                        }
                    }
                    if (isGood)
                        candidates.Add(mi);
                }
            }
            if (candidates.Count == 1)
                res = candidates[0];
            return res;
        }
        /// <summary>
        /// Same search for non-generic methods, also requiring the exact return type; a null
        /// outputType matches nothing, since every return parameter has a type.
        /// </summary>
        public static MethodInfo? MyGetMethod
        (
            this Type type
            , string name
            , Type[] inputTypes
            , Type? outputType)
        {
            MethodInfo? res = null;
            var allMethods = type.GetMethods();
            var candidates = new List<MethodInfo>();
            var inTypesCount = inputTypes.Length;
            foreach (var mi in allMethods)
            {
                if (mi.Name == name && !mi.IsGenericMethod)
                {
                    var parameters = mi.GetParameters();
                    var isGood = parameters.Length == inTypesCount;
                    if (isGood)
                    {
                        for (int i = 0; isGood && i < inTypesCount; i++)
                        {
                            isGood = parameters[i].ParameterType == inputTypes[i];
                        }
                    }
                    if (isGood)
                    {
                        isGood = mi.ReturnParameter.ParameterType == outputType;
                        if (isGood)
                            candidates.Add(mi);
                    }
                }
            }
            if (candidates.Count == 1)
                res = candidates[0];
            return res;
        }
    }
}
