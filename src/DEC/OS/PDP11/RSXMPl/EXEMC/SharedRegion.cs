using System;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Types.MappedArrays.Attributes;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.EXEMC {
    /// <summary>
    /// Descriptor of a shared region (library or common) the task links to, one of the L$BLIB
    /// entries of the label block; R$LSIZ gives its length, 34 (octal) bytes.
    /// </summary>
    [Serializable, Macro("LBLDF$")]
    public class SharedRegion {
	    [Map("R$LNAM: .BLKW 2", PDP11Type.Radix50, ByteOrder.LittleByteEndian)]
	    public string Name;
	    [Map("R$LSA:  .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 BaseAddress;
	    [Map("R$LHGV: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 HighestFirstWinAddress;
	    [Map("R$LMXV: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 HighestVirtualAddress;
	    [Map("R$LLDZ: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 LoadSizeIn64bBlocks;
	    [Map("R$LMXZ: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 MaximumSizeIn64bBlocks;
	    [Map("R$LOFF: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 OffsetIntoPartition;
	    [Map("R$LWND: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 WindowBlocksCount;
	    [Map("R$LSEG: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 SizeOfSegmentDescriptors;
	    [Map("R$LFLG: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 Flags;
	    [Map("R$LDAT: .BLKW 3", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public RSXDate CreationDate;
        /// <summary>
        /// Length of one descriptor, set by the static updater.
        /// </summary>
	    [Map("R$LSIZ:", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public static readonly UInt16 Size;

        /// <summary>
        /// Region type bit of R$LFLG (LD$TYP, 000002 octal): set for a library, clear for a common.
        /// </summary>
        public bool IsLibrary { get { return (Flags & 0x0002) != 0; } }

        static SharedRegion() {
            MapperHelpers.StaticFieldsValueUpdater<SharedRegion>();
        }
        public SharedRegion(IArray<byte> data, long baseOffset = 0) {
            MapperHelpers.OneWayMapper(this, data, baseOffset);
        }
    }
}
