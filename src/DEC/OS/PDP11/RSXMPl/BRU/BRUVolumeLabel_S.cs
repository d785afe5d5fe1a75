/*
 * Maps the 80-character ANSI VOL1 label: 4+6+14+13+14+28+1 text bytes, each naming a blank as fill
 * character and accessed through MapperHelpers under the property's own name.
 */
using System;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Types;
using Ru.RenleRen.Types.MappedArrays.Attributes;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.BRU
{
    /// <summary>
    /// ANSI volume label (VOL1), the first record of a BRU tape.
    /// </summary>
    [Serializable]
    [Macro("VOL1")]
    public class BRUVolumeLabel_S : BaseMappedClass
    {
        /// <summary>
        /// Bytes 0–3 hold VOL1.
        /// </summary>
        [FillChar(' ')]
        [Map("V.LID: .BLKB 4")]
        public String LabelId { get { return (String)MapperHelpers.GetValue(this, "LabelId"); } set { MapperHelpers.SetValue(this, "LabelId", value); } }
        /// <summary>
        /// Bytes 4–9; the tests' record "VOL1TAPE01" gives TAPE01, exactly six characters with no
        /// padding.
        /// </summary>
        [FillChar(' ')]
        [Map("V.VID: .BLKB 6")]
        public String VolumeId { get { return (String)MapperHelpers.GetValue(this, "VolumeId"); } set { MapperHelpers.SetValue(this, "VolumeId", value); } }
        [FillChar(' ')]
        [Map("V.RS1: .BLKB 14.")]
        public String Reserved1 { get { return (String)MapperHelpers.GetValue(this, "Reserved1"); } set { MapperHelpers.SetValue(this, "Reserved1", value); } }
        /// <summary>
        /// Bytes 24–36, after the 14-byte reserved field; the owner follows at 37–50.
        /// </summary>
        [FillChar(' ')]
        [Map("V.IMP: .BLKB 13.")]
        public String ImplementationId { get { return (String)MapperHelpers.GetValue(this, "ImplementationId"); } set { MapperHelpers.SetValue(this, "ImplementationId", value); } }
        [FillChar(' ')]
        [Map("V.OWN: .BLKB 14.")]
        public String OwnerId { get { return (String)MapperHelpers.GetValue(this, "OwnerId"); } set { MapperHelpers.SetValue(this, "OwnerId", value); } }
        [FillChar(' ')]
        [Map("V.RS2: .BLKB 28.")]
        public String Reserved2 { get { return (String)MapperHelpers.GetValue(this, "Reserved2"); } set { MapperHelpers.SetValue(this, "Reserved2", value); } }
        /// <summary>
        /// The last byte, 79: 4+6+14+13+14+28 = 79 bytes precede it.
        /// </summary>
        [FillChar(' ')]
        [Map("V.LSV: .BLKB 1")]
        public String LabelVersion { get { return (String)MapperHelpers.GetValue(this, "LabelVersion"); } set { MapperHelpers.SetValue(this, "LabelVersion", value); } }
        /// <summary>
        /// Runs once per type before the first instance or static access, so
        /// StaticFieldsValueUpdater always precedes property use.
        /// </summary>
        static BRUVolumeLabel_S()
        {
            MapperHelpers.StaticFieldsValueUpdater<BRUVolumeLabel_S>();
        }
        /// <summary>
        /// Reads the label from data at baseOffset, zero by default.
        /// </summary>
        public BRUVolumeLabel_S(MappedToByteArray data, Int64 baseOffset = 0)
            : base(data, baseOffset)
        {
        }
        public BRUVolumeLabel_S()
        {
            MapperHelpers.TwoWayMapper(this);
        }
    }
}
