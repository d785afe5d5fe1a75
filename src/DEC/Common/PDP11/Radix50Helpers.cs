using System.Text;
using Ru.RenleRen.Support.Interfaces;

namespace Ru.RenleRen.DEC.Common.PDP11 {
    /// <summary>
    /// Radix-50: three characters from a 40-character set packed in one word as c1*1600 + c2*40 + c3.
    /// Code 29 has no character of its own; it is shown as '%', and characters outside the set are
    /// written as that code.
    /// </summary>
    public static class Radix50Helpers {
        private const string Charset = " ABCDEFGHIJKLMNOPQRSTUVWXYZ$.%0123456789";
        private const int Unassigned = 29;

        /// <summary>
        /// Encodes up to three characters; a shorter string is padded with spaces, lower case is
        /// folded to upper case.
        /// </summary>
        public static ushort Rad50Encode(this string s) {
            int word = 0;
            for (int i = 0; i < 3; i++) {
                int code = 0;
                if (s != null && i < s.Length) {
                    code = Charset.IndexOf(char.ToUpperInvariant(s[i]));
                    if (code < 0)
                        code = Unassigned;
                }
                word = word * 40 + code;
            }
            return (ushort)word;
        }

        /// <summary>
        /// Three characters; words above 63999 encode no characters and give '?' in the first place.
        /// </summary>
        public static string Rad50Decode(this ushort word) {
            int first = word / 1600;
            return new string(new[] { first < 40 ? Charset[first] : '?', Charset[word / 40 % 40], Charset[word % 40] });
        }

        /// <summary>
        /// The words decoded in order, three characters each.
        /// </summary>
        public static string Radix50(this IArray<ushort> words) {
            StringBuilder result = new StringBuilder();
            for (long i = 0; i < words.Length; i++)
                result.Append(words[i].Rad50Decode());
            return result.ToString();
        }

        /// <summary>
        /// The words decoded from the last to the first, for values stored high word first.
        /// </summary>
        public static string InvertRadix50(this IArray<ushort> words) {
            StringBuilder result = new StringBuilder();
            for (long i = words.Length - 1; i >= 0; i--)
                result.Append(words[i].Rad50Decode());
            return result.ToString();
        }

        /// <summary>
        /// True when every character, in either case, is in the Radix-50 set.
        /// </summary>
        public static bool IsRadix50(this string s) {
            foreach (char c in s)
                if (Charset.IndexOf(char.ToUpperInvariant(c)) < 0)
                    return false;
            return true;
        }
    }
}
