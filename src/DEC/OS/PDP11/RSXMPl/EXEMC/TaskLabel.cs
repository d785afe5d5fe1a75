/*
 * Maps a task image label block onto a typed object. Each Map attribute gives a MACRO-11 style
 * label with a storage or count directive, a data type (Radix-50 text or by description) and a
 * byte order. OneWayMapper fills the instance fields from a byte array at a base offset. Static
 * fields with Map or Set attributes are left to StaticFieldsValueUpdater in the static
 * constructor. The Is properties test single TS_FLG bits of Flags, and Dump renders the mapped
 * values as text lines, followed by one nested block per shared region.
 */
using System;
using System.Collections.Generic;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Types;
using Ru.RenleRen.Types.MappedArrays;
using Ru.RenleRen.Types.MappedArrays.Attributes;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.EXEMC {
    /// <summary>
    /// The Macro attribute carries the assembler macro name LBLDF$ for the whole layout, as each
    /// field's Map carries its own label.
    /// </summary>
    [Serializable, Macro("LBLDF$")]
    public class TaskLabel {
	    /// <summary>
	    /// Two Radix-50 words become a string. Radix-50 packs three characters into each 16-bit
	    /// word, so up to six characters fit.
	    /// </summary>
	    [Map("L$BTSK: .BLKW 2", PDP11Type.Radix50, ByteOrder.LittleByteEndian)]
	    public string TaskName;
	    [Map("L$BPAR: .BLKW 2", PDP11Type.Radix50, ByteOrder.LittleByteEndian)]
	    public string TaskPartitionName;
	    [Map("L$BSA:  .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 BaseAddress;
	    [Map("L$BHGV: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 HighestWin0VirtualAddress;
	    [Map("L$BMXV: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 HighestVirtualAddress;
	    /// <summary>
	    /// Dump prints this size and MaximumSizeIn64bBlocks in both decimal and octal.
	    /// </summary>
	    [Map("L$BLDZ: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 LoadSizeIn64bBlocks;
	    [Map("L$BMXZ: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 MaximumSizeIn64bBlocks;
	    [Map("L$BOFF: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 OffsetIntoPartition;
	    /// <summary>
	    /// WindowBlocksCount and SysID are one byte each, so together they take one word.
	    /// </summary>
	    [Map("L$BWND: .BLKB 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public  byte  WindowBlocksCount;
	    /// <summary>
	    /// The count expression of SharedRegions below refers to L$BSYS, so the number of regions
	    /// mapped depends on the value read here.
	    /// </summary>
	    [Map("L$BSYS: .BLKB 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public  byte  SysID;
	    [Map("L$BSEG: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 SizeOfOverlaySegmentDescriptors;
	    /// <summary>
	    /// Holds the TS_FLG bits that every Is property tests.
	    /// </summary>
	    [Map("L$BFLG: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public TS_FLG Flags;
	    /// <summary>
	    /// Three words decoded into one RSXDate.
	    /// </summary>
	    [Map("L$BDAT: .BLKW 3", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public RSXDate CreationDate;
	    /// <summary>
	    /// A counted array of SharedRegion records, whose count expression refers to L$BSYS rather
	    /// than to a fixed number.
	    /// </summary>
	    [Map("L$BLIB: .BLKC ?L$BSYS:=4:15.:7.", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public SharedRegion[] SharedRegions;
        /// <summary>
        /// Eight times the offset of R$LSIZ inside SharedRegion, looked up by its macro label
        /// during type initialisation. An offset of 34 would give 272. The int product is cast back
        /// to 16 bits.
        /// </summary>
        public static readonly UInt16 _LBXL      = (UInt16)(8*(UInt16)MapperHelpers.GetOffsetByMacName(typeof(SharedRegion),"R$LSIZ"));
	    [Map("L$SOME: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 Some;
	    [Map("L$BPRI: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 Priority;
	    [Map("L$BXFR: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 TransferAddress;
	    [Map("L$BEXT: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 TaskExtension;
	    [Map("L$BSGL: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 SegmentLoadListBlockNumber;
	    [Map("L$BHRB: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 HeaderBlockNumber;
	    [Map("L$BBLK: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 LabelBlockCount;
	    [Map("L$BLUN: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 LUNCount;
	    [Map("L$BROB: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 ROImageRelativeBlockNumber;
	    [Map("L$BROL: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 ROImageLoadSizeIn64bBlocks;
	    [Map("L$BRDL: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 RODataSizeIn64bBlocks;
	    [Map("L$BHDB: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 DataHeaderRelativeBlockNumber;
	    [Map("L$BDHV: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 DataWin1HighVirtualAddress;
	    [Map("L$BDMV: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 DataHighVirtualAddress;
	    [Map("L$BDLZ: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 DataLoadSize;
	    [Map("L$BDMZ: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 DataMaxSize;
	    [Map("L$BAPR: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 BAPR;
        /// <summary>
        /// In MACRO-11, .=772 sets the location counter to octal 772 (decimal 506), so Flags2 sits
        /// at that position rather than straight after BAPR.
        /// </summary>
        [Set(".=772")]
	    [Map("L$BFL2: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public TS_FLG2 Flags2;
	    [Map("L$BLRL: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 BLRL;
        /// <summary>
        /// Parsed from the octal string 000401, which is decimal 257.
        /// </summary>
        public static readonly UInt16 LB_REV = OctalConverters.Octal("000401");
	    [Map("L$AME:  .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public UInt16 AME;
        /// <summary>
        /// .=1000 is octal 1000, decimal 512, where the LUN table starts. Its entry count comes
        /// from L$BLUN, the value read into LUNCount.
        /// </summary>
        [Set(".=1000")]
	    [Map("L$LUNS: .BLKC ?L$BLUN", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
	    public LUNDefinition[] LUNTable;
        /// <summary>
        /// Length is static and readonly, with no initializer here. Its label has no storage
        /// directive and sits at the same .=1000 location as LUNTable.
        /// </summary>
        [Set(".=1000")]
	    [Map("L$BASG:", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public static readonly UInt16 Length;

        // Declarations, constants, Usable properties
        public bool IsNoExternalHeader               { get { return Flags.Has(TS_FLG.TS_NXH); } }
        /// <summary>
        /// Like its neighbours, this tests one TS_FLG bit of Flags through Has. None of these
        /// properties reads Flags2.
        /// </summary>
        public bool IsExternalHeader                 { get { return Flags.Has(TS_FLG.TS_XHR); } }
        public bool IsDoesNotMapIOPage               { get { return Flags.Has(TS_FLG.TS_IOP); } }
        public bool IsCheckpointable                 { get { return Flags.Has(TS_FLG.TS_CHK); } }
        public bool IsInCompatabilityMode            { get { return Flags.Has(TS_FLG.TS_CMP); } }
        public bool IsPriviledge                     { get { return Flags.Has(TS_FLG.TS_PRV); } }
        public bool IsNoSend                         { get { return Flags.Has(TS_FLG.TS_NSD); } }
        public bool IsSlaveTask                      { get { return Flags.Has(TS_FLG.TS_SLV); } }
        public bool IsGeneratesPostmortDump          { get { return Flags.Has(TS_FLG.TS_PMD); } }
        public bool IsAncillaryControlProcessor      { get { return Flags.Has(TS_FLG.TS_ACP); } }
        public bool IsNoHeader                       { get { return Flags.Has(TS_FLG.TS_NHD); } }
        /// <summary>
        /// The last of the flag properties.
        /// </summary>
        public bool IsPositionIndependentCode        { get { return Flags.Has(TS_FLG.TS_PIC); } }
        // Constructors
        static TaskLabel() {
            // Runs once, before the first TaskLabel is built or any static field is read, so
            // static values such as _LBXL are computed at that point.
            MapperHelpers.StaticFieldsValueUpdater<TaskLabel>();
        }
        /// <summary>
        /// Fills the instance in place from data. baseOffset defaults to 0, the start of the array.
        /// </summary>
        public TaskLabel(IArray<byte> data, long baseOffset =0) {
            MapperHelpers.OneWayMapper(this, data, baseOffset);
        }

        // Dumpers
        public string[] Dump() {
            // Collects lines in order and returns them as an array, without writing to any output
            // itself.
            var r = new List<string>();
            // Blank lines frame the dump at its start and end.
            r.Add(string.Empty);
            r.Add(string.Format("  Label dump"));
            r.Add(string.Empty);
            r.Add(string.Format("    TaskName                       : {0}",        TaskName                                    ));
            r.Add(string.Format("    TaskPartitionName              : {0}",        TaskPartitionName                           ));
            // Addresses and offsets are shown in octal through Octal(), while counts are shown in
            // decimal.
            r.Add(string.Format("    BaseAddress                    : {0}",        BaseAddress.Octal()                         ));
            r.Add(string.Format("    HighestWin0VirtualAddress      : {0}",        HighestWin0VirtualAddress.Octal()           ));
            r.Add(string.Format("    HighestVirtualAddress          : {0}",        HighestVirtualAddress.Octal()               ));
            r.Add(string.Format("    LoadSizeIn64bBlocks            : {0} {1}",    LoadSizeIn64bBlocks,            LoadSizeIn64bBlocks.Octal()));
            r.Add(string.Format("    MaximumSizeIn64bBlocks         : {0} {1}",    MaximumSizeIn64bBlocks,         MaximumSizeIn64bBlocks.Octal()));
            r.Add(string.Format("    OffsetIntoPartition            : {0}",        OffsetIntoPartition.Octal()                 ));
            r.Add(string.Format("    WindowBlocksCount              : {0}",        WindowBlocksCount                           ));
            r.Add(string.Format("    SysID                          : {0}",        SysID                                       ));
            r.Add(string.Format("    SizeOfOverlaySegmentDescriptors: {0}",        SizeOfOverlaySegmentDescriptors             ));
            r.Add(string.Format("    Flags                          : {0}",        Flags                                       ));
            r.Add(string.Format("    CreationDate                   : {0}",        CreationDate                                ));
            // This heading is printed between CreationDate and Priority, but the region blocks are
            // appended only after BAPR, by the loop below.
            r.Add(string.Format("      -> Shared Regions"                                                                         ));
            r.Add(string.Format("    Priority                       : {0}",        Priority                                    ));
            r.Add(string.Format("    TransferAddress                : {0}",        TransferAddress.Octal()                     ));
            r.Add(string.Format("    TaskExtension                  : {0}",        TaskExtension                               ));
            r.Add(string.Format("    SegmentLoadListBlockNumber     : {0}",        SegmentLoadListBlockNumber                  ));
            r.Add(string.Format("    HeaderBlockNumber              : {0}",        HeaderBlockNumber                           ));
            r.Add(string.Format("    LabelBlockCount                : {0}",        LabelBlockCount                             ));
            r.Add(string.Format("    LUNCount                       : {0}",        LUNCount                                    ));
            r.Add(string.Format("    ROImageRelativeBlockNumber     : {0}",        ROImageRelativeBlockNumber                  ));
            r.Add(string.Format("    ROImageLoadSize                : {0}",        ROImageLoadSizeIn64bBlocks                  ));
            r.Add(string.Format("    RODataSizeIn64bBlocks          : {0}",        RODataSizeIn64bBlocks                       ));
            r.Add(string.Format("    DataHeaderRelativeBlockNumber  : {0}",        DataHeaderRelativeBlockNumber               ));
            r.Add(string.Format("    DataWin1HighVirtualAddress     : {0}",        DataWin1HighVirtualAddress                  ));
            r.Add(string.Format("    DataHighVirtualAddress         : {0}",        DataHighVirtualAddress                      ));
            r.Add(string.Format("    DataLoadSize                   : {0}",        DataLoadSize                                ));
            r.Add(string.Format("    DataMaxSize                    : {0}",        DataMaxSize                                 ));
            // BAPR is printed both as a decimal number and in octal.
            r.Add(string.Format("    BAPR                           : {0} {1}",    BAPR, BAPR.Octal()                          ));

            // Adds one block for each mapped shared region, in array order. An empty array adds no
            // lines.
            for (int i=0; i<SharedRegions.Length; i++) {
                r.Add(string.Empty);
                // IsLibrary picks the word Library or Common, and the same word is used in the
                // block's closing line.
                var des = SharedRegions[i].IsLibrary?"Library":"Common";
                r.Add(string.Format("   {0} Label dump", des));
                r.Add(string.Format("       Name                    : {0}",        SharedRegions[i].Name                                     ));
                r.Add(string.Format("       BaseAddress             : {0}",        SharedRegions[i].BaseAddress.Octal()                      ));
                r.Add(string.Format("       HighetFirstWinAddress   : {0}",        SharedRegions[i].HighestFirstWinAddress.Octal()           ));
                r.Add(string.Format("       HighestVirtualAddress   : {0}",        SharedRegions[i].HighestVirtualAddress.Octal()            ));
                r.Add(string.Format("       LoadSizeIn64bBlocks     : {0}",        SharedRegions[i].LoadSizeIn64bBlocks                      ));
                r.Add(string.Format("       MaximumSizeIn64bBlocks  : {0}",        SharedRegions[i].MaximumSizeIn64bBlocks                   ));
                r.Add(string.Format("       OffsetIntoPartition     : {0}",        SharedRegions[i].OffsetIntoPartition.Octal()              ));
                r.Add(string.Format("       WindowBlocksCount       : {0}",        SharedRegions[i].WindowBlocksCount                        ));
                r.Add(string.Format("       SizeOfSegmentDescriptors: {0}",        SharedRegions[i].SizeOfSegmentDescriptors                 ));
                r.Add(string.Format("       Flags                   : {0}",        SharedRegions[i].Flags                                    ));
                r.Add(string.Format("       CreationDate            : {0}",        SharedRegions[i].CreationDate                             ));
                // The slash-prefixed line closes the block opened above, with the same Library or
                // Common word.
                r.Add(string.Format("   /{0} Label dump", des));
            }
            // Closes the whole dump opened by the Label dump heading.
            r.Add(string.Format(" /Label dump"));
            r.Add(string.Empty);

            // Returns a fresh array on each call, so callers may change it without affecting later
            // dumps.
            return r.ToArray();
        }
    }
}
