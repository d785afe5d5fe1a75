using System;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Types;
using Ru.RenleRen.Types.MappedArrays.Attributes;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.BRU
{
    /// <summary>
    /// Backup-set control block (80 bytes), the first record after the labels' tape mark. The
    /// layout is the program's own: the set's name, the saved volume's name and the date, then
    /// zeros.
    /// </summary>
    [Serializable]
    [Macro("BACKUP")]
    public class BRUBackupBlock_S : BaseMappedClass
    {
        [FillChar(' ')]
        [Map("B.SET: .BLKB 12.")]
        public String SetName { get { return (String)MapperHelpers.GetValue(this, "SetName"); } set { MapperHelpers.SetValue(this, "SetName", value); } }
        [FillChar(' ')]
        [Map("B.VOL: .BLKB 12.")]
        public String VolumeName { get { return (String)MapperHelpers.GetValue(this, "VolumeName"); } set { MapperHelpers.SetValue(this, "VolumeName", value); } }
        [Map("B.DAT: .BLKB 13.")]
        public String DateTime { get { return (String)MapperHelpers.GetValue(this, "DateTime"); } set { MapperHelpers.SetValue(this, "DateTime", value); } }
        [Map("B.RSV: .BLKB 43.")]
        public Byte[] Reserved { get { return (Byte[])MapperHelpers.GetValue(this, "Reserved"); } set { MapperHelpers.SetValue(this, "Reserved", value); } }
        static BRUBackupBlock_S()
        {
            MapperHelpers.StaticFieldsValueUpdater<BRUBackupBlock_S>();
        }
        public BRUBackupBlock_S(MappedToByteArray data, Int64 baseOffset = 0)
            : base(data, baseOffset)
        {
        }
        public BRUBackupBlock_S()
        {
            MapperHelpers.TwoWayMapper(this);
        }
    }
}
