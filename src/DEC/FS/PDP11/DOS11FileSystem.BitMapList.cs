namespace Ru.RenleRen.DEC.FS.PDP11
{
	using System.Collections.Generic;

	/// <summary>
	/// Класс информации о битовой карте - список блоков карты и флаг использования
	/// </summary>
	public class DOS11BlockList
	{
		/// <summary>
		/// Кол-во блоков в списке
		/// </summary>
		public int Count
		{
			// Always matches BlockNums, since both read the same list.
			get { return blockNums.Count; }
		}

		/// <summary>
		/// Члены карты
		/// </summary>
		public List<ushort> BlockNums
		{
			// The live list is returned, so callers add and remove block numbers in place.
			get { return blockNums; }
		}

		/// <summary>
		/// Блоки карты.
		/// </summary>
		private readonly List<ushort> blockNums = new List<ushort>();

		/// <summary>
		/// Конструктор класса
		/// </summary>
		public DOS11BlockList()
		{
		}
	}

	/// <summary>
	/// Список битовых карт и признаков их использования
	/// </summary>
	public class DOS11BitMapList
	{
		/// <summary>
		/// Список основных блоков карт
		/// </summary>
		public DOS11BlockList BlockList;

		/// <summary>
		/// Использована ли запись в BlockList.
		/// </summary>
		public List<bool> Used;

		/// <summary>
		/// Флаги использования блоков битовыми картами.
		/// </summary>
		public List<bool> UsedAsBitMap;

		/// <summary>
		/// Конструктор класса
		/// </summary>
		public DOS11BitMapList()
		{
			// All three lists start empty; Used and UsedAsBitMap are meant to be kept
			// index-aligned with BlockList entries by callers.
			BlockList = new DOS11BlockList();
			Used = new List<bool>();
			UsedAsBitMap = new List<bool>();
		}
	}
}
