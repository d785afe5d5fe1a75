using System;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Types.MappedArrays.Attributes;

namespace Ru.RenleRen.DEC.OS.PDP11.RT11.SYSTEM
{
	/// <summary>
	/// Header of an RT-11 directory segment, five words (10 bytes); the entries follow it.
	/// </summary>
	[Serializable]
	[Macro(".DSHDF")]
	public class DirectoryHeader
	{
		/// <summary>
		/// Segments allocated for the directory; only segment 1 holds the true value.
		/// </summary>
		[Map("DH.TOT: .BLKW 1")]
		public UInt16 TotalSegments;
		/// <summary>
		/// Next segment of the chain, 0 for the last one.
		/// </summary>
		[Map("DH.NXT: .BLKW 1")]
		public UInt16 NextSegment;
		/// <summary>
		/// Highest segment in use, kept only in segment 1.
		/// </summary>
		[Map("DH.HGH: .BLKW 1")]
		public UInt16 HighestSegment;
		/// <summary>
		/// Extra bytes after each 14-byte entry.
		/// </summary>
		[Map("DH.XTR: .BLKW 1")]
		public UInt16 ExtraBytes;
		/// <summary>
		/// Block where the first file of this segment starts.
		/// </summary>
		[Map("DH.STB: .BLKW 1")]
		public UInt16 StartBlock;

		static DirectoryHeader()
		{
            MapperHelpers.StaticFieldsValueUpdater<DirectoryHeader>();
		}
		public DirectoryHeader(IArray<byte> data, Int64 baseOffset = 0)
		{
			MapperHelpers.OneWayMapper(this, data, baseOffset);
		}
	}
}
