/*
 * Maps the 80-byte UFD record of a BRU tape: a 4-byte tag, the directory file's number, sequence
 * and volume words, its name and type as Radix-50 words, its version, then 60 reserved bytes. The
 * tests' Ufd() writes the same layout byte by byte, so the two must agree on every offset.
 */
using System;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Types;
using Ru.RenleRen.Types.MappedArrays.Attributes;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.BRU
{
    /// <summary>
    /// UFD record (80 bytes): "UFD", the directory file's id and name (e.g. 001001.DIR;1); the
    /// directory's entries or its files' headers follow.
    /// </summary>
    [Serializable]
    [Macro("UFD")]
    public class BRUUfdRecord_S : BaseMappedClass
    {
        /// <summary>
        /// Bytes 0–3; the tests write only "UFD", so the fourth byte stays zero.
        /// </summary>
        [Map("U.TAG: .BLKB 4")]
        public String Tag { get { return (String)MapperHelpers.GetValue(this, "Tag"); } set { MapperHelpers.SetValue(this, "Tag", value); } }
        /// <summary>
        /// Offset 4; the hand-made tape uses 4 for the 000000 directory and 6 for 001001.
        /// </summary>
        [Map("U.FNUM: .BLKW 1")]
        public UInt16 FileNumber { get { return (UInt16)MapperHelpers.GetValue(this, "FileNumber"); } set { MapperHelpers.SetValue(this, "FileNumber", value); } }
        [Map("U.FSEQ: .BLKW 1")]
        public UInt16 FileSequence { get { return (UInt16)MapperHelpers.GetValue(this, "FileSequence"); } set { MapperHelpers.SetValue(this, "FileSequence", value); } }
        [Map("U.FRVN: .BLKW 1")]
        public UInt16 FileVolume { get { return (UInt16)MapperHelpers.GetValue(this, "FileVolume"); } set { MapperHelpers.SetValue(this, "FileVolume", value); } }
        /// <summary>
        /// Three words at offsets 10–15, three Radix-50 characters per word, so up to nine
        /// characters; Ufd() fills only the first two, leaving a six-character name and a zero
        /// third word.
        /// </summary>
        [Map("U.FNAM: .BLKW 3", PDP11Type.Radix50)]
        public String DirectoryName { get { return (String)MapperHelpers.GetValue(this, "DirectoryName"); } set { MapperHelpers.SetValue(this, "DirectoryName", value); } }
        /// <summary>
        /// One Radix-50 word at 16 gives a three-character type such as DIR.
        /// </summary>
        [Map("U.FTYP: .BLKW 1", PDP11Type.Radix50)]
        public String DirectoryType { get { return (String)MapperHelpers.GetValue(this, "DirectoryType"); } set { MapperHelpers.SetValue(this, "DirectoryType", value); } }
        [Map("U.FVER: .BLKW 1")]
        public UInt16 DirectoryVersion { get { return (UInt16)MapperHelpers.GetValue(this, "DirectoryVersion"); } set { MapperHelpers.SetValue(this, "DirectoryVersion", value); } }
        /// <summary>
        /// 20 bytes of fields plus 60 reserved (decimal, as the period marks) make 80.
        /// </summary>
        [Map("U.RSV: .BLKB 60.")]
        public Byte[] Reserved { get { return (Byte[])MapperHelpers.GetValue(this, "Reserved"); } set { MapperHelpers.SetValue(this, "Reserved", value); } }
        static BRUUfdRecord_S()
        {
            MapperHelpers.StaticFieldsValueUpdater<BRUUfdRecord_S>();
        }
        public BRUUfdRecord_S(MappedToByteArray data, Int64 baseOffset = 0)
            : base(data, baseOffset)
        {
        }
        public BRUUfdRecord_S()
        {
            MapperHelpers.TwoWayMapper(this);
        }
    }
}
