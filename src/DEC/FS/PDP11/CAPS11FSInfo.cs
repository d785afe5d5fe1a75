using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.SupportLibs;
using Ru.RenleRen.Types;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.DEC.OS.PDP11;

namespace Ru.RenleRen.DEC.FS.PDP11
{
    /// <summary>
    /// Описание инфы файловой системы CAPS11 и описание логики чтения/записи его архива.
    /// </summary>
    public class CAPS11FSInfo : IBFSInfo
    {
        /// <summary>
        /// Описание устройства, с которым работаем.
        /// </summary>
        private readonly Device parentDevice;
        /// <summary>
        /// Описание устройства-предка устройства, с которым работаем.
        /// </summary>
        private RecordDeviceInfo parent;
        /// <summary>
        /// Создатель объекта файловой системы.
        /// </summary>
        private readonly IBFSCreator fsCreator;

        /// <summary>
        /// Конструктор с параметрами.
        /// </summary>
        /// <param name="parentDevice">Описание устройства, с которым будем работать.</param>
        public CAPS11FSInfo(Device parentDevice)
        {
            // Parent is resolved right away from the shared devices table, but it stays null if
            // that table is not loaded yet; the Parent getter then retries later.
            this.parentDevice = parentDevice;
            parent = null; parentInit();
            // Creator is stored as the delegate handed out by FSCreator, so each file system built
            // from this info gets this object as its description.
            fsCreator = Creator;
        }

        /// <summary>
        /// Файловая система.
        /// </summary>
        /// <value>FileSystem.CAPS11.</value>
        public override FileSystem FileSystem
        {
            get { return FileSystem.CAPS11; }
        }

        /// <summary>
        /// Описание устройства-предка устройства, с которым работаем.
        /// </summary>
        /// <value>Описание устройства-предка устройства, с которым работаем.</value>
        public RecordDeviceInfo Parent
        {
            // Lazy retry: a lookup that found nothing at construction time is repeated on each
            // access until it succeeds.
            get { if (GenericHelpers.IsNull(parent)) { parentInit(); } return parent; }
        }

        /// <summary>
        /// Создание объекта файловой системы для данных с данным описанием.
        /// </summary>
        public override IBFSCreator FSCreator { get { return fsCreator; } }

        /// <summary>
        /// Создание CAPS11 файловой системы.
        /// </summary>
        /// <param name="pInformator">Объект для вывода информации о ходе выполнения.</param>
        /// <param name="isReadonly">Если true, то основные данные не могут быть изменены.</param>
        /// <param name="data">Данные, из которых формируется файловая система</param>
        /// <param name="changedBlocksFlags">Маска переинтерпритированных блоков.</param>
        /// <param name="badBlocks">Спсисок дефектных блоков</param>
        /// <param name="pIsDDMayBePatched">Может ли DD быть патчен.</param>
        /// <returns>Созданная файловая система</returns>
        public CAPS11FileSystem Creator(IInformator pInformator, bool isReadonly, BlocksImage data, BoolArray changedBlocksFlags, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched)
        {
            return new CAPS11FileSystem(pInformator, this, isReadonly, data, changedBlocksFlags, badBlocks, pIsDDMayBePatched);
        }

        /// <summary>
        /// Инициализация родителя для устройства.
        /// </summary>
        private void parentInit()
        {
            if (GenericHelpers.IsNotNull(DevicesDescription.DevicesInfo))
            {
                // The cast throws if the device found is not a record-oriented device.
                parent = (RecordDeviceInfo)DeviceInfoHelper.Search(DevicesDescription.DevicesInfo, parentDevice);
            }
        }
    }
}
