using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ru.RenleRen.Helpers
{
    /// <summary>
    /// Small helpers usable as extensions or as static calls.
    /// </summary>
    public static class GenericHelpers
    {
        public static bool IsNull<T>(this T obj) => obj == null;

        public static bool IsNotNull<T>(this T obj) => obj != null;

        public static Attribute GetCustomAttribute(MemberInfo member, Type attributeType)
            => Attribute.GetCustomAttribute(member, attributeType);

        /// <summary>The elements of a non-generic sequence as T.</summary>
        public static IEnumerable<T> MyCast<T>(this IEnumerable source) => source.Cast<T>();

        /// <summary>The first element matching the predicate, or default when none does.</summary>
        public static T Select<T>(this IEnumerable<T> source, Func<T, bool> predicate)
            => source.FirstOrDefault(predicate);

        public static int MyCount<T>(this IEnumerable<T> source, Func<T, bool> predicate)
            => source.Count(predicate);
    }
}
