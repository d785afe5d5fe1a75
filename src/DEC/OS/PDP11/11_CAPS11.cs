/*
 * Describes a CAPS-11 cassette file header and a user identification code as typed views over raw
 * bytes and words. The header lays out its fields with MACRO-11 style directives in Map
 * attributes. Each header property reads or writes its slot through MapperHelpers by name. The
 * data comes either from a supplied buffer at an offset or, with the parameterless constructor,
 * through TwoWayMapper. UIC keeps one 16-bit word, with the group in the high byte and the member
 * in the low byte, and converts it to and from bracketed octal text.
 */
using System;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Types;
using Ru.RenleRen.Types.MappedArrays.Attributes;
using Ru.RenleRen.DEC.OS.PDP11.CAPS11;

namespace Ru.RenleRen.DEC.OS.PDP11
{
    [Serializable]
    [Macro(".MTHDR")]
    public class CAPS11FileHeader_S: BaseMappedClass
    {
        /// <summary>
        /// Each property passes its own name as a string to GetValue and SetValue, so renaming a
        /// property without changing the string breaks its mapping.
        /// </summary>
        [Map(".SENT:  .BLKB 1")]
        public Byte SentinelFileFlag { get { return (Byte)MapperHelpers.GetValue(this, "SentinelFileFlag"); } set { MapperHelpers.SetValue(this, "SentinelFileFlag", value); } }
        /// <summary>
        /// The location counter steps back one byte, so the six-byte name starts on the same byte
        /// as the sentinel flag and shares it.
        /// </summary>
        [Set(".=.-1")]
        [FillChar(' ')]
        [Map(".FNAM1: .BLKB 6")]
        public String FileName { get { return (String)MapperHelpers.GetValue(this, "FileName"); } set { MapperHelpers.SetValue(this, "FileName", value); } }
        [FillChar(' ')]
        [Map(".FEXT:  .BLKB 3")]
        public String FileExt { get { return (String)MapperHelpers.GetValue(this, "FileExt"); } set { MapperHelpers.SetValue(this, "FileExt", value); } }
        [Map(".FTYPE: .BLKB 1")]
        public CAPS11FileTypes FileType { get { return (CAPS11FileTypes)MapperHelpers.GetValue(this, "FileType"); } set { MapperHelpers.SetValue(this, "FileType", value); } }
        /// <summary>
        /// This word is mapped big-endian, unlike the PDP-11's native little-endian word order.
        /// </summary>
        [Map(".FRLEN: .BLKW 1", PDP11Type.ByDescription, ByteOrder.BigByteEndian)]
        public UInt16 RecordLength { get { return (UInt16)MapperHelpers.GetValue(this, "RecordLength"); } set { MapperHelpers.SetValue(this, "RecordLength", value); } }
        [Map(".FSQNM: .BLKB 1")]
        public Byte FileSequenceNumber { get { return (Byte)MapperHelpers.GetValue(this, "FileSequenceNumber"); } set { MapperHelpers.SetValue(this, "FileSequenceNumber", value); } }
        [Map(".FHQLN: .BLKB 1")]
        public Byte HeaderContinuationLength { get { return (Byte)MapperHelpers.GetValue(this, "HeaderContinuationLength"); } set { MapperHelpers.SetValue(this, "HeaderContinuationLength", value); } }
        [Map(".FCDAT: .BLKB 6")]
        public CAPS11Date FileCreationDate { get { return (CAPS11Date)MapperHelpers.GetValue(this, "FileCreationDate"); } set { MapperHelpers.SetValue(this, "FileCreationDate", value); } }
        [Map(".FUNUS: .BLKB 14")]
        public Byte[] UnUsedTrailer { get { return (Byte[])MapperHelpers.GetValue(this, "UnUsedTrailer"); } set { MapperHelpers.SetValue(this, "UnUsedTrailer", value); } }
        /// <summary>
        /// A header counts as a sentinel when its first byte is zero; that byte is also the first
        /// character of FileName.
        /// </summary>
        public bool IsSentinelFile { get { return SentinelFileFlag == 0; } }
        static CAPS11FileHeader_S()
        {
            MapperHelpers.StaticFieldsValueUpdater<CAPS11FileHeader_S>();
        }
        public CAPS11FileHeader_S(MappedToByteArray data, Int64 baseOffset = 0)
            :base(data, baseOffset)
        {
        }
        public CAPS11FileHeader_S()
        {
            MapperHelpers.TwoWayMapper(this);
        }
    }
    [Serializable]
    public class UIC
    {
        /// <summary>
        /// Group sits in the high byte and member in the low byte; the value is zero by default.
        /// </summary>
        UInt16 uic;
        public string UserIdentificationCode
        {
            get
            {
                return Decode(this.uic);
            }
            set
            {
                uic = Encode(value);
            }
        }
        public UIC() 
        {
            uic = 0;
        }
        public UIC(UInt16 pUic)
        {
            uic = pUic;
        }
        public UIC(Ru.RenleRen.Support.Interfaces.IArray<UInt16> pUic, int offset)
        {
            uic = pUic[offset];
        }
        public UIC(Byte group, Byte member)
        {
            // For example, group 1 and member 2 are stored as 1*256+2 = 258.
            uic = (UInt16)(group * 256 + member);
        }
        public UIC(String pUic)
        {
            uic = Encode(pUic);
        }
        public override string ToString()
        {
            return this.UserIdentificationCode;
        }
        public static explicit operator UInt16(UIC d)
        {
            return d.uic;
        }
        public static explicit operator UIC(UInt16 b)
        {
            return new UIC(b);
        }
        static String Decode(UInt16 uic)
        {
            // Decode splits the word by 256 and formats each half in octal, inside brackets and
            // separated by a comma.
            Byte group = (Byte)(uic / 256);
            Byte member = (Byte)(uic % 256);
            return "[" + OctalConverters.Octal(group, 1) + "," + OctalConverters.Octal(member, 1) + "]";
        }
        static UInt16 Encode(String value)
        {
            UInt16 result = 0;
            // Brackets are stripped first; a null string throws at this point.
            value = value.TrimStart(new char[] { '[' }).TrimEnd(new char[] { ']' });
            String[] parts = value.Split(new char[] { ',' });
            if (parts.Length == 2)
            {
                result = (UInt16)(OctalConverters.Octal(parts[0]) * 256 + OctalConverters.Octal(parts[1]));
            }
            else
            {
                // Without a comma the text needs at least six characters, read as three octal
                // digits of group and three of member, such as 001002; shorter text makes
                // Substring throw.
                result = (UInt16)(OctalConverters.Octal(value.Substring(0, 3)) * 256 + OctalConverters.Octal(value.Substring(3, 3)));
            }
            return result;
        }
    }
}
