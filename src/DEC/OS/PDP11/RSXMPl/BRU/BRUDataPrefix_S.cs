/*
 * Maps the 48-byte prefix of a BRU data record onto a byte array: five 16-bit words at offsets 0,
 * 2, 4, 6 and 8, then 38 reserved bytes, so the blocks it describes start at byte 48 of the
 * record. Each property reads and writes through MapperHelpers under the string in its accessor,
 * which is the property's own name, so the two must stay equal.
 */
using System;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Types;
using Ru.RenleRen.Types.MappedArrays.Attributes;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.BRU
{
    /// <summary>
    /// Prefix (48 bytes) of a data record: which file and which of its virtual blocks follow. The
    /// layout is the program's own.
    /// </summary>
    [Serializable]
    [Macro("DAT")]
    public class BRUDataPrefix_S : BaseMappedClass
    {
        [Map("D.FNUM: .BLKW 1")]
        public UInt16 FileNumber { get { return (UInt16)MapperHelpers.GetValue(this, "FileNumber"); } set { MapperHelpers.SetValue(this, "FileNumber", value); } }
        [Map("D.FSEQ: .BLKW 1")]
        public UInt16 FileSequence { get { return (UInt16)MapperHelpers.GetValue(this, "FileSequence"); } set { MapperHelpers.SetValue(this, "FileSequence", value); } }
        /// <summary>
        /// Offsets 4 and 6 hold the high and low halves of the first virtual block number; the
        /// tests' Data() sets only the low word.
        /// </summary>
        [Map("D.VBNH: .BLKW 1")]
        public UInt16 FirstVBNHigh { get { return (UInt16)MapperHelpers.GetValue(this, "FirstVBNHigh"); } set { MapperHelpers.SetValue(this, "FirstVBNHigh", value); } }
        [Map("D.VBNL: .BLKW 1")]
        public UInt16 FirstVBNLow { get { return (UInt16)MapperHelpers.GetValue(this, "FirstVBNLow"); } set { MapperHelpers.SetValue(this, "FirstVBNLow", value); } }
        /// <summary>
        /// Offset 8; the tests fill it with the number of 512-byte blocks appended after the
        /// prefix.
        /// </summary>
        [Map("D.BCNT: .BLKW 1")]
        public UInt16 BlockCount { get { return (UInt16)MapperHelpers.GetValue(this, "BlockCount"); } set { MapperHelpers.SetValue(this, "BlockCount", value); } }
        /// <summary>
        /// The trailing period marks 38 as decimal: 10 bytes of words plus 38 make the 48.
        /// </summary>
        [Map("D.RSV: .BLKB 38.")]
        public Byte[] Reserved { get { return (Byte[])MapperHelpers.GetValue(this, "Reserved"); } set { MapperHelpers.SetValue(this, "Reserved", value); } }
        static BRUDataPrefix_S()
        {
            MapperHelpers.StaticFieldsValueUpdater<BRUDataPrefix_S>();
        }
        public BRUDataPrefix_S(MappedToByteArray data, Int64 baseOffset = 0)
            : base(data, baseOffset)
        {
        }
        public BRUDataPrefix_S()
        {
            MapperHelpers.TwoWayMapper(this);
        }
    }
}
