using System;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.SupportLibs;

namespace Ru.RenleRen.DEC.FS.PDP11
{
	/// <summary>
	/// Класс информации о типе файловой системы DOS-11
	/// </summary>
	public class DOS11FSInfo : IBFSInfo
	{
		#region IBFSInfo implementations

		/// <summary>
		/// Файловая система DOS-11
		/// </summary>
		public override FileSystem FileSystem
		{
			get { return FileSystem.DOS11; }
		}

		/// <summary>
		/// Создатель объекта файловой системы.
		/// </summary>
		public override IBFSCreator FSCreator
		{
			get { return fsCreator; }
		}

		#endregion // IBFSInfo implementations
		#region IBlockFileSystem

		/// <summary>
		/// Создатель класса файловой системы DOS с посвящениями о структуре на DDx
		/// </summary>
		protected IBFSCreator fsCreator;

		#endregion // IBlockFileSystem

		#region DOS-11

		/// <summary>
		/// Номер первого блока 1-го UFD в цепочке.
		/// </summary>
		public UInt16 UFDFirstBlockN;

		/// <summary>
		/// Количество блоков выделенных для UFD
		/// </summary>
		public UInt16 UFDBlocksCount;

		/// <summary>
		/// Номер первого блока битовой карты
		/// </summary>
		public UInt16 BitmapFirstBlockN;

		/// <summary>
		/// Количество битовых карт на диске.
		/// </summary>
		public UInt16 BitmapsBlocksCount;

		/// <summary>
		/// Начало первого UFD - или 0 или 7
		/// </summary>
		public UInt16 MFD1;

		/// <summary>
		/// Начало второго UFD (если оно есть. по умолчанию MFD2 = MFD1 + 1).
		/// </summary>
		public Int32 MFD2;

		/// <summary>
		/// Предварительно выделенные системные блоки
		/// </summary>
		public UInt16 PreallocatedBlocks;

		/// <summary>
		/// Чередование блоков на диске
		/// </summary>
		public UInt16 Interleave;

		/// <summary>
		/// Номер загрузочного блока - всегда 1-й
		/// </summary>
		public UInt16 BootBlockN;

		/// <summary>
		/// Первый блок монитора.
		/// </summary>
		public UInt16 MonitorFirstBlock;

		#endregion // DOS-11

		#region IInfo implementations

		/// <summary>
		/// Устройство из Devices которое является носителем.
		/// </summary>
		private readonly Device parentDevice;

		/// <summary>
		/// Родитель - носитель файловой системы - устройство-блочный описатель из DevicesInfo.
		/// </summary>
		private BlockDeviceInfo parent;

		/// <summary>
		/// Родитель - носитель файловой системы - устройство-блочный описатель из DevicesInfo.
		/// </summary>
		public BlockDeviceInfo Parent
		{
			get
			{
				// Lazy retry: the constructor lookup leaves parent null when the device table is
				// absent, so each read tries again until it succeeds.
				if (GenericHelpers.IsNull(parent))
				{
					parentInit();
				}
				return parent;
			}
		}

		#endregion // IInfo implementations

		/// <summary>
		/// Конструктор класса.
		/// </summary>
		/// <param name="parentDevice">Реальное устройство из Devices</param>
		public DOS11FSInfo(Device parentDevice)
		{
			this.parentDevice = parentDevice;
			this.parent = null;
			parentInit();
			// The method group Creator is stored as the creator delegate, so each call builds a
			// new DOS11FileSystem bound to this info object.
			fsCreator = Creator;
		}

		/// <summary>
		/// Создание объекта файловой системы с заполнением своими полями и полиморфным дополнением.
		/// </summary>
		/// <param name="pInformator">Приемник информационных сообщений от наших файловых систем</param>
		/// <param name="isReadonly">Только чтение?</param>
		/// <param name="data">Все блоки</param>
		/// <param name="changedBlocksFlags">Флаги изменения блоков</param>
		/// <param name="badBlocks">Информация о плохих блоках для файловой системы</param>
		/// <param name="pIsDDMayBePatched">Можно ли патчить файловую систему (для DD)</param>
		/// <returns>Структура файловой DOS-11 на основе полей описанных как в DOS-11FS так и в BFileSystem</returns>
		public DOS11FileSystem Creator(IInformator pInformator, bool isReadonly, BlocksImage data, BoolArray changedBlocksFlags, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched)
		{
			// This info object is passed as layout, so the UFD, bitmap, boot and monitor fields
			// should be set before the call.
			return new DOS11FileSystem(pInformator, this, isReadonly, data, changedBlocksFlags, badBlocks, pIsDDMayBePatched);
		}

		/// <summary>
		/// Инициализация информации о родительском устройстве из DevicesInfo
		/// </summary>
		private void parentInit()
		{
			// With no device table loaded, parent stays null and no exception is raised.
			if (GenericHelpers.IsNotNull(DevicesDescription.DevicesInfo))
			{
				DeviceInfo parent;
				// дотошная компиляция
				IDeviceType[] infos = DevicesDescription.DevicesInfo;
				// A mismatched device kind fails at runtime with an invalid cast.
				parent = (DeviceInfo)DeviceInfoHelper.Search<Device>(infos, parentDevice);
				this.parent = (BlockDeviceInfo)parent;
			}
		}
	}
}
