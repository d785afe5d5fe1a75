using System;
using Ru.RenleRen.Common.FS;

namespace Ru.RenleRen.DEC.FS.PDP11
{
	/// <summary>
	/// Константы по работе с файловой подсистемой DOS-11
	/// </summary>
	public static class DOS11Consts
	{
		/// <summary>
		/// Размер блока в файловой структуре - hardcoded 
		/// </summary>
		public const UInt16 DOS11_BLOCKSIZE = 512;
		/// <summary>
		/// Максимальное количество блоков в файловой - Count(BitMap) * 2048
		/// </summary>
		public const Int32 DOS11_MAX_BLOCKCOUNT = 65536;
		/// <summary>
		/// Кол-во слов в одной битовой карте - hardcoded 
		/// </summary>
		public const UInt16 DOS11_BITMAP_WORDS_PER_MAP = 60;
		/// <summary>
		/// Кол-во членов UFD записи - hardcoded 
		/// </summary>
		public const UInt16 DOS11_UFD_ENTRY_WORDCOUNT = 9;
		/// <summary>
		/// Кол-во блоков на одну запись в битовые карты в части UsedBlocksList - контрольный параметр
		/// </summary>
		public const UInt16 DOS11_MAX_BLOCKS_PER_LIST = 1024;
		/// <summary>
		/// Непосредственный порядок файловой системы DOS-11.
		/// </summary>
		public static readonly string[] DOS11FileOrder = {
			MetaFiles.Get(MetaFileTypes.VolumeInfo).RegExpressionName,
			MetaFiles.Get(MetaFileTypes.BootBlock).RegExpressionName,
		};
	}
}
