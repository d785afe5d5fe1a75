using System;
using System.Collections.Generic;

namespace Ru.RenleRen.Helpers;

using Ru.RenleRen.Support.Interfaces;

public static class  ArrayHelpers
{
    ///<summary>Tests, whether an ARRAY is null or empty.</summary>
    public static bool IsNullOrEmpty<T>(this T[] arr)
    {
        return arr == null || arr.Length == 0;
    }
    ///<summary>Tests, whether an ARRAY is not null an not empty.</summary>
    public static bool IsNotNullOrEmpty<T>(this T[] arr)
    {
        return arr != null && arr.Length != 0;
    }
    ///<summary>Tests, whether a COLLECTION is null or empty.</summary>
    public static bool IsNullOrEmpty<T>(this ICollection<T> coll)
    {
        return coll == null || coll.Count == 0;
    }
    ///<summary>Tests, whether a COLLECTION is not null an not empty.</summary>
    public static bool IsNotNullOrEmpty<T>(this ICollection<T> coll)
    {
        return coll != null && coll.Count != 0;
    }
    ///<summary>Fills every element of an ARRAY with val.</summary>
    public static void Clear<T>(this T[] arr, T val)
    {
        Array.Fill(arr, val);
    }

    /// <summary>
    /// Compares with the default comparer of T, so null matches null elements. A null array throws.
    /// </summary>
    public static bool Contains<T>(this T[] arr, T val)
    {
        return Array.Exists(arr, x => EqualityComparer<T>.Default.Equals(x, val));
    }

    /// <summary>
    /// Throws if offset + length runs past the source. A length of zero gives an empty array.
    /// </summary>
    public static T[] SubArray<T>(this T[] array, int offset, int length)
    {
        T[] result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }

    /// <summary>
    /// The first array is copied first, then the others in the given order. Any null array throws.
    /// </summary>
    public static T[] Concat<T>(this T[] a, params T[][] arrays)
    {
        int totalArrayLength = a.Length;
        foreach (T[] arr in arrays)
            totalArrayLength += arr.Length;

        T[] result = new T[totalArrayLength];
        int offset = 0;
        Array.Copy(a, 0, result, offset, a.Length);
        offset += a.Length;
        foreach (T[] otherArr in arrays)
        {
            Array.Copy(otherArr, 0, result, offset, otherArr.Length);
            offset += otherArr.Length;
        }
        return result;
    }

    /**<summary>Tests, whether IArray&lt;byte&gt; contains only value val</summary>
     */
    public static bool IsArrayEqual(this IArray<byte> ptr, byte val)
    {
        for (int i = 0; i < ptr.Length; i++)
        {
            if (ptr[i] != val)
            {
                return false;
            }
        }

        return true;
    } // IArray<byte>.IsArrayEqual(byte val)

}
