/*
 * Maps the 80-character ANSI HDR1/EOF1 label onto a byte array, field by field in label order:
 * 4+17+6+4+4+6+6+6+1+6+13+7 bytes add up to 80. Every field is text and names a blank as its fill
 * character. Values pass through MapperHelpers under the string in each accessor, which is the
 * property's own name, so renaming one means renaming both.
 */
using System;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Types;
using Ru.RenleRen.Types.MappedArrays.Attributes;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.BRU
{
    /// <summary>
    /// ANSI first file label (HDR1 before a backup set, EOF1 after it); the file identifier holds
    /// the backup set's name.
    /// </summary>
    [Serializable]
    [Macro("HDR1")]
    public class BRUFileLabel1_S : BaseMappedClass
    {
        /// <summary>
        /// Bytes 0–3; the tests' hand-made tape writes HDR1 here before the set and EOF1 after it.
        /// </summary>
        [FillChar(' ')]
        [Map("L1.LID: .BLKB 4")]
        public String LabelId { get { return (String)MapperHelpers.GetValue(this, "LabelId"); } set { MapperHelpers.SetValue(this, "LabelId", value); } }
        /// <summary>
        /// Bytes 4–20; the test record built from "HDR1MYSET" leaves MYSET followed by blanks here.
        /// </summary>
        [FillChar(' ')]
        [Map("L1.FID: .BLKB 17.")]
        public String FileId { get { return (String)MapperHelpers.GetValue(this, "FileId"); } set { MapperHelpers.SetValue(this, "FileId", value); } }
        [FillChar(' ')]
        [Map("L1.FSI: .BLKB 6")]
        public String FileSetId { get { return (String)MapperHelpers.GetValue(this, "FileSetId"); } set { MapperHelpers.SetValue(this, "FileSetId", value); } }
        [FillChar(' ')]
        [Map("L1.FSN: .BLKB 4")]
        public String SectionNumber { get { return (String)MapperHelpers.GetValue(this, "SectionNumber"); } set { MapperHelpers.SetValue(this, "SectionNumber", value); } }
        [FillChar(' ')]
        [Map("L1.SEQ: .BLKB 4")]
        public String SequenceNumber { get { return (String)MapperHelpers.GetValue(this, "SequenceNumber"); } set { MapperHelpers.SetValue(this, "SequenceNumber", value); } }
        [FillChar(' ')]
        [Map("L1.GEN: .BLKB 6")]
        public String Generation { get { return (String)MapperHelpers.GetValue(this, "Generation"); } set { MapperHelpers.SetValue(this, "Generation", value); } }
        [FillChar(' ')]
        [Map("L1.CRD: .BLKB 6")]
        public String CreationDate { get { return (String)MapperHelpers.GetValue(this, "CreationDate"); } set { MapperHelpers.SetValue(this, "CreationDate", value); } }
        [FillChar(' ')]
        [Map("L1.EXD: .BLKB 6")]
        public String ExpirationDate { get { return (String)MapperHelpers.GetValue(this, "ExpirationDate"); } set { MapperHelpers.SetValue(this, "ExpirationDate", value); } }
        [FillChar(' ')]
        [Map("L1.ACC: .BLKB 1")]
        public String Accessibility { get { return (String)MapperHelpers.GetValue(this, "Accessibility"); } set { MapperHelpers.SetValue(this, "Accessibility", value); } }
        /// <summary>
        /// Six characters of text at bytes 54–59, not a binary word like the block count in the
        /// data prefix.
        /// </summary>
        [FillChar(' ')]
        [Map("L1.BLC: .BLKB 6")]
        public String BlockCount { get { return (String)MapperHelpers.GetValue(this, "BlockCount"); } set { MapperHelpers.SetValue(this, "BlockCount", value); } }
        /// <summary>
        /// The trailing period, here and in 17., marks a decimal count.
        /// </summary>
        [FillChar(' ')]
        [Map("L1.SYS: .BLKB 13.")]
        public String SystemCode { get { return (String)MapperHelpers.GetValue(this, "SystemCode"); } set { MapperHelpers.SetValue(this, "SystemCode", value); } }
        [FillChar(' ')]
        [Map("L1.RSV: .BLKB 7")]
        public String Reserved { get { return (String)MapperHelpers.GetValue(this, "Reserved"); } set { MapperHelpers.SetValue(this, "Reserved", value); } }
        /// <summary>
        /// A static constructor runs once per type, before the first instance is made or a static
        /// member is used, so StaticFieldsValueUpdater has run for this type before any property is
        /// touched.
        /// </summary>
        static BRUFileLabel1_S()
        {
            MapperHelpers.StaticFieldsValueUpdater<BRUFileLabel1_S>();
        }
        /// <summary>
        /// Takes the label from data starting at baseOffset, which defaults to 0.
        /// </summary>
        public BRUFileLabel1_S(MappedToByteArray data, Int64 baseOffset = 0)
            : base(data, baseOffset)
        {
        }
        /// <summary>
        /// With no array given, the new label is handed to TwoWayMapper before any field is set.
        /// </summary>
        public BRUFileLabel1_S()
        {
            MapperHelpers.TwoWayMapper(this);
        }
    }
}
