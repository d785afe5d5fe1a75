/*
 * Collects string helpers for comparison, membership tests, substring and length measures, tab
 * expansion, joining and encoding. Comparisons cover the whole string, with case mattering or not
 * according to the flag passed; In and IsMatch stop at the first hit in a list. MyLength and
 * ReplaceTabs put tab stops every DefaultTabIncrement columns, and the byte conversions decode
 * through KOI8-R or write UTF-16 with a byte order mark.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Ru.RenleRen.Support.Interfaces;

namespace Ru.RenleRen.Helpers
{
    public static class StringHelpers
    {
        /// <summary>
        /// MyLength rounds with a bit mask, so this must stay a power of two.
        /// </summary>
        public const int DefaultTabIncrement = 8;
        public static bool IsNullOrEmpty([NotNullWhen(false)] this string? s) => string.IsNullOrEmpty(s);
        public static bool IsNotNullOrEmpty([NotNullWhen(true)] this string? s) => !string.IsNullOrEmpty(s);

        public static char ToUpper(this char ch) => char.ToUpper(ch);

        public static char ToLower(this char ch) => char.ToLower(ch);

        /// <summary>
        /// Compares with the current culture; false means case matters.
        /// </summary>
        public static bool IsCSEQ(this string s, string d)
            => string.Compare(s, d, false) == 0;

        public static bool IsCSNE(this string s, string d)
            => string.Compare(s, d, false) != 0;

        public static bool IsCIEQ(this string s, string d)
            => string.Compare(s, d, true) == 0;

        public static bool IsCINE(this string s, string d)
            => string.Compare(s, d, true) != 0;

        /// <summary>
        /// True when s starts with d, ignoring case; a shorter s never matches.
        /// </summary>
        public static bool IsPartiallyCIEQ(this string s, string d)
            => s.Length >= d.Length && s.Substring(0, d.Length).IsCIEQ(d);

        /// <summary>
        /// Case-insensitive; the loop stops at the first equal entry, and an empty list gives
        /// false.
        /// </summary>
        public static bool In(this string what, string[] where)
        {
            var res = false;
            for (var i = 0; !res && i < where.Length; res = what.IsCIEQ(where[i]), i++) { }
            return res;
        }

        public static bool NotIn(this string what, string[] where) => !what.In(where);

        /// <summary>
        /// Each entry is a regular expression searched for anywhere in the text, ignoring case; the
        /// first hit ends the loop.
        /// </summary>
        public static bool IsMatch(this string what, string[] where)
        {
            var res = false;
            for (var i = 0; !res && i < where.Length; res = Regex.IsMatch(what, where[i], RegexOptions.IgnoreCase), i++) { }
            return res;
        }

        public static bool IsNotMatch(this string what, string[] where) => !what.IsMatch(where);

        /// <summary>
        /// Gives a line break only after non-empty text, so empty parts add no blank lines.
        /// </summary>
        public static string CrLf(this string s)
        {
            return s.IsNotNullOrEmpty() ? Environment.NewLine : string.Empty;
        }

        public static string Prefixed(this string s, string prefix)
            => s.IsNotNullOrEmpty() ? (prefix + s) : string.Empty;

        public static string MySubstring(this string s, int startindex) => s.MySubstring(startindex, s.Length);

        /// <summary>
        /// A negative start counts from the end: on hello, -2 starts at index 3 and gives lo.
        /// Length is cut at the end of the string, and a start outside the string gives an empty
        /// result.
        /// </summary>
        public static string MySubstring(this string s, int startindex, int length)
        {
            var res = string.Empty;
            if (startindex < 0) startindex = s.Length + startindex;
            if (0 <= startindex && startindex < s.Length)
            {
                if (startindex + length > s.Length) length = s.Length - startindex;
                res = s[startindex..(startindex + length)];
            }
            return res;
        }

        /// <summary>
        /// Measures the printed width: a tab moves to the next multiple of DefaultTabIncrement, so
        /// 3 characters then a tab give 8, and 8 characters then a tab give 16.
        /// </summary>
        public static int MyLength(this string s)
        {
            var res = 0;
            foreach (var ch in s)
            {
                if (ch != '\t') res += 1;
                else
                    res = (res + DefaultTabIncrement) & ~(DefaultTabIncrement - 1);
            }
            return res;
        }

        /// <summary>
        /// Counts the characters the number needs, with one for a minus sign: -123 gives 4. Zero
        /// runs no loop step and gives 0.
        /// </summary>
        public static int NumLen(this int num)
        {
            var res = 0;
            if (num < 0) { num = -num; res++; }
            while (num > 0)
            {
                res++;
                num = num / 10;
            }

            return res;
        }


        /// <summary>
        /// Trims the array in place and returns that same array.
        /// </summary>
        public static string[] Trim(this string[] s)
        {
            for (var i = 0; i < s.Length; i++)
                s[i] = s[i].Trim();
            return s;
        }

        /// <summary>
        /// Empty entries are skipped, and the prefix is added only to a non-empty result: with
        /// prefix &gt;, delimiter comma-space and the parts a, empty, b, the result is &gt;a, b.
        /// </summary>
        public static string Join(string prefix, string delim, params string[] args)
        {
            var res = string.Empty;
            foreach (var it in args)
                if (it.IsNotNullOrEmpty())
                {
                    if (res.IsNotNullOrEmpty())
                        res = string.Join(delim, res, it);
                    else
                        res = it;
                }

            if (res.IsNotNullOrEmpty() && prefix.IsNotNullOrEmpty())
                res = prefix + res;

            return res;
        }

        /// <summary>
        /// replaces tabs with spaces to keep texts in columns
        /// </summary>
        /// <param name="s">string containing tabs</param>
        /// <returns>string with all tabs being replaced with appropriately sized sequence of whitespaces</returns>
        public static string ReplaceTabs(this string s)
        {
            var res = new StringBuilder();
            var toks = s.Split(new[] { '\t' });
            var totLen = 0;
            foreach (var tok in toks)
            {
                // Each segment is padded to the next multiple of DefaultTabIncrement, so every
                // segment starts on a tab stop. Example: ab, tab, c gives ab plus six spaces, then
                // c plus seven spaces; the trim below removes those seven, leaving c at column 8.
                var modLen = tok.Length % DefaultTabIncrement;
                totLen += tok.Length + modLen;
                res.Append(tok);
                res.Append(new string(' ', DefaultTabIncrement - modLen));
            }
            // no tab follows the last segment, so it takes no padding
            res.Length -= DefaultTabIncrement - toks[^1].Length % DefaultTabIncrement;
            return res.ToString();
        }

        public static int Count(this string s, char val)
        {
            var res = 0;
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] == val)
                    res++;
            }
            return res;
        }
        /// <summary>
        /// Byte text is decoded as KOI8-R, whose lower half matches ASCII.
        /// </summary>
        public static readonly Encoding koi8r = Encoding.GetEncoding("koi8-r");

        public static string ToASCII(this IArray<byte> b)
            => koi8r.GetString(b.ToArray(), 0, (int)b.Length);

        public static string ToASCII(IArray<byte> b, uint from, uint count)
            => koi8r.GetString(b.ToArray(), (int)from, (int)count);

        /// <summary>
        /// Returns the UTF-16 little-endian byte order mark followed by the text, so a reader can
        /// detect the encoding.
        /// </summary>
        public static byte[] ToUnicodeBytes(this string s)
        {
            var pre = Encoding.Unicode.GetPreamble();
            var bytes = Encoding.Unicode.GetBytes(s);
            return ArrayHelpers.Concat(pre, bytes);
        }
        public static byte[] ToUnicodeBytes(this StringBuilder sb)
        {
            var pre = Encoding.Unicode.GetPreamble();
            var bytes = Encoding.Unicode.GetBytes(sb.ToString());
            return ArrayHelpers.Concat(pre, bytes);
        }
        /// <summary>
        /// StreamReader detects a byte order mark and otherwise reads UTF-8; splitting on line feed
        /// alone leaves a carriage return at the end of each line of CRLF text.
        /// </summary>
        public static string[] BytesWithBOMsToStrings(this byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd().Split(new[] { '\n' });
                }
            }
        }

    }
}
