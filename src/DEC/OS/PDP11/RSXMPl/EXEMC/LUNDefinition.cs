using System;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Types.MappedArrays.Attributes;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.EXEMC {
    /// <summary>
    /// One entry of the label's LUN table: the device the task builder assigned to a logical unit,
    /// two ASCII characters and the unit number.
    /// </summary>
    [Serializable, Macro("LBLDF$")]
    public class LUNDefinition {
	    [Map("L$UDEV: .BLKB 2", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public string DeviceName;
	    [Map("L$UNIT: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 Unit;

        static LUNDefinition() {
            MapperHelpers.StaticFieldsValueUpdater<LUNDefinition>();
        }
        public LUNDefinition(IArray<byte> data, long baseOffset = 0) {
            MapperHelpers.OneWayMapper(this, data, baseOffset);
        }
    }
}
