/*
 * Declares RT-11 size constants and byte layouts for the boot block, the BUP home block, a
 * three-word area and a saved directory header with two entries. The layouts are written as
 * MACRO-11 style directives in Map attributes. The plain classes keep public fields and pass
 * themselves, a byte array and a base offset to OneWayMapper. The _S classes extend
 * BaseMappedClass and route each property through GetValue and SetValue by name. When built
 * without a buffer they call TwoWayMapper. Each static constructor runs StaticFieldsValueUpdater
 * once for its type, before that type is first used.
 */
using System;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Types;
using Ru.RenleRen.Types.MappedArrays.Attributes;

namespace Ru.RenleRen.DEC.OS.PDP11.RT11.SYSTEM
{
    /// <summary>
    /// RT-11 definitions
    /// </summary>
	public sealed class RT11Definitions
	{
		/// <summary>
		/// 65535 blocks of 512 bytes come to 33,553,920 bytes.
		/// </summary>
		public const ushort RT11BlockSize = 512;
		public const long RT11MaxBlockCount = 65535;
		public RT11Definitions()
		{
		}
    }
	[Serializable]
	[Macro(".BBSDF")]
	public class BootBlock
	{
		public static readonly UInt16 BS_NOP = OctalConverters.Octal("000240");
		public static readonly UInt16 BS_NP1 = OctalConverters.Octal("000260");
		public static readonly UInt16 BS_PRO = OctalConverters.Octal("000000");
		public static readonly UInt16 BS_UVX = OctalConverters.Octal("010000");

		[Map("BS.1ST: .BLKW 1")]
		public UInt16 FirstInstruction;
		[Map("BS.2ND: .BLKW 1")]
		public UInt16 SecondInstruction;
		/// <summary>
		/// Stepping the counter back two bytes makes the two byte fields overlay the second word:
		/// the offset at byte 2 and the branch flag at byte 3, its low and high bytes in PDP-11
		/// order.
		/// </summary>
		[Set(".=.-2")]
		[Map("BS.OFS: .BLKB 1")]
		public byte OffsetToInstructionSet;
		[Map("BS.BRX: .BLKB 1")]
		public byte BranchFlag;
		/// <summary>
		/// These octal constants are single bytes, the same size as BranchFlag.
		/// </summary>
		public static readonly byte BS_RES = (byte)OctalConverters.Octal("000");
		public static readonly byte BS_BR = (byte)OctalConverters.Octal("001");

		static BootBlock()
		{
            MapperHelpers.StaticFieldsValueUpdater<BootBlock>();
		}
		public BootBlock(IArray<byte> data, Int64 baseOffset = 0)
		{
			MapperHelpers.OneWayMapper(this, data, baseOffset);
		}
	}

	[Serializable]
	[Macro(".BUPDF")]
	public class BUPHomeBlock
	{
		/// <summary>
		/// The three strings take 3+6+3 = 12 bytes, so the four words after them start at byte
		/// offsets 12, 14, 16 and 18.
		/// </summary>
		[Map("BP.TAG: .BLKB 3")]
		public String BUPTag;
		[Map("BP.FIL: .BLKB 6")]
		public String BackupName;
		[Map("BP.TYP: .BLKB 3")]
		public String BackupType;
		[Map("BP.VOL: .BLKW 1")]
		public UInt16 CurrentVolumeNumber;
		[Map("BP.TOT: .BLKW 1")]
		public UInt16 MaximumVolumeNumber;
		[Map("BP.SIZ: .BLKW 1")]
		public UInt16 SmallestVolumeSize;
		[Map("BP.TSZ: .BLKW 1")]
		public UInt16 TotalVolumeSize;
		static BUPHomeBlock()
		{
            MapperHelpers.StaticFieldsValueUpdater<BUPHomeBlock>();
		}
		public BUPHomeBlock(IArray<byte> data, Int64 baseOffset = 0)
		{
			MapperHelpers.OneWayMapper(this, data, baseOffset);
		}
	}

	[Macro(".BUPDF")]
    [Serializable]
    public class BUPHomeBlock_S : BaseMappedClass
    {
        /// <summary>
        /// Same layout as BUPHomeBlock, but each value goes through the mapper by property name, so
        /// every string literal must match its property.
        /// </summary>
        [Map("BP.TAG: .BLKB 3")]
        public String BUPTag { get { return (String)MapperHelpers.GetValue(this, "BUPTag"); } set { MapperHelpers.SetValue(this, "BUPTag", value); } }
        [Map("BP.FIL: .BLKB 6")]
        public String BackupName { get { return (String)MapperHelpers.GetValue(this, "BackupName"); } set { MapperHelpers.SetValue(this, "BackupName", value); } }
        [Map("BP.TYP: .BLKB 3")]
        public String BackupType { get { return (String)MapperHelpers.GetValue(this, "BackupType"); } set { MapperHelpers.SetValue(this, "BackupType", value); } }
        [Map("BP.VOL: .BLKW 1")]
        public UInt16 CurrentVolumeNumber { get { return (UInt16)MapperHelpers.GetValue(this, "CurrentVolumeNumber"); } set { MapperHelpers.SetValue(this, "CurrentVolumeNumber", value); } }
        [Map("BP.TOT: .BLKW 1")]
        public UInt16 MaximumVolumeNumber { get { return (UInt16)MapperHelpers.GetValue(this, "MaximumVolumeNumber"); } set { MapperHelpers.SetValue(this, "MaximumVolumeNumber", value); } }
        [Map("BP.SIZ: .BLKW 1")]
        public UInt16 SmallestVolumeSize { get { return (UInt16)MapperHelpers.GetValue(this, "SmallestVolumeSize"); } set { MapperHelpers.SetValue(this, "SmallestVolumeSize", value); } }
        [Map("BP.TSZ: .BLKW 1")]
        public UInt16 TotalVolumeSize { get { return (UInt16)MapperHelpers.GetValue(this, "TotalVolumeSize"); } set { MapperHelpers.SetValue(this, "TotalVolumeSize", value); } }
        static BUPHomeBlock_S()
		{
            MapperHelpers.StaticFieldsValueUpdater<BUPHomeBlock_S>();
		}
        public BUPHomeBlock_S(MappedToByteArray data, Int64 baseOffset = 0)
            : base(data, baseOffset)
		{
		}
		/// <summary>
		/// Built without a buffer, the object is handed to TwoWayMapper instead of the base buffer
		/// constructor.
		/// </summary>
		public BUPHomeBlock_S()
		{
            MapperHelpers.TwoWayMapper(this);
		}
    }

    [Serializable]
	[Macro(".DWHDF")]
	public class DWArea
	{
		/// <summary>
		/// Three consecutive words at byte offsets 0, 2 and 4.
		/// </summary>
		[Map("DWH.C0: .BLKW 1")]
		public UInt16 DWH_C0;
		[Map("DWH.C1: .BLKW 1")]
		public UInt16 DWH_C1;
		[Map("DWH.C2: .BLKW 1")]
		public UInt16 DWH_C2;
		static DWArea()
		{
            MapperHelpers.StaticFieldsValueUpdater<DWArea>();
		}
		public DWArea(IArray<byte> data, Int64 baseOffset = 0)
		{
			MapperHelpers.OneWayMapper(this, data, baseOffset);
		}
	}

	[Macro(".DWHDF")]
    [Serializable]
    public class DWArea_S : BaseMappedClass
    {
        [Map("DWH.C0: .BLKW 1")]
        public UInt16 DWH_C0 { get { return (UInt16)MapperHelpers.GetValue(this, "DWH_C0"); } set { MapperHelpers.SetValue(this, "DWH_C0", value); } }
        [Map("DWH.C1: .BLKW 1")]
        public UInt16 DWH_C1 { get { return (UInt16)MapperHelpers.GetValue(this, "DWH_C1"); } set { MapperHelpers.SetValue(this, "DWH_C1", value); } }
        [Map("DWH.C2: .BLKW 1")]
        public UInt16 DWH_C2 { get { return (UInt16)MapperHelpers.GetValue(this, "DWH_C2"); } set { MapperHelpers.SetValue(this, "DWH_C2", value); } }
        static DWArea_S()
		{
            MapperHelpers.StaticFieldsValueUpdater<DWArea_S>();
		}
        public DWArea_S(MappedToByteArray data, Int64 baseOffset = 0)
            : base(data, baseOffset)
		{
		}
		public DWArea_S()
		{
            MapperHelpers.TwoWayMapper(this);
		}
    }

    [Serializable]
	[Macro(".HINDF")]
	public class InitRestoreArea
	{
        /// <summary>
        /// The length is given in the ?@&lt;LEN&gt; form rather than as a fixed count; the header
        /// comes first, followed by two entries in order.
        /// </summary>
        [Map("HIN.DH: .BLKB ?@<LEN>")]
        public DirectoryHeader SavedDirectoryHeader;
        [Map("HIN.E1: .BLKB ?@<LEN>")]
        public DirectoryEntry Saved1DirectoryEntry;
        [Map("HIN.E2: .BLKB ?@<LEN>")]
        public DirectoryEntry Saved2DirectoryEntry;

		static InitRestoreArea()
		{
            MapperHelpers.StaticFieldsValueUpdater<InitRestoreArea>();
		}
		/// <summary>
		/// Maps the area starting at baseOffset in data; the default of 0 starts at the beginning.
		/// </summary>
		public InitRestoreArea(IArray<byte> data, Int64 baseOffset = 0)
		{
			MapperHelpers.OneWayMapper(this, data, baseOffset);
		}
	}
}
