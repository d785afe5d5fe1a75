/*
 * Describes a DOS-11 header record as fields whose Map attributes give a MACRO-11 style label, a
 * storage directive (.BLKB is one byte, .BLKW one 16-bit word) and little-endian byte order. The
 * instance constructor passes itself to MapperHelpers.OneWayMapper, which fills these fields from
 * a byte array starting at baseOffset. The static constructor runs StaticFieldsValueUpdater for
 * the type once, before its first use.
 */
namespace Ru.RenleRen.DEC.OS.PDP11.DOS11 {
    using System;
    using Ru.RenleRen.Helpers;
    using Ru.RenleRen.Support.Interfaces;
    using Ru.RenleRen.Types;
    using Ru.RenleRen.Types.MappedArrays;
    using Ru.RenleRen.Types.MappedArrays.Attributes;

    [Serializable]
    [Macro(".CILHD")]
    public class CILHeader {
        [Map(".CLCOD: .BLKB 1",PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public byte Code;
        [Map(".CLLEN: .BLKB 1",PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public byte Length;
        /// <summary>
        /// Two words, four bytes in all, typed as DOS11Time; that type's word-array constructor
        /// takes the high word first.
        /// </summary>
        [Map(".CHTIM: .BLKW 2", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public DOS11Time Time;
        [Map(".CHDAT: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public DOS11Date Date;
        [Map(".CHBSZ: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public UInt16 BlockSize;
        [Map(".CHIMC: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public UInt16 ImageCount;
		[Map(".CHHSZ: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
		public UInt16 HeaderSize;
		[Map(".CHFS0: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
		public UInt16 FileSize0;
		[Map(".CHFS1: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
		public UInt16 FileSize1;
		[Map(".CHFS2: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
		public UInt16 FileSize2;
		[Map(".CHFS3: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
		public UInt16 FileSize3;
        /// <summary>
        /// RAWData and COMDs have no Map attribute, unlike every field above them.
        /// </summary>
        public SmartArray<Byte> RAWData;

        public COMD[] COMDs;

        static CILHeader() {
            MapperHelpers.StaticFieldsValueUpdater<CILHeader>();
        }
        public CILHeader(IArray<byte> data, long baseOffset =0) {
            MapperHelpers.OneWayMapper(this, data, baseOffset);
        }
    }
}
