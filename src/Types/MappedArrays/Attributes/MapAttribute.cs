using System;
using System.Collections.Generic;

namespace Ru.RenleRen.Types.MappedArrays.Attributes {
    /// <summary>
    /// Places a member in mapped data with a MACRO-11 style line: "[LABEL:] [.BLKB|.BLKW|.BLKC operand]".
    /// The operand is a number (octal, or decimal when it ends in '.'), or "?NAME": the size is the
    /// value of the member labelled NAME, optionally chosen from "?NAME:=IF:THEN...:ELSE".
    /// "?@&lt;LEN&gt;" and "?@#NAME" take the size from the member's own type; a lone "?" reads
    /// elements until the data ends.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class MapAttribute : Attribute {
        /// <summary>Label before ':', or null when there is none.</summary>
        public readonly string MacName;
        /// <summary>Operand after '?', without it; empty for a numeric size.</summary>
        public readonly string MapName = string.Empty;
        /// <summary>Fixed size in bytes (a .BLKW count is doubled); 0 for a label or a '?' operand.</summary>
        public readonly long Length;
        public readonly FieldType Field;
        public readonly PDP11Type DataType;
        public readonly ByteOrder DataOrder;
        /// <summary>For "?NAME:=IF:THEN:ELSE": the size is Then when NAME holds If, else Else.</summary>
        public readonly (long If, long Then)[] Choices;
        public readonly long Else;

        public MapAttribute(string description, PDP11Type dataType = PDP11Type.ByDescription, ByteOrder dataOrder = ByteOrder.LittleByteEndian) {
            // No description names a Radix-50 directive, so a type left to the description is plain.
            DataType = dataType == PDP11Type.ByDescription ? PDP11Type.Plain : dataType;
            DataOrder = dataOrder;

            string text = description.Trim();
            int directive = text.IndexOf(".BLK", StringComparison.OrdinalIgnoreCase);
            string label = (directive < 0 ? text : text.Substring(0, directive)).Trim().TrimEnd(':').Trim();
            MacName = label.Length != 0 ? label : null;
            if (directive < 0)
                return;

            string blk = text.Substring(directive, 5).ToUpperInvariant();
            string operand = text.Substring(directive + 5).Trim();
            Field = blk == ".BLKW" ? FieldType.Word : FieldType.Byte;
            if (operand.StartsWith("?")) {
                string[] parts = operand.Substring(1).Split(":=");
                MapName = parts[0].Trim();
                if (parts.Length > 1) {
                    var choices = new List<(long If, long Then)>();
                    for (int i = 1; i < parts.Length; i++) {
                        string[] values = parts[i].Split(':');
                        choices.Add((ParseNumber(values[0]), ParseNumber(values[1])));
                        if (values.Length > 2)
                            Else = ParseNumber(values[2]);
                    }
                    Choices = choices.ToArray();
                }
            } else {
                Length = ParseNumber(operand) * (Field == FieldType.Word ? 2 : 1);
            }
        }

        /// <summary>
        /// MACRO-11 number: octal, decimal when it ends in '.', with an optional sign.
        /// </summary>
        internal static long ParseNumber(string text) {
            text = text.Trim();
            if (text.StartsWith("-"))
                return -ParseNumber(text.Substring(1));
            text = text.TrimStart('+');
            return text.EndsWith(".") ? Convert.ToInt64(text.Substring(0, text.Length - 1), 10)
                                      : Convert.ToInt64(text, 8);
        }
    }
}
