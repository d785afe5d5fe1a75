namespace Ru.RenleRen.DEC.OS.PDP11.DOS11 {
    using System;
    using Ru.RenleRen.Helpers;
    using Ru.RenleRen.Types;
    using Ru.RenleRen.Types.MappedArrays.Attributes;

    /// <summary>
    /// Writable view of the 14-byte DOS-11 magtape file label; the Map attributes give the field
    /// order, so reordering the mapped properties changes the layout.
    /// </summary>
    [Serializable]
    [Macro(".MTHDR")]
    public class MTFileHeader_S : BaseMappedClass {
        [Map(".FNAM1: .BLKW 2", PDP11Type.Radix50)]
        public String FileName1 { get { return (String)MapperHelpers.GetValue(this, "FileName1"); } set { MapperHelpers.SetValue(this, "FileName1", value); } }
        [Map(".FEXT:  .BLKW 1", PDP11Type.Radix50)]
        public String FileExt { get { return (String)MapperHelpers.GetValue(this, "FileExt"); } set { MapperHelpers.SetValue(this, "FileExt", value); } }
        [Map(".FUIC:  .BLKW 1")]
        public UIC Owner { get { return (UIC)MapperHelpers.GetValue(this, "Owner"); } set { MapperHelpers.SetValue(this, "Owner", value); } }
        [Map(".FPROT: .BLKB 1")]
        public Byte ProtectionCode { get { return (Byte)MapperHelpers.GetValue(this, "ProtectionCode"); } set { MapperHelpers.SetValue(this, "ProtectionCode", value); } }
        [Map(".FUNUS: .BLKB 1")]
        public Byte Unused1 { get { return (Byte)MapperHelpers.GetValue(this, "Unused1"); } set { MapperHelpers.SetValue(this, "Unused1", value); } }
        [Map(".FCDAT: .BLKW 1")]
        public DOS11Date CreationDate { get { return (DOS11Date)MapperHelpers.GetValue(this, "CreationDate"); } set { MapperHelpers.SetValue(this, "CreationDate", value); } }
        [Map(".FNAM3: .BLKW 1", PDP11Type.Radix50)]
        public String FileName3 { get { return (String)MapperHelpers.GetValue(this, "FileName3"); } set { MapperHelpers.SetValue(this, "FileName3", value); } }
        /// <summary>
        /// Up to 9 characters: the first six go to .FNAM1, the rest to .FNAM3 (zero when none).
        /// </summary>
        public String FileName {
            get { return (FileName1 + FileName3).TrimEnd(); }
            set {
                FileName1 = value.Length > 6 ? value.Substring(0, 6) : value;
                FileName3 = value.Length > 6 ? value.Substring(6) : String.Empty;
            }
        }
        static MTFileHeader_S() {
            MapperHelpers.StaticFieldsValueUpdater<MTFileHeader_S>();
        }
        public MTFileHeader_S(MappedToByteArray data, Int64 baseOffset = 0)
            : base(data, baseOffset) {
        }
        /// <summary>
        /// Standalone label with its own 14-byte buffer, to be filled and written with ToArray.
        /// </summary>
        public MTFileHeader_S() {
            MapperHelpers.TwoWayMapper(this);
        }
    }
}
