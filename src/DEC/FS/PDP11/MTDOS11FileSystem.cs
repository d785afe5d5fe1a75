/*
 * Reads and writes a DOS-11 magnetic tape image as files grouped into user file directories under
 * one root. Parse walks the tape one record at a time: a record that arrives with no file open is
 * a 14-byte header, the records after it up to the next tape mark are that file's data, and a tape
 * mark with no file open is described as EOT. Put adds host files, or files from another file
 * system, and cuts their data into 512-byte records. Render sorts the files and writes each one as
 * a header, its data records and a tape mark. Files, MFD and BlockDesc are shared by all of these
 * and rebuilt by Init, and Get builds metafiles on demand from the current Files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.DEC.OS.PDP11;
using Ru.RenleRen.DEC.OS.PDP11.DOS11;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.Std;
using Ru.RenleRen.Support.SupportLibs;
using Ru.RenleRen.Types;
using Ru.RenleRen.Windows.WindowsFSUtils;

namespace Ru.RenleRen.DEC.FS.PDP11
{
    public class MTDOS11FileSystem : ImageBasedFileSystem
    {
        /// <summary>
        /// Set by Dir from IsWideListingNeeded and read by DirectoryEntryAsText, which then uses a
        /// 9-character name column instead of a 6-character one.
        /// </summary>
        private bool isWideListing = false;

        private MTDOS11FSInfo fsInfo { get; set; }

        /// <summary>
        /// Taken from the info object once, in the constructor, and used by BlocksInfo and by the
        /// volume info header.
        /// </summary>
        private RecordDeviceInfo deviceInfo = null;

        //  MTDOS11FileSystem specific
        private int BlockCount = 0;

        private ushort PreallocatedBlockCount = 0;
        private ushort Interleave = 0;

        private DiskAddr BADSectorFileSD;
        private DiskAddr BADSectorFileDD;

        //  IBlocks

        private BlocksInfo BlockDesc;

        /// <summary>
        /// Root directory. User file directories are found or created under it by name, such as
        /// 1,1, with brackets stripped.
        /// </summary>
        private UserFilesDirectory MFD;

        //  IFiles

        private List<MTDOS11File> Files;

        //  FileSystem

        public override FileSystem FileSystem => FileSystem.DOS11;
        /// <summary>
        /// Only the Data stream is handled; Put warns about and drops any other stream type.
        /// </summary>
        public override Ru.RenleRen.Common.FS.Stream Streams => Ru.RenleRen.Common.FS.Stream.Data;
        public override int FilesCount => Files.Count;

        public MTDOS11FileSystem(
            IInformator pInformator, MTDOS11FSInfo pFSInfo, bool pIsReadonly,
            BlocksImage pImageData, BoolArray pChangedBlocks, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched)
            : base(pInformator, pImageData, pChangedBlocks, pIsReadonly, badBlocks)
        {
            // This must be set before Init runs, because Init passes deviceInfo to BlocksInfo.
            deviceInfo = pFSInfo.Parent;
            fsInfo = pFSInfo;

            Init();
        }

        public override void Init()
        {
            // One description slot per image block; Parse fills the slots and RenderVolumeInfo
            // prints them.
            BlockDesc = new BlocksInfo(MyImage.BlocksCount, 1, deviceInfo);
            // The root has an empty name; SearchOrAddDirectory adds user directories to it on
            // demand.
            MFD = new(this, string.Empty);
            Files = new();
        }

        public override void Destroy()
        {
            BlockDesc = null;
            MFD = null;
            Files = null;
        }

        public override StatusCode Parse()
        {
            // Init runs again here, so a second parse drops the files, directories and block notes
            // of the first one.
            Init();

            // isFileStarted is true between a header record and the tape mark that closes its
            // file; currentFile is the file that receives the data records.
            bool isFileStarted = false;
            bool isEOFExpected;
            MTFileHeader header;
            MTDOS11File currentFile = null;

            MyImage.Rewind();
            // The first record is loaded before the loop, so each pass examines the current record
            // and then the Read at the end of the pass moves to the next one.
            MyImage.Read();
            bool isLengthSuspicious = false;
            long offset = 0;
            long block = 0;
            long length = 0;
            while ( !MyImage.IsEndOfTape )
            {
                // This must be computed before isFileStarted is cleared below: a tape mark that
                // arrives while no file is open (the second mark in a row, or a mark at the start)
                // counts as end of tape.
                isEOFExpected = MyImage.IsEndOfFile && !isFileStarted;
                // A tape mark closes the open file, so the next data record is read as a header.
                isFileStarted = isFileStarted && !MyImage.IsEndOfFile;

                if ( !MyImage.IsEndOfFile )
                {
                    if ( !isFileStarted )
                    {
                        // A null current record outside a file creates no file and is only noted
                        // in the block descriptions.
                        if ( MyImage.CurrentBlock.IsNotNull() )
                        {
                            // A wrong header length only triggers a warning; the header is still
                            // parsed from the start of the record.
                            if ( MyImage.CurrentBlock.Length != 14 )
                            {
                                informator.Warning(
                                    $"Offset: {MyImage.Offset}, block # {MyImage.CurrentBlockNum} - invalid length {MyImage.CurrentBlock.Length} (must be 14)");
                            }

                            header = new(MyImage.CurrentBlock, 0);

                            // Bytes 10 and 11 form a little-endian word, and a value above 32767
                            // means its high bit is set. For example, bytes 0x00 and 0x80 give
                            // 32768, which triggers this warning, and parsing continues.
                            if ( MyImage.CurrentBlock[11] * 256 + MyImage.CurrentBlock[10] > 32767 )
                            {
                                informator.Warning(
                                    $"Offset: {MyImage.Offset}, block # {MyImage.CurrentBlockNum} - field 'Creation Date' with 'Contiguous File' flag");
                            }

                            isFileStarted = true;

                            // The owner code from the header names the directory, and a code such
                            // as [1,1] becomes 1,1. The directory is created the first time that
                            // owner appears.
                            UserFilesDirectory d = (UserFilesDirectory) MFD.SearchOrAddDirectory(this,
                                                                                                 header.Owner
                                                                                                    .UserIdentificationCode
                                                                                                    .TrimStart('[')
                                                                                                    .TrimEnd(']'));
                            // The extension is stored with a leading dot, and the file starts out
                            // unchanged.
                            currentFile = new(this)
                            {
                                IsChanged = false, IsFixed = false, Name = header.FileName,
                                Extension = "." + header.FileExt, ProtectionCode = header.ProtectionCode,
                                IsWideName = header.IsExtendedName
                            };
                            currentFile.CreationDateTime.Date = header.CreationDate.Date;

                            // Runs before the file joins d, so the check compares it only with
                            // files already in that directory.
                            CheckDoubles(d, currentFile);

                            d.Files.Add(currentFile);
                            currentFile.Directories.Add(d);
                            Files.Add(currentFile);
                            // Starts empty; the data records that follow are appended to it one by
                            // one as they are read.
                            currentFile.DataStream = new BSimpleBlocksStream() {Type = Ru.RenleRen.Common.FS.Stream.Data, IsValid = true};

                            BlockDesc.Set(MyImage.CurrentBlockNum,
                                          $"{MyImage.Offset} : {MyImage.CurrentBlock.Length} Header of '{currentFile.FullName}'");
                        }
                        else
                        {
                            BlockDesc.Set(MyImage.CurrentBlockNum,
                                          $"{MyImage.Offset}                                   unusual end of data'");
                        }
                    }
                    else
                    {
                        // The warning for a record that is not 512 bytes long is deferred until
                        // another data record of the same file follows it. A tape mark clears the
                        // flag, so a short last record is normal. For example, a 1300-byte file
                        // stored as 512, 512 and 276 bytes raises no warning, but a 276-byte
                        // record in the middle is reported when the next record is read.
                        if ( isLengthSuspicious )
                        {
                            informator.Warning(
                                $"Offset: {offset}, block # {block} - suspicious length {length} (regular is 512)");
                            isLengthSuspicious = false;
                        }

                        if ( MyImage.CurrentBlock.Length != MTDOS11Consts.DefaultBlockSize )
                        {
                            isLengthSuspicious = true;
                            offset = MyImage.Offset;
                            block = MyImage.CurrentBlockNum;
                            length = MyImage.CurrentBlock.Length;
                        }

                        // The record is stored as read, with its own length kept, and Render
                        // writes it back unchanged.
                        currentFile.DataStream.Data.Add(MyImage.CurrentBlock);

                        BlockDesc.Set(MyImage.CurrentBlockNum,
                                      $"{MyImage.Offset} : {MyImage.CurrentBlock.Length} {currentFile.FullName}");
                    }
                }
                else
                {
                    // Reset here so that a short last record of one file is never reported against
                    // the next file.
                    isLengthSuspicious = false;
                    if ( isEOFExpected )
                    {
                        BlockDesc.Set(MyImage.CurrentBlockNum, $"{MyImage.Offset} : EOT");
                    }
                    else
                    {
                        // A tape mark while a file is open closes that file.
                        BlockDesc.Set(MyImage.CurrentBlockNum, $"{MyImage.Offset} : EOF for '{currentFile.FullName}'");
                    }
                }

                MyImage.Read();
            }

            // Clears IsChanged on every parsed file, so a freshly read tape counts as unmodified.
            MarkFilesAsChanged();

            return StatusCode.OK;
        }

        public override StatusCode Zero()
        {
            throw new NotImplementedException(nameof(MTDOS11FileSystem) + ".Zero");
        }

        //  Gets

        public override BFile Get(int fileIdx)
        {
            // A negative index selects a metafile, which is rebuilt on every call from the current
            // Files and therefore reflects later Puts. An index from 0 to Count-1 returns that
            // file, and any other index returns null.
            BFile result = null;

            if ( fileIdx < 0 ) //  Read Only!!!
            {
                MetaFileDescription desc = MetaFiles.Get(fileIdx);
                if ( desc.IsNotNull() )
                {
                    // The metafile's directory is looked up, or created, under the root so that
                    // the file can list it.
                    UserFilesDirectory dir = (UserFilesDirectory) MFD.SearchOrAddDirectory(this, desc.DirectoryName);
                    switch ( desc.Type )
                    {
                        case MetaFileTypes.MetaInfo:
                            MetaFile metaInfoFile = new(this, desc.Type)
                            {
                                Name = desc.FileName, Extension = desc.ExtensionName
                            };
                            metaInfoFile.Directories.Add(dir);
                            metaInfoFile.IsFixed = true;
                            RenderMetaInfo(metaInfoFile);
                            result = metaInfoFile;

                            break;
                        case MetaFileTypes.OrderInfo:
                            MetaFile orderInfoFile = new(this, desc.Type)
                            {
                                Name = desc.FileName, Extension = desc.ExtensionName
                            };
                            orderInfoFile.Directories.Add(dir);
                            orderInfoFile.IsFixed = true;
                            RenderOrderInfo(orderInfoFile);
                            result = orderInfoFile;

                            break;
                        case MetaFileTypes.VolumeInfo:
                            MetaFile volumeInfoFile = new(this, desc.Type)
                            {
                                Name = desc.FileName, Extension = desc.ExtensionName
                            };
                            volumeInfoFile.Directories.Add(dir);
                            volumeInfoFile.IsFixed = true;
                            RenderVolumeInfo(volumeInfoFile);
                            result = volumeInfoFile;

                            break;
                        // BootBlock and Monitor requests produce no file, so the result stays
                        // null.
                        case MetaFileTypes.BootBlock:
                            break;
                        case MetaFileTypes.Monitor:
                            break;
                    }
                }
            }
            else if ( fileIdx < Files.Count ) //  Direct: 0..x
            {
                result = Files[fileIdx];
            }

            return result;
        }

        /// <summary>
        /// Accepts a host file. A name that matches a metafile replaces that metafile; any other
        /// file becomes a tape file of 512-byte records in directory [1,1].
        /// </summary>
        public override StatusCode Put(string hostFileName, DateTime hostFileDate, bool isReadonly, byte[] data)
        {
            int fileIndex;
            MetaFile file;

            //  MetaFile First
            fileIndex = MetaFiles.CheckAndCreate(hostFileName, this, data, out file);

            // A positive index means the host name matched a metafile: that slot is replaced and
            // no tape file is created.
            if ( fileIndex > 0 )
            {
                MyMetaFiles[fileIndex] = file;
            }
            else
            {
                //  User file
                Ru.RenleRen.Windows.WindowsFSUtils.Utils.FileNameFromHost(hostFileName, 9, 3, out string fileName, out string fileExtension);

                // The name comes from the host name, cut to the limits 9 and 3, and the version is
                // fixed at 1.
                MTDOS11File uFile = new(this)
                {
                    Name = fileName, Extension = fileExtension, Version = "1",
                    CreationDateTime = WDateTime.Convert(hostFileDate.Date)
                };
                // The year is kept between 1970 and DOS11DateOverflowYear, so that the DOS11Date
                // built by RenderFileData can hold it.
                if ( uFile.CreationDateTime.Date.Year < 1970 )
                {
                    uFile.CreationDateTime.Date.Year = 1970;
                }
                else if ( uFile.CreationDateTime.Date.Year > DOS11Date.DOS11DateOverflowYear )
                {
                    uFile.CreationDateTime.Date.Year = DOS11Date.DOS11DateOverflowYear;
                }

                uFile.DataStream = new BSimpleBlocksStream()
                {
                    Type = Ru.RenleRen.Common.FS.Stream.Data, Data = new SimpleBlocksImage()
                };
                // The payload is split into 512-byte records with a shorter last one, as in
                // Put(BFile).
                SmartArray<byte> saData = new(data);
                // For example, 1300 bytes become three records covering 0 to 512, 512 to 1024 and
                // 1024 to 1300. Empty data gives a file with no records.
                for ( int n = 0; n < data.Length; n += MTDOS11Consts.DefaultBlockSize )
                {
                    uFile.DataStream.Data.Add(saData[new MyRange(n, Math.Min(n + MTDOS11Consts.DefaultBlockSize, data.Length))]);
                }

                // A file with no directory goes under UIC 1,1, as in Put(BFile).
                UserFilesDirectory ufd = (UserFilesDirectory) MFD.SearchOrAddDirectory(this, "1,1");
                // The file is linked both ways, from the directory and back, and added to Files,
                // which Get, Dir and Render walk.
                ufd.Files.Add(uFile);
                uFile.Directories.Add(ufd);
                Files.Add(uFile);
            }

            return StatusCode.OK;
        }

        public override StatusCode Put(BFile file)
        {
            // Counts as meta only when the file has exactly one directory and that directory is a
            // metadirectory or the lost-and-found directory. Lost-and-found files pass this test
            // but nothing is stored for them.
            bool isMetaDirectory =
                file.Directories.Count == 1 &&
                (file.Directories[0].IsMetaDirectory || file.Directories[0].IsLostAndFoundDirectory);
            bool isSupportedDirectory = false;

            string errDir = string.Empty;

            if ( !isMetaDirectory )
            {
                // The loop stops at the first supported directory. errDir keeps the last name
                // examined and is used in the warning when none is supported.
                for ( int dIdx = 0; !isSupportedDirectory && dIdx < file.Directories.Count; dIdx++ )
                {
                    errDir = file.Directories[dIdx].DirectoryName;
                    // True for empty names and names that pass IsNotNamedAndNotZeroZero; only
                    // those paths are imported below.
                    isSupportedDirectory = errDir.IsNullOrEmpty() || UserFilesDirectory.IsNotNamedAndNotZeroZero(errDir);
                    if ( isSupportedDirectory )
                    {
                        break;
                    }
                }
            }

            if ( isMetaDirectory || isSupportedDirectory )
            {
                if ( isMetaDirectory )
                {
                    if ( file.Directories[0].IsMetaDirectory )
                    {
#pragma warning disable CA1416

                        MetaFile metaFile = file as MetaFile;
                        // A file in the metadirectory that is not a MetaFile is rejected with an
                        // exception.
                        if ( file is not MetaFile )
                        {
                            throw new InvalidDataException(file.FullName);
                        }

                        // The numeric value of Type indexes MyMetaFiles; an index past the end of
                        // the array throws instead of growing it.
                        int metaIdx = (int) metaFile.Type;
                        if ( metaIdx >= MyMetaFiles.Length )
                        {
                            throw new InvalidDataException($"{file.FullName} - '{metaFile.Type}'");
                        }

                        MyMetaFiles[metaIdx] = metaFile;
#pragma warning restore CA1416
                    }
                }
                else
                {
                    //  Normal user directory
                    string fName = file.FileName;
                    WDateTime fDate = file.CreationDateTime;
                    Ru.RenleRen.Common.FS.Stream fType = Ru.RenleRen.Common.FS.Stream.Data;
                    byte[] fData = null;
                    BFileStream stream = file.GetStream(Ru.RenleRen.Common.FS.Stream.Data);

                    if ( stream.IsNotNull() )
                    {
                        fData = stream.Data.ToArray();
                    }

                    // The name is split with the same limits 9 and 3 as host files, so both paths
                    // produce comparable names for the duplicate check.
                    Ru.RenleRen.Windows.WindowsFSUtils.Utils.FileNameFromHost(fName, 9, 3, out string name, out string extension);

                    // A source file can sit in several directories, and each supported directory
                    // gets its own MTDOS11File.
                    for ( int dIdx = 0; dIdx < file.Directories.Count; dIdx++ )
                    {
#pragma warning disable CA1416

                        BDirectory curDir = file.Directories[dIdx];
                        if ( curDir.DirectoryName.IsNullOrEmpty() || UserFilesDirectory.IsNotNamedAndNotZeroZero(curDir.DirectoryName) ) //  Directory
                        {
                            string dirName;
                            // A directory with an empty simple name maps to the default 1,1, as in
                            // Put(string ...).
                            if ( curDir.SimpleDirectoryName.IsNullOrEmpty() )
                            {
                                dirName = "1,1";
                            }
                            else
                            {
                                dirName = curDir.DirectoryName.TrimStart('[').TrimEnd(']');
                            }

                            UserFilesDirectory ufd = (UserFilesDirectory) MFD.SearchOrAddDirectory(this, dirName);

                            MTDOS11File uFile = null;
                            // A duplicate is a file whose name and extension match
                            // case-insensitively and which lies in a directory with the same name.
                            // When one is found it is left as it is, and the source file is not
                            // stored again for this directory.
                            for ( int fIdx = 0; uFile.IsNull() && fIdx < Files.Count; fIdx++ ) //  Duplicates
                            {
                                MTDOS11File tFile = Files[fIdx];
                                if ( name.IsCIEQ(tFile.Name) && extension.IsCIEQ(tFile.Extension) )
                                {
                                    for ( int dupIdx = 0; uFile.IsNull() && dupIdx < tFile.Directories.Count; dupIdx++ )
                                    {
                                        if ( tFile.Directories[dupIdx].DirectoryName.IsCIEQ(dirName) )
                                        {
                                            uFile = tFile;
                                        }
                                    }
                                }
                            }

                            if ( uFile.IsNull() )
                            {
                                // IsWideName is set when the name is longer than 6 characters; for
                                // example REPORTS has 7 characters and is wide.
                                uFile = new(this)
                                {
                                    Name = name, Extension = extension, Version = file.Version,
                                    CreationDateTime = fDate, IsPermanent = file.IsPermanent,
                                    DoubleCount = file.DoubleCount, IsWideName = name.Length > 6
                                };

                                //  Save ProtectionCode
                                MTDOS11File mtdos11File = file as MTDOS11File;
                                // The protection code is kept from an MTDOS11File or DOS11File
                                // source; any other source gets the octal value 233.
                                if ( mtdos11File.IsNotNull() )
                                {
                                    uFile.ProtectionCode = mtdos11File.ProtectionCode;
                                }
                                else
                                {
                                    DOS11File dos11File = file as DOS11File;
                                    if ( dos11File.IsNotNull() )
                                    {
                                        uFile.ProtectionCode = dos11File.ProtectionCode;
                                    }
                                    else
                                    {
                                        uFile.ProtectionCode = (byte) OctalConverters.Octal("233");
                                    }
                                }

                                // The year is kept between 1972 and DOS11DateOverflowYear before
                                // it reaches the DOS11Date header.
                                if ( uFile.CreationDateTime.Date.Year < 1972 )
                                {
                                    uFile.CreationDateTime.Date.Year = 1972;
                                }
                                else if ( uFile.CreationDateTime.Date.Year > DOS11Date.DOS11DateOverflowYear )
                                {
                                    uFile.CreationDateTime.Date.Year = DOS11Date.DOS11DateOverflowYear;
                                }

                                // The time of day is copied field by field from the source date.
                                uFile.CreationDateTime.Time.Hour = fDate.Time.Hour;
                                uFile.CreationDateTime.Time.Minute = fDate.Time.Minute;
                                uFile.CreationDateTime.Time.Second = fDate.Time.Second;

                                ufd.Files.Add(uFile);
                                uFile.Directories.Add(ufd);

                                Files.Add(uFile);
                                foreach ( BFileStream cfStream in file.Streams )
                                {
                                    if ( cfStream.Type == Ru.RenleRen.Common.FS.Stream.Data )
                                    {
                                        fType = stream.Type;
                                        // A second Data stream on the same source returns
                                        // FileSystemDuplicate. The file has already been added to
                                        // the directory and to Files by then, and it stays there.
                                        if ( uFile.DataStream.IsNotNull() )
                                        {
                                            return informator.Set(StatusCode.FileSystemDuplicate,
                                                                  $"Duplicate filename/stream {name}{extension} {fType.GetExternalName()}");
                                        }

                                        uFile.DataStream = new()
                                        {
                                            Type = Ru.RenleRen.Common.FS.Stream.Data, IsValid = true
                                        };

                                        BSimpleBlocksStream dataStream = uFile.DataStream;
                                        fData = stream.Data.ToArray();
                                        SmartArray<byte> saData = new(fData);
                                        // The loop stops once n reaches the length, so 1024 bytes
                                        // give exactly two 512-byte records and no empty trailing
                                        // record.
                                        for ( int n = 0; n < fData.Length; n += MTDOS11Consts.DefaultBlockSize )
                                        {
                                            int end = n + MTDOS11Consts.DefaultBlockSize < fData.Length ? n + MTDOS11Consts.DefaultBlockSize : fData.Length;
                                            dataStream.Data.Add(saData[new MyRange(n, end)]);
                                        }
                                    }
                                    else
                                    {
                                        // Streams of any other type are dropped after a warning.
                                        informator.Warning(
                                            $@"{nameof(MTDOS11FileSystem)} does not support stream '{cfStream.Type}' type");
                                    }
                                }
                            }
                        }
                        else
                        {
                            informator.Warning($@"{nameof(MTDOS11FileSystem)} does not support directory '{curDir.DirectoryName}' type");
                        }

#pragma warning restore CA1416
                    }
                }
            }
            else
            {
                // With no supported directory nothing is added; the call still returns OK and only
                // the warning reports the problem.
                informator.Warning(nameof(MTDOS11FileSystem) + " does not support directory " + errDir);
                return StatusCode.OK;
            }

            return StatusCode.OK;
        }

        public override void SortFiles()
        {
            // The order comes from the OrderInfo metafile, so an OrderInfo file loaded through Put
            // changes the order of files on the written tape.
            FileSort.SortFiles(MyMetaFiles[(int) MetaFileTypes.OrderInfo], Files);
        }

        public override StatusCode Render()
        {
            SortFiles();

            // Writing starts from the beginning of the image, so Render replaces everything it
            // held.
            MyImage.Rewind();

            for ( int fi = 0; fi < Files.Count; fi++ )
            {
                // Each file becomes one header record, its data records and a tape mark.
                RenderFileData(Files[fi]);
            }

            // These two marks follow the last file's own mark, so the tape ends with three marks
            // in a row, or two if there are no files. Parse describes the marks seen with no file
            // open as EOT.
            MyImage.WriteEndOfFile();

            MyImage.WriteEndOfFile();

            return StatusCode.OK;
        }

        public override StatusCode Patch()
        {
            return StatusCode.OK;
        }

        public override StatusCode UnPatch()
        {
            return StatusCode.OK;
        }

        public override bool IsWideListingNeeded => Files.Select(x => x.IsWideName).IsNotNull();

        public override void DiagDir(TextWriter stream)
        {
            // Counts only directories that are not special and have a non-empty simple name.
            int ufdCount = MFD.Directories.MyCount(x => !x.IsSpecialDirectory && x.SimpleDirectoryName.IsNotNullOrEmpty());
            stream.WriteLine($"Filesystem has {ufdCount} ufds, {Files.Count} files and {MyImage.BlocksCount} blocks");
        }

        public override void Dir(TextWriter stream)
        {
            DiagDir(stream);

            stream.WriteLine();

            // Computed once per listing, before any entries are written, so every entry uses the
            // same column width.
            isWideListing = IsWideListingNeeded;
            foreach ( UserFilesDirectory ufd in MFD.Directories.MyCast<UserFilesDirectory>() )
            {
                if ( ufd.IsMetaDirectory )
                {
                    continue;
                }

                // A directory is listed when it has a name or holds files; a nameless, empty
                // directory is skipped.
                if ( ufd.SimpleDirectoryName.IsNotNullOrEmpty() || ufd.Files.Count > 0 )
                {
                    long totlBlocks = 0;
                    long totlFiles = 0;

                    stream.WriteLine();
                    stream.WriteLine($@"DIRECTORY {ufd.DirectoryName}");
                    stream.WriteLine();
                    // Prints the current date, not a date read from the tape, as day, three-letter
                    // month and four-digit year in upper case.
                    stream.WriteLine(DateTime.Now.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture).ToUpperInvariant());
                    stream.WriteLine();
                    for ( int i = 0; i < ufd.Files.Count; i++ )
                    {
                        MTDOS11File file = (MTDOS11File) ufd.Files[i];
                        // The block total adds up the number of stored records of each file.
                        totlBlocks += file.DataStream.Data.BlocksCount;
                        totlFiles++;

                        stream.WriteLine($@"{DirectoryEntryAsText(file)}");
                    }

                    stream.WriteLine();
                    stream.WriteLine($@"TOTL BLKS: {totlBlocks,5}");
                    stream.WriteLine($@"TOTL FILES:{totlFiles,5}");
                }
            }

            stream.WriteLine();
        }

        public override string ToHostFileName(BFile file, string streamName)
        {
            // streamName is not used. The name is trimmed and passed through CheckSpecialNames,
            // and an empty result becomes an underscore.
            string fileName = Ru.RenleRen.Windows.WindowsFSUtils.Utils.CheckSpecialNames(file.Name.Trim());
            string extension = file.Extension.Trim();

            if ( fileName.Length == 0 )
            {
                fileName = "_";
            }

            // The extension is appended as stored. Parsed files keep a leading dot, so TEST and
            // .MAC give TEST.MAC.
            return fileName + extension;
        }

        public override string FromHostFileName(string hostFileName, out string fileName, out string fileExtension)
        {
            // Uses the same limits 9 and 3 as both Put methods.
            return Ru.RenleRen.Windows.WindowsFSUtils.Utils.FileNameFromHost(hostFileName, 9, 3, out fileName,
                                                          out fileExtension);
        }

        public override string[] FileOrder() => MTDOS11Consts.MTDOS11FileOrder;

        //  ---

        private void MarkFilesAsChanged()
        {
            // Sets IsChanged to false on every file in Files.
            for ( int i = 0; i < Files.Count; i++ )
            {
                Files[i].IsChanged = false;
            }
        }

        //  Metafiles

        private void RenderMetaInfo(MetaFile outFile)
        {
            // Writes one line per file in the form File[i]=name, with i following the current
            // order of Files.
            List<string> content = new(Files.Count);
            for ( int fi = 0; fi < Files.Count; fi++ )
            {
                MTDOS11File file = Files[fi];
                content.Add($@"File[{fi}]={file.FullNameWithDoubleCount}");
            }

            outFile.TextStream = new BTextStream {Type = Ru.RenleRen.Common.FS.Stream.Text};
            outFile.TextStream.Data.Add(content);
            outFile.TextStream.IsValid = true;
        }

        private void RenderOrderInfo(MetaFile outFile)
        {
            // Writes one full name per line in the current order of Files; an OrderInfo file in
            // this form, loaded back through Put, is what SortFiles reads.
            List<string> content = new(Files.Count);
            for ( int fi = 0; fi < Files.Count; fi++ )
            {
                MTDOS11File file = Files[fi];
                content.Add(file.FullNameWithDoubleCount);
            }

            outFile.TextStream = new BTextStream {Type = Ru.RenleRen.Common.FS.Stream.Text};
            outFile.TextStream.Data.Add(content);
            outFile.TextStream.IsValid = true;
        }

        private void RenderVolumeInfo(MetaFile outFile)
        {
            List<string> content = new(Files.Count);
            // The header line names the device taken from deviceInfo.
            content.Add($@"# {outFile.FileName} - info about DOS11 volume on {deviceInfo.DeviceName} device.");
            content.Add(@"# Produced by MTDOS11FileSystem");
            content.Add(string.Empty);

            content.Add($@"# Blocks on device");
            content.Add($@"nblockcount={MyImage.BlocksCount}");
            content.Add(string.Empty);

            // The name column is 13 characters wide, or 22 when the first file's first directory
            // has a name, because full names then include the directory. Names are padded with 21
            // spaces and cut to this width, so with 13 a 10-character name gains 3 spaces and a
            // longer name is cut short.
            int pad = 13;
            if ( Files.Count > 0 && Files[0].Directories.Count > 0 && Files[0].Directories[0].DirectoryName.IsNotNullOrEmpty() )
            {
                pad = 22;
            }

            for ( int fi = 0; fi < Files.Count; fi++ )
            {
                MTDOS11File file = Files[fi];

                string name = (file.FullName + "                     ").Substring(0, pad);
                // Shows the data size in bytes, in decimal right-aligned in 8 characters and then
                // in octal form.
                content.Add($@"# File {fi,-4} {name}     Data {file.DataStream.Data.Length,8}/{OctalConverters.Octal(file.DataStream.Data.Length, 9)} bytes");
            }

            content.Add(string.Empty);

            // Appends the per-block notes collected by Parse, together with the bad block list.
            BlockDesc.Render(content, BadBlocks);

            outFile.TextStream = new BTextStream {Type = Ru.RenleRen.Common.FS.Stream.Text};
            outFile.TextStream.Data.Add(content);
            outFile.TextStream.IsValid = true;
        }

        //  Files

        private void RenderFileData(MTDOS11File file)
        {
            // The owner in the header comes from the file's first directory only.
            MTFileHeader_S header = new()
            {
                FileName = file.Name, FileExt = file.OnlyExtension,
                Owner = new(file.Directories[0].DirectoryName),
                ProtectionCode = file.ProtectionCode, Unused1 = 0
            };
            // A protection code of zero is replaced by octal 233, the same default Put uses.
            if ( header.ProtectionCode == 0 )
            {
                header.ProtectionCode = (byte) OctalConverters.Octal("233");
            }

            header.CreationDate = new DOS11Date(file.CreationDateTime.Date);
            // The header is written as one record and then each data block as its own record with
            // its stored length, followed by a tape mark: the layout Parse expects.
            MyImage.Write(header.ToArray());
            for ( int bi = 0; bi < file.DataStream.Data.BlocksCount; bi++ )
            {
                MyImage.Write(file.DataStream.Data[bi]);
            }

            MyImage.WriteEndOfFile();
        }

        private string DirectoryEntryAsText(MTDOS11File file)
        {
            string desc;
            // The name column is a minimum width, not a limit: in the narrow form a 7-character
            // name pushes the later columns one place to the right.
            if ( isWideListing )
            {
                desc = $@"{file.Name,-9}{file.Extension,-4}{file.DataStream.Data.BlocksCount,6}  {file.CreationDateTime.Date.DisplayDate,11} <{OctalConverters.Octal(file.ProtectionCode, 3)}>";
            }
            else
            {
                desc = $@"{file.Name,-6}{file.Extension,-4}{file.DataStream.Data.BlocksCount,6}  {file.CreationDateTime.Date.DisplayDate,11} <{OctalConverters.Octal(file.ProtectionCode, 3)}>";
            }

            return desc;
        }

        #region Private functions

        /// <summary>
        /// Image is cast on every access; Parse and Render need its record-level and tape-mark
        /// operations.
        /// </summary>
        private VariableSizeBlocksImage MyImage => (VariableSizeBlocksImage) Image;

        #endregion
    }
}
