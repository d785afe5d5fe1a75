namespace Ru.RenleRen.DEC.OS.PDP11.DOS11 {
    using System;
    using Ru.RenleRen.DEC.Common.PDP11;
    using Ru.RenleRen.Helpers;
    using Ru.RenleRen.Support.Interfaces;
    using Ru.RenleRen.Types.MappedArrays.Attributes;

    /// <summary>
    /// DOS-11 magtape file label (14 bytes): name, type, owner, protection, date, then characters
    /// 7-9 of the name. A 12-byte label, as DOS/BATCH writes it, reads with a 6-character name.
    /// </summary>
    [Serializable]
    [Macro(".MTHDR")]
    public class MTFileHeader {
        [Map(".FNAM1: .BLKW 2", PDP11Type.Radix50, ByteOrder.LittleByteEndian)]
        public string FileName1;
        [Map(".FEXT:  .BLKW 1", PDP11Type.Radix50, ByteOrder.LittleByteEndian)]
        public string FileExt;
        [Map(".FUIC:  .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public UIC Owner;
        [Map(".FPROT: .BLKB 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public byte ProtectionCode;
        [Map(".FUNUS: .BLKB 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public byte Unused1;
        /// <summary>
        /// Bit 15 (the contiguous flag of XXDP tapes) is dropped by DOS11Date.
        /// </summary>
        [Map(".FCDAT: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public DOS11Date CreationDate;
        /// <summary>
        /// Kept as the raw word: it reads as 0 when the label is only 12 bytes long.
        /// </summary>
        [Map(".FNAM3: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public UInt16 FileName3;

        /// <summary>
        /// Characters 7-9 are taken only when the seventh is not blank: XXDP keeps the block count
        /// of the file in this word.
        /// </summary>
        public bool IsExtendedName => FileName3 >= 1600 && FileName3 < 64000;

        /// <summary>
        /// Up to 9 characters: the first six, padded, then characters 7-9 when present.
        /// </summary>
        public string FileName => IsExtendedName ? (FileName1.PadRight(6) + FileName3.Rad50Decode()).TrimEnd() : FileName1;

        static MTFileHeader() {
            MapperHelpers.StaticFieldsValueUpdater<MTFileHeader>();
        }
        public MTFileHeader(IArray<byte> data, long baseOffset = 0) {
            MapperHelpers.OneWayMapper(this, data, baseOffset);
        }
    }
}
