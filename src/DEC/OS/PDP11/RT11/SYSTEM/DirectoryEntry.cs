using System;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Types.MappedArrays.Attributes;

namespace Ru.RenleRen.DEC.OS.PDP11.RT11.SYSTEM
{
	/// <summary>
	/// One RT-11 directory entry without its extra bytes, seven words (14 bytes). No entry holds
	/// its start block: it follows from the lengths of the entries before it.
	/// </summary>
	[Serializable]
	[Macro(".DSEDF")]
	public class DirectoryEntry
	{
		/// <summary>
		/// Status word: 400 tentative, 1000 empty, 2000 permanent, 4000 end of segment (octal).
		/// </summary>
		[Map("DE.STS: .BLKW 1")]
		public UInt16 Status;
		[Map("DE.NAM: .BLKW 2", PDP11Type.Radix50)]
		public String FileName;
		[Map("DE.TYP: .BLKW 1", PDP11Type.Radix50)]
		public String FileType;
		/// <summary>
		/// Length in blocks, also for empty and tentative entries.
		/// </summary>
		[Map("DE.LEN: .BLKW 1")]
		public UInt16 Length;
		/// <summary>
		/// Channel and job of a tentative file, 0 otherwise.
		/// </summary>
		[Map("DE.JCH: .BLKW 1")]
		public UInt16 JobChannel;
		/// <summary>
		/// Creation date in the packed form RT11Date decodes; 0 means no date.
		/// </summary>
		[Map("DE.DAT: .BLKW 1")]
		public UInt16 Date;

		static DirectoryEntry()
		{
            MapperHelpers.StaticFieldsValueUpdater<DirectoryEntry>();
		}
		public DirectoryEntry(IArray<byte> data, Int64 baseOffset = 0)
		{
			MapperHelpers.OneWayMapper(this, data, baseOffset);
		}
	}
}
