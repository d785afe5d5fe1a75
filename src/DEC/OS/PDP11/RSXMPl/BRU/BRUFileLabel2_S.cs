/*
 * Maps the 80-character ANSI HDR2/EOF2 label: 4+1+5+5+35+2+28 text bytes, each naming a blank as
 * fill character and read and written through MapperHelpers under the property's own name.
 */
using System;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Types;
using Ru.RenleRen.Types.MappedArrays.Attributes;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.BRU
{
    /// <summary>
    /// ANSI second file label (HDR2 / EOF2): record format and block length of the backup set.
    /// </summary>
    [Serializable]
    [Macro("HDR2")]
    public class BRUFileLabel2_S : BaseMappedClass
    {
        [FillChar(' ')]
        [Map("L2.LID: .BLKB 4")]
        public String LabelId { get { return (String)MapperHelpers.GetValue(this, "LabelId"); } set { MapperHelpers.SetValue(this, "LabelId", value); } }
        /// <summary>
        /// Byte 4; the tests' label text "HDR2U0414404144" puts U here.
        /// </summary>
        [FillChar(' ')]
        [Map("L2.RFM: .BLKB 1")]
        public String RecordFormat { get { return (String)MapperHelpers.GetValue(this, "RecordFormat"); } set { MapperHelpers.SetValue(this, "RecordFormat", value); } }
        /// <summary>
        /// Bytes 5–9 and then 10–14 hold block and record length as five characters each; in that
        /// same test label both read 04144.
        /// </summary>
        [FillChar(' ')]
        [Map("L2.BLL: .BLKB 5")]
        public String BlockLength { get { return (String)MapperHelpers.GetValue(this, "BlockLength"); } set { MapperHelpers.SetValue(this, "BlockLength", value); } }
        [FillChar(' ')]
        [Map("L2.RCL: .BLKB 5")]
        public String RecordLength { get { return (String)MapperHelpers.GetValue(this, "RecordLength"); } set { MapperHelpers.SetValue(this, "RecordLength", value); } }
        [FillChar(' ')]
        [Map("L2.SYS: .BLKB 35.")]
        public String SystemDependent { get { return (String)MapperHelpers.GetValue(this, "SystemDependent"); } set { MapperHelpers.SetValue(this, "SystemDependent", value); } }
        /// <summary>
        /// Two characters at bytes 50–51, after the 35 system-dependent bytes at 15–49; the
        /// reserved 28 bytes then end the label at 79.
        /// </summary>
        [FillChar(' ')]
        [Map("L2.BOF: .BLKB 2")]
        public String BufferOffset { get { return (String)MapperHelpers.GetValue(this, "BufferOffset"); } set { MapperHelpers.SetValue(this, "BufferOffset", value); } }
        [FillChar(' ')]
        [Map("L2.RSV: .BLKB 28.")]
        public String Reserved { get { return (String)MapperHelpers.GetValue(this, "Reserved"); } set { MapperHelpers.SetValue(this, "Reserved", value); } }
        /// <summary>
        /// Runs once before the type is first used, so the per-type mapper call always precedes
        /// field access.
        /// </summary>
        static BRUFileLabel2_S()
        {
            MapperHelpers.StaticFieldsValueUpdater<BRUFileLabel2_S>();
        }
        public BRUFileLabel2_S(MappedToByteArray data, Int64 baseOffset = 0)
            : base(data, baseOffset)
        {
        }
        /// <summary>
        /// The constructor without data gives the object to TwoWayMapper before any field is
        /// assigned.
        /// </summary>
        public BRUFileLabel2_S()
        {
            MapperHelpers.TwoWayMapper(this);
        }
    }
}
