using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Support.Std;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Types;
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.DEC.OS.PDP11;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Support.SupportLibs;
using Stream = Ru.RenleRen.Common.FS.Stream;
using WindowsFSUtils = Ru.RenleRen.Windows.WindowsFSUtils.Utils;

namespace Ru.RenleRen.DEC.FS.PDP11
{
    /// <summary>
    /// Класс описания файловой системы CAPS-11.
    /// </summary>
    public class CAPS11FileSystem : ImageBasedFileSystem
    {
        /// <summary>
        /// Описание устройства, с которым работает данное файловая система.
        /// </summary>
        private RecordDeviceInfo deviceInfo;
        /// <summary>
        /// Информация о блоках обрабатываемых данных.
        /// </summary>
        BlocksInfo BlockDesc;
        /// <summary>
        /// Информация о файле - вершине дерева в файл-системе.
        /// </summary>
        UserFilesDirectory MFD;
        /// <summary>
        /// Список информации о файлах, находящихся на архиве.
        /// </summary>
        List<CAPS11File> Files;

        /// <summary>
        /// Описание файловой системы.
        /// </summary>
        CAPS11FSInfo fsInfo { get; set; }

        /// <summary>
        /// Образ файловой системы - заменитель обычному содержимому диска.
        /// </summary>
        private VariableSizeBlocksImage MyImage { get { return (VariableSizeBlocksImage)Image; } }

        /// <summary>
        /// Применяется ли расширенное отображение имен файлов при листинге.
        /// </summary>
        private bool isWideListing;

        /// <summary>
        /// Файловая система.
        /// </summary>
        /// <value>FileSystem.CAPS11.</value>
        public override FileSystem FileSystem
        {
            get { return FileSystem.CAPS11; }
        }

        /// <summary>
        /// Потоки информации файловой системы.
        /// </summary>
        /// <value>Потоки: данные и заголовок</value>
        public override Stream Streams
        {
            get { return Stream.Data | Stream.Header; }
        }

        /// <summary>
        /// Количество файлов в файловой системе.
        /// </summary>
        /// <value>Количество файлов.</value>
        public override int FilesCount
        {
            get { return Files.Count; }
        }

        /// <summary>
        /// Обязательный конструктор.
        /// Конструирует общую информацию файловой системы.
        /// </summary>
        /// <param name="pInformator">Объект используемый при выводе информационных сообщений.</param>
        /// <param name="pFSInfo">Описание конкретной файловой системы с данными, для которого конструируется данная файловая система.</param>
        /// <param name="pIsReadonly">Если true, то основные данные не могут быть изменены.</param>
        /// <param name="pImageData">Многоуровневый блочный образ данных диска/ленты.</param>
        /// <param name="pChangedblocks">Маска переинтерпритированных блоков.</param>
        /// <param name="badBlocks">Спсисок дефектных блоков</param>
        /// <param name="pIsDDMayBePatched">Может ли DD быть патчен такими файл-системами как, например, DOSM11FileSystem.</param>
        public CAPS11FileSystem(IInformator pInformator, CAPS11FSInfo pFSInfo, bool pIsReadonly, BlocksImage pImageData, BoolArray pChangedblocks, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched)
            : base(pInformator, pImageData, pChangedblocks, pIsReadonly, badBlocks)
        {
            deviceInfo = pFSInfo.Parent;
            fsInfo = pFSInfo;

            Init();
        }

        #region Implementaton of abstract virtual methods

        /// <summary>
        /// Первичная инициализация файловой системы.
        /// </summary>
        public override void Init()
        {
            BlockDesc = new BlocksInfo(MyImage.BlocksCount, 1, deviceInfo);
            MFD = new UserFilesDirectory(this, string.Empty);
            Files = new List<CAPS11File>();
        }

        /// <summary>
        /// Освобождение неуправляемых ресурсов.
        /// </summary>
        public override void Destroy()
        {
            BlockDesc = null; MFD = null; Files = null;
        }

        /// <summary>
        /// Анализ данных с целью выделения файлов.
        /// </summary>
        /// <returns>Результат выполнения работы метода.</returns>
        public override StatusCode Parse()
        {
            // Parse always starts from empty lists, so calling it twice does not duplicate files.
            Init();

            bool lengthNeedCheck = false;
            Boolean curFileGap;
            UserFilesDirectory curDir = MFD;
            CAPS11FileHeader pFileHeader;
            CAPS11File curFile = null;

            MyImage.Rewind();
            // The first record is expected to be a tape mark, the gap that opens the tape.
            MyImage.Read();

            // Обработка начального file gap.
            if (MyImage.IsEndOfFile)
            {
                BlockDesc.Set(MyImage.CurrentBlockNum, String.Format("{0} : Beginning file gap", MyImage.Offset), "", 0);
                MyImage.Read();
            }
            // Если начальный file gap не обнаружен, то все равно двигаемся дальше.
            else
            {
                // A missing leading gap only produces a warning, and the record just read is then
                // handled as a normal record.
                informator.Warning(String.Format("Not Offset: {0}, block # {1} - invalid length {2} (must be 14)", MyImage.Offset, MyImage.CurrentBlockNum, MyImage.CurrentBlock.Length));
            }

            // Запоминание данных о "подозрительных" блоках.
            bool isLengthSuspicious = false;
            Int64 lengthSuspiciousOffset = 0, lengthSuspiciousBlock = 0;
            Int64 lengthSuspiciousLength = 0;

            // Просмотр остальных блоков.
            while (!MyImage.IsEndOfTape)
            {
                // Это следующий File Gap?
                curFileGap = MyImage.IsEndOfFile && !lengthNeedCheck;

                // Это ли второй EndOfFile подряд?
                lengthNeedCheck = lengthNeedCheck && !MyImage.IsEndOfFile;

                if (!MyImage.IsEndOfFile)
                {
                    // Начало нового файла
                    if (!lengthNeedCheck)
                    {
                        if (GenericHelpers.IsNotNull(MyImage.CurrentBlock))
                        {
                            // Headers are expected to be 32 bytes; a header of another length only
                            // warns and is still parsed from offset 0.
                            if (MyImage.CurrentBlock.Length != 32)
                            {
                                informator.Warning(String.Format("Offset: {0}, block # {1} - invalid length {2} (must be 32)", MyImage.Offset, MyImage.CurrentBlockNum, MyImage.CurrentBlock.Length));
                            }
                            // Извлечение информации Header файла.
                            pFileHeader = new CAPS11FileHeader(MyImage.CurrentBlock, 0);
                            // After a normal header, the records that follow up to the next tape
                            // mark are this file's data. The sentinel header has no data and ends
                            // the scan.
                            lengthNeedCheck = !pFileHeader.IsSentinelFile;

                            // The sentinel's name gets a leading "_" in place of its first
                            // character, so it never matches a real file name. An empty name gives
                            // just "_".
                            string newFileName = (!pFileHeader.IsSentinelFile) ? pFileHeader.FileName : "_" + ((pFileHeader.FileName.Length > 0) ? pFileHeader.FileName.Substring(1, pFileHeader.FileName.Length - 1) : string.Empty);
                            newFileName = newFileName.TrimEnd();

                            // Формирование и заполнение информации о файле.
                            curFile = new CAPS11File(this)
                            {
                                IsChanged = false,
                                IsFixed = false,
                                Name = newFileName,
                                Extension = '.' + pFileHeader.FileExt.TrimEnd(),
                                FileHeader = pFileHeader
                            };
                            curFile.CreationDateTime.Date = pFileHeader.FileCreationDate.Date;

                            // Добавление файла в список просмотренных.
                            CheckDoubles(curDir, curFile);
                            curDir.Files.Add(curFile);
                            curFile.Directories.Add(curDir);
                            Files.Add(curFile);

                            // Формирование потока данных файла.
                            curFile.DataStream = new BSimpleBlocksStream { IsValid = true };

                            // Создания потока заголовка.
                            curFile.HeaderStream = new BTextStream { Type = Stream.Header };
                            // The header is saved in serialized form so Put(BFile) can restore
                            // every field, the sentinel flag included, on import.
                            curFile.HeaderStream.Data.Add(LightSerialization.Serialize(pFileHeader));
                            curFile.HeaderStream.IsValid = true;

                            // Обработка EOT-файла
                            if (pFileHeader.IsSentinelFile)
                            {
                                BlockDesc.Set(MyImage.CurrentBlockNum, string.Format("{0} : Sentinel File - logical EOT", MyImage.Offset), "", 0);
                                // The sentinel is the logical end of tape: records after it are
                                // ignored, and the loop ends before the last Read.
                                break;
                            }

                            // Запись информации о блоке.
                            BlockDesc.Set(MyImage.CurrentBlockNum, string.Format("{0} : {1} Header of '{2}'", MyImage.Offset, MyImage.CurrentBlock.Length, curFile.FullName), "", 0);
                        }
                        else
                        {
                            // A null current record outside file data is logged in the block map
                            // only; no file is created for it.
                            BlockDesc.Set(MyImage.CurrentBlockNum, String.Format("{0}{1}unusual end of data'", MyImage.Offset, ("").PadLeft(35)), "", 0);
                        }
                    }
                    // Продолжение существующего файла
                    else
                    {
                        // Вывод предупреждения о предыдущем блоке подозрительной длины
                        if (isLengthSuspicious)
                        {
                            // A short or long record is reported only once a later data record
                            // follows it. The last record of a file, which is usually short, is
                            // forgiven because a tape mark resets the flag.
                            informator.Warning(String.Format("Offset: {0}, block # {1} - suspicious length {2} (regular is {3})", lengthSuspiciousOffset, lengthSuspiciousBlock, lengthSuspiciousLength, CAPS11Consts.DefaultBlockSize));
                            isLengthSuspicious = false;
                        }


                        // Expected data record size: 128 bytes. For example, a 300-byte file is
                        // stored as 128 + 128 + 44.
                        if (MyImage.CurrentBlock.Length != CAPS11Consts.DefaultBlockSize)
                        {
                            isLengthSuspicious = true;
                            lengthSuspiciousOffset = MyImage.Offset;
                            lengthSuspiciousBlock = MyImage.CurrentBlockNum;
                            lengthSuspiciousLength = MyImage.CurrentBlock.Length;
                        }

                        // Формирование потока данных файла.
                        curFile.DataStream.Data.Add(MyImage.CurrentBlock);

                        // Формирование карты блоков.
                        BlockDesc.Set(MyImage.CurrentBlockNum, String.Format("{0} : {1} {2}", MyImage.Offset, MyImage.CurrentBlock.Length, curFile.FullName), "", 0);
                    }
                }
                else
                {
                    // Завершение просмотра файла
                    isLengthSuspicious = false;
                    // A mark seen outside file data is logged as EOT; a mark ending file data is
                    // logged as a file gap.
                    if (curFileGap)
                    {
                        BlockDesc.Set(MyImage.CurrentBlockNum, String.Format("{0} : EOT", MyImage.Offset), "", 0);
                    }
                    else
                    {
                        BlockDesc.Set(MyImage.CurrentBlockNum, String.Format("{0} : File Gap", MyImage.Offset), "", 0);
                    }
                }

                MyImage.Read();
            }

            // Сброс признака изменения у всех файлов.
            MarkFilesAsChanged();

            return StatusCode.OK;
        }

        /// <summary>
        /// Фиксация пустоты файловой системы.
        /// </summary>
        /// <returns>Результат выполнения работы метода.</returns>
        public override StatusCode Zero()
        {
            throw new NotImplementedException("CAPS11FileSystem.Zero");
        }


        /// <summary>
        /// Получение файла из файловой системы с заданным индексом.
        /// </summary>
        /// <param name="fileIdx">Индекс файла.</param>
        /// <returns>Файл.</returns>
        public override BFile Get(int fileIdx)
        {
            BFile result = null;

            // Выдать метафайл, если просят.
            if (fileIdx < 0)
            {
                // Negative indexes select meta files; index 0 and up addresses the parsed file
                // list.
                MetaFileDescription metaFile = MetaFiles.Get(fileIdx);
                if (GenericHelpers.IsNotNull(metaFile))
                {
                    UserFilesDirectory dir = (UserFilesDirectory)MFD.SearchOrAddDirectory(this, metaFile.DirectoryName);

                    if (metaFile.Type == MetaFileTypes.MetaInfo)
                    {
                        MetaFile file = new MetaFile(this, metaFile.Type) { Name = metaFile.FileName, Extension = metaFile.ExtensionName };
                        file.Directories.Add(dir);

                        file.IsFixed = true;
                        RenderMetaInfo(file);

                        result = file;
                    }
                    else if (metaFile.Type == MetaFileTypes.OrderInfo)
                    {
                        MetaFile file = new MetaFile(this, metaFile.Type) { Name = metaFile.FileName, Extension = metaFile.ExtensionName };
                        file.Directories.Add(dir);

                        file.IsFixed = true;
                        RenderOrderInfo(file);

                        result = file;
                    }
                    else if (metaFile.Type == MetaFileTypes.VolumeInfo)
                    {
                        MetaFile file = new MetaFile(this, metaFile.Type) { Name = metaFile.FileName, Extension = metaFile.ExtensionName };
                        file.Directories.Add(dir);

                        file.IsFixed = true;
                        RenderVolumeInfo(file);

                        result = file;
                    }
                }
            }
            // Файл из списка.
            else
                if (fileIdx < Files.Count)
                {
                    result = Files[fileIdx];
                }

            return result;
        }


        /// <summary>
        /// Добавление выделенной информации, как файл в файловую систему.
        /// </summary>
        /// <param name="hostFileName">Имя файла.</param>
        /// <param name="hostFileDate">Дата файла.</param>
        /// <param name="isReadonly">Атрибут ReadOnly файла.</param>
        /// <param name="data">Данные файла.</param>
        /// <returns>Результат выполнения работы метода.</returns>
        public override StatusCode Put(string hostFileName, DateTime hostFileDate, bool isReadonly, byte[] data)
        {
            // Проверка на наличие информации специального типа.
            MetaFile metaFile;
            // Only a positive index is stored as a meta file; zero or a negative value means the
            // name is an ordinary host file.
            int metaIdx = MetaFiles.CheckAndCreate(hostFileName, this, data, out metaFile);

            // Запись информации о специальном типе.
            if (metaIdx > 0)
            {
                MyMetaFiles[metaIdx] = metaFile;
            }
            // Обработка обычного файла.
            else
            {
                string newName, newExtension;
                // Host names are cut to 6 name characters and 3 extension characters, the tape
                // header's field widths.
                WindowsFSUtils.FileNameFromHost(hostFileName, 6, 3, out newName, out newExtension);

                // Формирование файла для последующей записи в файл-систему.
                CAPS11File file = new CAPS11File(this)
                {
                    Name = newName,
                    Extension = newExtension,
                    Version = "1",
                    CreationDateTime = WDateTime.Convert(hostFileDate.Date)
                };
                // Years are clamped to 1900..1999, the range the tape date field is written
                // within; for example 2015 is stored as 1999.
                if (file.CreationDateTime.Date.Year < 1900)
                    file.CreationDateTime.Date.Year = 1900;
                if (file.CreationDateTime.Date.Year > 1999)
                    file.CreationDateTime.Date.Year = 1999;
                // Data is split into 128-byte records with a shorter last record, as in Put(BFile).
                // The file keeps the ordinary header CAPS11File starts with.
                file.DataStream = new BSimpleBlocksStream { Type = Stream.Data, Data = new SimpleBlocksImage() };
                SmartArray<byte> array = new SmartArray<byte>(data);
                for (int i = 0; i < data.Length; i += CAPS11Consts.DefaultBlockSize)
                    file.DataStream.Data.Add(array[new MyRange((MyIndex)i, (MyIndex)Math.Min(i + CAPS11Consts.DefaultBlockSize, data.Length))]);

                // Добавление файла в список просмотренных, в единственный каталог.
                MFD.Files.Add(file);
                file.Directories.Add(MFD);
                Files.Add(file);
            }

            return StatusCode.OK;
        }

        /// <summary>
        /// Добавление выделенной информации, как файл в файловую систему.
        /// </summary>
        /// <param name="file">Файл.</param>
        /// <returns>Результат выполнения работы метода.</returns>
        public override StatusCode Put(BFile file)
        {
            // A file in exactly one meta or lost-and-found directory is treated specially. Any
            // other file must have at least one root-like directory, since this tape has no
            // subdirectories.
            bool isSpecialDirectory = (file.Directories.Count == 1) && (file.Directories[0].IsMetaDirectory || file.Directories[0].IsLostAndFoundDirectory);
            bool isRootDirectory = false;
            if (!isSpecialDirectory)
            {
                for (int i = 0; !isRootDirectory && i < file.Directories.Count; i++)
                {
                    BDirectory directory = file.Directories[i];
                    isRootDirectory = directory.IsMetaDirectory || directory.IsLostAndFoundDirectory || StringHelpers.IsNullOrEmpty(directory.DirectoryName);
                }
            }

            if (!isSpecialDirectory && !isRootDirectory)
            {
                informator.Error("CAPS11FileSystem does not support directories " + file.FullName, null);
                return informator.Set(StatusCode.FileSystemNotSupportedFeature, "RT11FileSystem does not support directories " + file.FullName);
            }

            if (isSpecialDirectory)
            {
                if (file.Directories[0].IsMetaDirectory)
                {
                    MetaFile metaFile = file as MetaFile;
                    if (metaFile == null)
                        throw new InvalidDataException(file.FullName);

                    // The meta file type value is used directly as the slot index in MyMetaFiles.
                    int idx = (int)metaFile.Type;

                    if (idx >= MyMetaFiles.Length)
                        throw new InvalidDataException(string.Format("{0} - '{1}'", file.FullName, metaFile.Type));

                    MyMetaFiles[idx] = metaFile;
                }
            }
            else
            {
                CAPS11File realFile = null;
                string hostFileFullName = file.FullName;
                WDateTime creationDate = file.CreationDateTime;
                string fileName, fileExtension;
                WindowsFSUtils.FileNameFromHost(hostFileFullName, 6, 3, out fileName, out fileExtension);

                // Ищем имя файла
                for (int i = 0; i < Files.Count; i++)
                {
                    CAPS11File testFile = Files[i];
                    // Matching ignores case. A header stream and a data stream arriving as
                    // separate Put calls for one name are merged into the same file; a repeated
                    // name of the tape (another DoubleCount) is another file.
                    if (StringHelpers.IsCIEQ(fileName, testFile.Name) && StringHelpers.IsCIEQ(fileExtension, testFile.Extension) && file.DoubleCount == testFile.DoubleCount)
                    {
                        realFile = testFile;
                        break;
                    }
                }

                if (GenericHelpers.IsNull(realFile))
                {
                    // Создаем объект файла
                    realFile = new CAPS11File(this)
                    {
                        Name = fileName,
                        Extension = fileExtension,
                        Version = file.Version,
                        CreationDateTime = creationDate,
                        DoubleCount = file.DoubleCount
                    };
                    if (realFile.CreationDateTime.Date.Year < 1900)
                        realFile.CreationDateTime.Date.Year = 1900;
                    if (realFile.CreationDateTime.Date.Year > 1999)
                        realFile.CreationDateTime.Date.Year = 1999;
                    // New imported files go under the single root directory and keep the
                    // 1900..1999 year clamp.
                    realFile.IsPermanent = true;
                    MFD.Files.Add(realFile);
                    realFile.Directories.Add(MFD);
                    Files.Add(realFile);
                }

                foreach (BFileStream stream in file.Streams)
                {
                    Stream streamType = stream.Type;
                    if (Streams.HasFlag(streamType))
                    {
                        if (streamType == Stream.Data)
                        {
                            // A second stream of the same kind for the same name fails with
                            // Duplicate instead of overwriting.
                            if (GenericHelpers.IsNotNull(realFile.DataStream))
                                return informator.Set(StatusCode.FileSystemDuplicate, "Duplicate filename/stream " + fileName + fileExtension + " " + AttributeHelpers.GetExternalName(streamType));
                            byte[] array = stream.Data.ToArray();
                            SmartArray<byte> smartData = new SmartArray<byte>(array);
                            realFile.DataStream = new BSimpleBlocksStream { Type = Stream.Data };
                            BSimpleBlocksStream dataStream = realFile.DataStream;
                            // Data is split into 128-byte records with a shorter last record. For
                            // example, 300 bytes gives the ranges 0..128, 128..256 and 256..300.
                            // Empty data gives no records.
                            for (int i = 0; i < array.Length; i += CAPS11Consts.DefaultBlockSize)
                            {
                                int end = (i + CAPS11Consts.DefaultBlockSize < array.Length) ? (i + CAPS11Consts.DefaultBlockSize) : array.Length;
                                dataStream.Data.Add(smartData[new MyRange((MyIndex)i, (MyIndex)end)]);
                            }
                        }
                        else if (streamType == Stream.Header)
                        {
                            if (GenericHelpers.IsNotNull(realFile.HeaderStream))
                                return informator.Set(StatusCode.FileSystemDuplicate, "Duplicate filename/stream " + fileName + fileExtension + " " + AttributeHelpers.GetExternalName(streamType));

                            realFile.AddStream(stream);

                            CAPS11FileHeader CAPSFileHeader = LightSerialization.Deserialize<CAPS11FileHeader>((stream.Data as StringBlocksImage).ToStrings());
                            realFile.FileHeader = CAPSFileHeader;
                            // The stored name and date are applied only to the sentinel, so they
                            // come back from the header and not from the "_" host file.
                            if (CAPSFileHeader.IsSentinelFile)
                            {
                                realFile.Name = CAPSFileHeader.FileName;
                                realFile.CreationDateTime.Date = CAPSFileHeader.FileCreationDate.Date;
                            }
                        }
                    }
                    else
                        informator.Warning("CAPS11FileSystem does not support stream '" + AttributeHelpers.GetExternalName(streamType) + "' type");
                }
            }

            return StatusCode.OK;
        }

        /// <summary>
        /// Сортировка файлов.
        /// </summary>
        public override void SortFiles()
        {
            FileSort.SortFiles(MyMetaFiles[(int)MetaFileTypes.OrderInfo], Files);
        }

        /// <summary>
        /// Построение образа по данным для последующей записи на образ диска/ленты.
        /// </summary>
        public override StatusCode Render()
        {
            // The order meta file decides the write order of the files; the sentinel, if present,
            // is written after all of them, since a file after it is past the logical end.
            SortFiles(); MyImage.Rewind();
            CAPS11File sentinelFile = null;
            // Запись данных файлов.
            for (int i = 0; i < Files.Count; i++)
            {
                if (Files[i].FileHeader.IsSentinelFile)
                    sentinelFile = Files[i];
                else
                    RenderFileData(Files[i]);
            }
            // Проверка, что "Sentinel File" есть
            if (sentinelFile != null)
                RenderFileData(sentinelFile);
            else
            {
                CAPS11FileHeader_S CAPSSentinelFileHeader = new CAPS11FileHeader_S()
                {
                    FileName = "      ",
                    FileExt = "   ",
                    SentinelFileFlag = 0x0
                };
                // A tape mark ends the last file's data before the sentinel, as before every header.
                MyImage.WriteEndOfFile();
                MyImage.Write(CAPSSentinelFileHeader.ToArray());
            };

            return StatusCode.OK;
        }


        /// <summary>
        /// Фиксация битых блоков в файловой системе.
        /// </summary>
        public override StatusCode Patch()
        {
            return StatusCode.OK;
        }

        /// <summary>
        /// Фиксация отсутствия дефектных блоков в файловой системе.
        /// </summary>
        public override StatusCode UnPatch()
        {
            return StatusCode.OK;
        }

        /// <summary>
        /// Нужен ли вывод файлов в расширенном формате.
        /// </summary>
        /// <value>True, если нужен.</value>
        public override bool IsWideListingNeeded
        {
            // True when at least one file has a name wider than the narrow listing allows.
            get { return GenericHelpers.IsNotNull(GenericHelpers.Select(Files, x => x.IsWideName)); }
        }


        /// <summary>
        /// Вывод информации о файловой системе.
        /// </summary>
        /// <param name="stream">Поток для вывода.</param>
        public override void DiagDir(TextWriter stream)
        {
            // Counts named, non-special subdirectories of the root, which is normally zero on this
            // tape.
            int ufdCount = GenericHelpers.MyCount(MFD.Directories, x => (!x.IsSpecialDirectory && StringHelpers.IsNotNullOrEmpty(x.SimpleDirectoryName)));

            stream.WriteLine(String.Format("Filesystem has {0} ufds, {1} files and {2} blocks", ufdCount, Files.Count, MyImage.BlocksCount));
        }

        /// <summary>
        /// Вывод информации о файлах из файловой системы
        /// </summary>
        /// <param name="stream">Поток для вывода.</param>
        public override void Dir(TextWriter stream)
        {
            DiagDir(stream); stream.WriteLine();

            isWideListing = IsWideListingNeeded;

            UserFilesDirectory dir = MFD;
            long totBlocks = 0;
            long filesCount = 0;

            for (int i = 0; i < dir.Files.Count; i++)
            {
                CAPS11File file = (CAPS11File)dir.Files[i];
                // The block total counts data records only; header records are not included.
                totBlocks += file.DataStream.Data.BlocksCount; filesCount++;
                stream.WriteLine(DirectoryEntryAsText(file));
            }
            stream.WriteLine();
            stream.WriteLine(String.Format("TOTL BLKS: {0,5}", totBlocks));
            stream.WriteLine(String.Format("TOTL FILES:{0,5}", filesCount));
            stream.WriteLine();
        }

        /// <summary>
        /// Преобразование имени файла для локальной файловой системы.
        /// </summary>
        /// <param name="file">BFile описание файла, которое преобразуется.</param>
        /// <param name="streamName">Имя потока, как внешний файл, с которым преобразуется имя файла.</param>
        /// <returns>Результирующее имя.</returns>
        public override string ToHostFileName(BFile file, string streamName)
        {
            string fileName = WindowsFSUtils.CheckSpecialNames(file.Name.Trim());
            string extension = file.Extension.Trim();

            // An empty or blank name would give a hidden or extension-only host file, so "_" is
            // used in its place.
            if (fileName.Length == 0)
                fileName = "_";

            return fileName + extension;
        }

        /// <summary>
        /// Преобразование имени файла локальной файловой системы, в имя, используемое в файловой системе.
        /// </summary>
        /// <param name="hostFileName">Имя локального файла.</param>
        /// <param name="fileName">Имя для файловой системы.</param>
        /// <param name="fileExtension">Расширение для файловой системы.</param>
        /// <returns>Преобразованное имя файла.</returns>
        public override string FromHostFileName(string hostFileName, out string fileName, out string fileExtension)
        {
            // This path allows 9 name characters, while the Put methods cut names to 6.
            return WindowsFSUtils.FileNameFromHost(hostFileName, 9, 3, out fileName, out fileExtension);
        }
		
        public override string[] FileOrder() { return CAPS11Consts.CAPS11FileOrder; }

        /// <summary>
        /// Сброс признака изменения у всех файлов.
        /// </summary>
        private void MarkFilesAsChanged()
        {
            for (int i = 0; i < Files.Count; i++)
            {
                Files[i].IsChanged = false;
                // The result of this call is discarded; the call has no effect on the file being
                // processed.
                GenericHelpers.IsNotNull(ChangedData);
            }
        }

        /// <summary>
        /// Создание файла, содержащего метаинформацию о файл-системе.
        /// </summary>
        /// <param name="outFile">Файл, в котором создается метаинформация.</param>
        private void RenderMetaInfo(MetaFile outFile)
        {
            List<string> output = new List<string>(Files.Count);
            for (int i = 0; i < Files.Count; i++)
            {
                CAPS11File file = Files[i];
                output.Add(String.Format("File[{0}]={1}", i, file.FullNameWithDoubleCount));
            }
            outFile.TextStream = new BTextStream() { Type = Stream.Text };
            outFile.TextStream.Data.Add(output);
            outFile.TextStream.IsValid = true;
        }

        /// <summary>
        /// Создание файла с информацией об очередности файлов на диске.
        /// </summary>
        /// <param name="outFile">Файл, которой создается с информацией.</param>
        private void RenderOrderInfo(MetaFile outFile)
        {
            List<string> output = new List<string>(Files.Count);
            for (int i = 0; i < Files.Count; i++)
            {
                CAPS11File file = Files[i];
                output.Add(file.FullNameWithDoubleCount);
            }
            outFile.TextStream = new BTextStream { Type = Stream.Text };
            outFile.TextStream.Data.Add(output);
            outFile.TextStream.IsValid = true;
        }

        /// <summary>
        /// Создание файла с информацией о томе.
        /// </summary>
        /// <param name="outFile">Файл, в котором создается информация.</param>
        private void RenderVolumeInfo(MetaFile outFile)
        {
            List<string> output = new List<string>(Files.Count * 2);

            output.Add("# " + outFile.FileName + " - info about DOS11 volume on " + deviceInfo.DeviceName + " device.");
            output.Add("# Produced by CAPS11FileSystem");
            output.Add(String.Empty);
            output.Add("# Blocks on device");
            output.Add(String.Format("nblockcount={0}", MyImage.BlocksCount));
            output.Add(String.Empty);

            // Список файлов
            int fileNameWidth = 13;
            // The wider 22-character column is used only when the first file sits in a named
            // directory.
            if (Files.Count > 0 && Files[0].Directories.Count > 0 && StringHelpers.IsNotNullOrEmpty(Files[0].Directories[0].DirectoryName))
                fileNameWidth = 22; // DOS11 max filename width
            for (int i = 0; i < Files.Count; i++)
            {
                CAPS11File file = Files[i];
                // The name is padded with spaces before the cut, so names shorter than the column
                // do not make Substring throw. Names longer than the padding allows still throw.
                string filename = (file.FullName + "                     ").Substring(0, fileNameWidth);
                output.Add(String.Format("# File {0,-4} {1}     Data {2,8}/{3} bytes",
                    i, // Порядковый номер
                    filename,
                    file.DataStream.Data.Length,
                    OctalConverters.Octal(file.DataStream.Data.Length, 9)));
            }
            output.Add(String.Empty);

            // Информация о блоках.
            BlockDesc.Render(output, BadBlocks);

            outFile.TextStream = new BTextStream { Type = Stream.Text };
            outFile.TextStream.Data.Add(output);
            outFile.TextStream.IsValid = true;
        }

        /// <summary>
        /// Формирование данных файла для записи.
        /// </summary>
        /// <param name="file">Файл для формирования.</param>
        private void RenderFileData(CAPS11File file)
        {
            // Every file is preceded by a tape mark, which matches the gap layout Parse expects
            // before each header.
            MyImage.WriteEndOfFile();
            CAPS11FileHeader_S CAPS11Header = new CAPS11FileHeader_S()
            {
                FileName = file.Name,
                FileExt = file.OnlyExtension,
                FileType = file.FileType,
                RecordLength = file.RecordLength,
                FileSequenceNumber = file.FileSequenceNumber,
                HeaderContinuationLength = file.HeaderContinuationLength,
                FileCreationDate = new OS.PDP11.CAPS11.CAPS11Date(file.CreationDateTime.Date),
                UnUsedTrailer = file.FileHeader.UnUsedTrailer
            };
            MyImage.Write(CAPS11Header.ToArray());

            for (int i = 0; i < file.DataStream.Data.BlocksCount; i++)
            {
                MyImage.Write(file.DataStream.Data[i]);
            }
        }

        /// <summary>
        /// Сформировать элемент каталога, по данным файла.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private string DirectoryEntryAsText(CAPS11File file)
        {
            string result;
            // The wide layout widens the name column from 6 to 9 characters to fit longer imported
            // names.
            if (isWideListing)
                result = string.Format("{0,-9}{1,-4}{2,6}  {3,11}", file.Name, file.Extension, file.DataStream.Data.BlocksCount, file.CreationDateTime.Date.DisplayDate);
            else
                result = string.Format("{0,-6}{1,-4}{2,6}  {3,11}", file.Name, file.Extension, file.DataStream.Data.BlocksCount, file.CreationDateTime.Date.DisplayDate);
            return result;
        }

        #endregion
    }
}
