/*
 * Reads a CP/M disk image into a flat list of files and writes that list back into the image. The
 * boot block and system area are handled as fixed streams and are also exposed as meta files.
 * Parse slices the boot block and system area out of the image, walks the directory clusters,
 * gathers each file's extents by name and copies its records out of the allocation blocks. Render
 * zeroes the image, writes the boot and system streams, lays out each file in consecutive clusters
 * after the directory, and then writes its entries and data. Between those passes the two Put
 * methods add host files or meta files to Files, testing fit with CalcBlockUsage; Files, MFD and
 * the block counters are shared by all of these steps.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Ru.RenleRen.Types;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Common.Devices;

using Ru.RenleRen.Support.Std;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.SupportLibs;
using Ru.RenleRen.Windows.WindowsFSUtils;

using Stream = Ru.RenleRen.Common.FS.Stream;




namespace Ru.RenleRen.DigitalResearch.FS {
    // Inside the namespace, so that Utils does not bind to the namespace Ru.RenleRen.Utils.
    using Utils = Ru.RenleRen.Windows.WindowsFSUtils.Utils;

    /// <summary>
    /// Geometry comes from the CPMFSInfo passed in, not from the disk: clusters are counted from
    /// the block after SystemAreaSize, the directory occupies clusters DirectoryClusterStart to
    /// DirectoryClusterEnd, and file clusters follow it.
    /// </summary>
    public class CPMFileSystem : ImageBasedFileSystem {
        #region Header
        public const int MaxDirectorySegmentCount = 31;
        public const int MaxDirectoryExtensionBytesCount = 238;
        
        /// <summary>
        /// Size of one CP/M record in bytes; record counts, the boot block size and the system
        /// area's byte size are all reckoned in it.
        /// </summary>
        const ushort CPM_BLOCKSIZE = 128;
        const uint CPM_MAX_BLOCKCOUNT = 65535;
        // One directory entry maps a 16 KB logical extent of 128 records (EXM = 0).
        const int RecordsPerExtent = 128;
        // Allocation pointers in one directory entry: 16 bytes while DSM < 256.
        const int ClustersPerEntry = 16;

        // The monitor is the whole system area.
        private int MonitorMaxSize {
            get {
                // With a system area of 52 blocks the monitor may take at most 52 * 128 = 6656
                // bytes.
                return fsInfo.SystemAreaSize * CPM_BLOCKSIZE;
            }
        }

        /// <summary>
        /// Block map filled by Parse with boot, system, directory and file blocks by name, and
        /// printed into the volume info meta file; Init builds a new one each time.
        /// </summary>
        private BlocksInfo BlockDesc;
        private readonly BlockDeviceInfo deviceInfo;
        private readonly CPMFSInfo fsInfo;
        /// <summary>
        /// Taken from bit 1 of ChangedData when parsing, and copied onto the IsChanged flag of the
        /// rendered text meta files.
        /// </summary>
        private bool isStructChanged;
        /// <summary>
        /// Written at BootBlockFrom in place of bootBlock when no boot data has been set; it
        /// carries the bytes of cpmNoBootBlock.
        /// </summary>
        private BFixedBlocksSizeStream noBootBlock;
        private BFixedBlocksSizeStream bootBlock;
        private BFixedBlocksSizeStream systemArea;
        /// <summary>
        /// Clusters the files' data need, counted by CalcBlockUsage(-1). fsUsedFileBlocks is the
        /// directory's own count (its allocation pointers when parsing, clusters handed out when
        /// rendering), and Dir prints both when they differ.
        /// </summary>
        private ushort usedFileBlocks;
        private ushort fsUsedFileBlocks;
        /// <summary>
        /// File clusters not taken by usedFileBlocks, clamped at zero; fsFreeBlocks is the matching
        /// figure from the directory's count.
        /// </summary>
        private ushort freeBlocks;
        private ushort fsFreeBlocks;
        /// <summary>
        /// First cluster number for file data, DirectoryClusterEnd + 1, set by RenderDirectory.
        /// </summary>
        private ushort fileSpaceBlockNum;
        /// <summary>
        /// Cursors used while rendering: the next cluster to hand out and the next directory entry
        /// slot; RenderDirectoryEntry advances both.
        /// </summary>
        private ushort renderFreeSpaceBlockNum;
        private int renderDirectoryEntryNum;
        /// <summary>
        /// Root directory and the only directory this file system holds; each CPM file is added
        /// both to it and to Files.
        /// </summary>
        private CPMFilesDirectory MFD;
        /// <summary>
        /// Files in directory order after parsing, or in order-file order after SortFiles; its
        /// indices are the non-negative indices of Get.
        /// </summary>
        private List<CPMFile> Files;

        /// <summary>
        /// 128 zero bytes (a new byte array starts zeroed), written as the boot block when none has
        /// been given.
        /// </summary>
        private readonly FixedSizeBlocksImage cpmNoBootBlock = new FixedSizeBlocksImage(new byte[CPM_BLOCKSIZE]);

        /// <summary>
        /// Names of the meta files FileOrder lists first: volume info, boot block, then monitor.
        /// </summary>
        private static readonly string[] CPMFileOrder = new string[] {
            MetaFiles.Get(MetaFileTypes.VolumeInfo).RegExpressionName,
            MetaFiles.Get(MetaFileTypes.BootBlock).RegExpressionName,
            MetaFiles.Get(MetaFileTypes.Monitor).RegExpressionName
        };
        #endregion

        #region Properties
        public override FileSystem FileSystem {
            get {
                return FileSystem.CPM;
            }
        }
        public override Stream Streams {
            get {
                return Stream.Data;
            }
        }
        public override int FilesCount {
            get {
                return Files.Count;
            }
        }
        public override bool IsWideListingNeeded {
            get {
                return false;
            }
        }
        private long BlocksCount {
            get {
                // The format's size whatever the image's length: CP/M keeps its parameters off the disk.
                // Limited to 65535 so the block count fits the ushort counters used in this class.
                if (fsInfo.BlockCount > CPM_MAX_BLOCKCOUNT) {
                    return CPM_MAX_BLOCKCOUNT;
                }
                return fsInfo.BlockCount;
            }
        }
        /// <summary>
        /// The cast throws InvalidCastException unless the base image is a
        /// FixedSizeBlocksImageOverSized, so the constructor must be given one.
        /// </summary>
        private FixedSizeBlocksImageOverSized MyImage {
            get {
                return (FixedSizeBlocksImageOverSized)base.Image;
            }
        }
        // Allocation blocks on the disk (DSM + 1), the directory's included.
        private int ClustersCount {
            get {
                // With SystemAreaSize 52 the first cluster starts at block 53; with BlocksCount
                // 2002 and 8 blocks per cluster this gives (2002 - 53) / 8 = 243, and integer
                // division drops the partial cluster.
                return (int)((BlocksCount - GetBlockNumsForCluster(0).Item1) / fsInfo.ClusterLengthInBlocks);
            }
        }
        // Allocation blocks left for files after the directory.
        private int FileClustersCount {
            get {
                // With the directory in clusters 0 and 1 (DirectoryClusterEnd 1), 243 clusters
                // leave 241 for files.
                return ClustersCount - (fsInfo.DirectoryClusterEnd + 1);
            }
        }
        // Entries the directory clusters hold.
        private int DirectoryEntriesCount {
            get {
                // Example: two directory clusters of 8 blocks with 32-byte entries give 2 * 8 *
                // 128 / 32 = 64 entries.
                return (fsInfo.DirectoryClusterEnd - fsInfo.DirectoryClusterStart + 1) * fsInfo.ClusterLengthInBlocks * CPM_BLOCKSIZE / fsInfo.DirectoryEntryLength;
            }
        }
        #endregion

        #region Public
        /// <summary>
        /// Sets the image block size first, because Init sizes the block map from
        /// MyImage.BlocksCount. It creates the three fixed streams, which Init only resets. The
        /// image itself is not read until Parse.
        /// </summary>
        public CPMFileSystem(IInformator pInformator, CPMFSInfo pFSInfo, bool pIsReadonly, BlocksImage pImageData, BoolArray pChangedBlocks, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched)
            : base(pInformator, pImageData, pChangedBlocks, pIsReadonly, badBlocks) {
            deviceInfo = pFSInfo.Parent;
            fsInfo = pFSInfo;
            MyImage.SetBlockSize(fsInfo.BlockSize);
            noBootBlock = new BFixedBlocksSizeStream();
            bootBlock = new BFixedBlocksSizeStream();
            systemArea = new BFixedBlocksSizeStream();
            Init();
        }

        /// <summary>
        /// Resets the block map, the three fixed streams, the root directory and Files; it runs
        /// from the constructor and at the start of each Parse, so Parse can be repeated on the
        /// same object.
        /// </summary>
        public override void Init() {
            // One block map slot per image block; the second argument is how many device blocks
            // make one file system block.
            BlockDesc = new BlocksInfo(MyImage.BlocksCount, fsInfo.BlockSize / deviceInfo.BlockSize, deviceInfo);
            // BlocksCount here is the format's count from fsInfo (capped), not the image's length;
            // zero means the format has no size defined.
            if (BlocksCount == 0) {
                informator.Fatal("CPMFileSystem.Init(): CP/M blockcount for device " + deviceInfo.DeviceName + " not yet defined!", null);
            }
            noBootBlock.Init();
            noBootBlock.Type = Stream.Fixed;
            noBootBlock.Data = cpmNoBootBlock;
            bootBlock.Init();
            bootBlock.Type = Stream.Fixed;
            systemArea.Init();
            systemArea.Type = Stream.Fixed;
            MFD = new CPMFilesDirectory(this, string.Empty);
            Files = new List<CPMFile>();
            isStructChanged = false;
        }

        /// <summary>
        /// Drops the block map and file lists; FilesCount, Get and the other members that read
        /// Files throw NullReferenceException until Init or Parse runs again.
        /// </summary>
        public override void Destroy() {
            BlockDesc = null;
            MFD = null;
            Files = null;
        }

        /// <summary>
        /// Order matters: ParseFileData needs the clusters and record counts that ParseDirectory
        /// gathers, and CalcBlockUsage(-1) needs the data streams that ParseFileData builds.
        /// </summary>
        public override StatusCode Parse() {
            Init();
            // Boot block and system area are slices of the image, from block From up to From +
            // Size, the end exclusive.
            Parse(bootBlock, fsInfo.BootBlockFrom, fsInfo.BootBlockSize);
            // Block 0 is tagged as the primary loader whatever BootBlockFrom holds.
            BlockDesc.Set(0, "$PrimaryBootloader", "", 0);
            Parse(systemArea, fsInfo.SystemAreaFrom, fsInfo.SystemAreaSize);
            // Tags blocks SystemAreaFrom through SystemAreaSize, both inclusive, in the block map.
            for (int blk = fsInfo.SystemAreaFrom; blk <= fsInfo.SystemAreaSize; blk++) {
                BlockDesc.Set(blk, "$SystemArea", "", 0);
            }
            if (ParseDirectory() != StatusCode.OK) {
                return informator.ErrorCode;
            }
            // File data is copied only after the whole directory is read, since later extents add
            // clusters to files already created.
            for (int i = 0; i < Files.Count; i++) {
                ParseFileData(Files[i]);
            }
            // Counts clusters from the parsed data lengths, so Dir can compare them with the
            // directory's own pointer count.
            CalcBlockUsage(-1);
            MarkFilestreamsAsChanged();
            return StatusCode.OK;
        }

        /// <summary>
        /// Negative indices name meta files, indices below Files.Count name files, and anything
        /// else gives null. Each call builds a new MetaFile; the three text meta files are rendered
        /// from Files as it stands at that call, while the boot block and monitor files carry the
        /// bootBlock and systemArea streams.
        /// </summary>
        public override BFile Get(int fileIdx) {
            BFile result = null;
            if (fileIdx < 0) {
                MetaFileDescription desc = MetaFiles.Get(fileIdx);
                if (GenericHelpers.IsNotNull(desc)) {
                    // Meta files sit in the directory MetaFiles names for them, found or added
                    // under the root.
                    CPMFilesDirectory dir = (CPMFilesDirectory)MFD.SearchOrAddDirectory(this, desc.DirectoryName);
                    if (desc.Type == MetaFileTypes.MetaInfo) {
                        MetaFile metaFile = new MetaFile(this, desc.Type) { Name = desc.FileName, Extension = desc.ExtensionName };
                        metaFile.Directories.Add(dir);
                        metaFile.IsFixed = true;
                        RenderMetaInfo(metaFile);
                        result = metaFile;
                    } else if (desc.Type == MetaFileTypes.OrderInfo) {
                        MetaFile metaFile = new MetaFile(this, desc.Type) { Name = desc.FileName, Extension = desc.ExtensionName };
                        metaFile.Directories.Add(dir);
                        metaFile.IsFixed = true;
                        RenderOrderInfo(metaFile);
                        result = metaFile;
                    } else if (desc.Type == MetaFileTypes.VolumeInfo) {
                        MetaFile metaFile = new MetaFile(this, desc.Type) { Name = desc.FileName, Extension = desc.ExtensionName };
                        metaFile.Directories.Add(dir);
                        metaFile.IsFixed = true;
                        RenderVolumeInfo(metaFile);
                        result = metaFile;
                    } else if (desc.Type == MetaFileTypes.BootBlock) {
                        MetaFile metaFile = new MetaFile(this, desc.Type);
                        metaFile.Name = desc.FileName;
                        metaFile.Extension = desc.ExtensionName;
                        metaFile.Directories.Add(dir);
                        // Left not fixed, so a boot block can come back through Put(BFile), which
                        // checks its length.
                        metaFile.IsFixed = false;
                        metaFile.FixedDataStream = bootBlock;
                        metaFile.FixedDataStream.IsValid = true;
                        result = metaFile;
                    } else if (desc.Type == MetaFileTypes.Monitor) {
                        MetaFile metaFile = new MetaFile(this, desc.Type);
                        metaFile.Name = desc.FileName;
                        metaFile.Extension = desc.ExtensionName;
                        metaFile.Directories.Add(dir);
                        metaFile.IsFixed = false;
                        metaFile.FixedDataStream = systemArea;
                        metaFile.FixedDataStream.IsValid = true;
                        result = metaFile;
                    }
                }
            } else if (fileIdx < Files.Count) {
                result = Files[fileIdx];
            }
            return result;
        }

        /// <summary>
        /// Stores a host file either as a meta file or as the data stream of a CP/M file. A meta
        /// boot block must be exactly 128 bytes and a monitor at most MonitorMaxSize; a data file
        /// must fit both the free clusters and the free directory entries. A name that already
        /// exists with data, compared case-insensitively after the 8.3 cut, gives
        /// FileSystemDuplicate.
        /// </summary>
        public override StatusCode Put(string hostFileName, DateTime hostFileDate, bool isReadonly, byte[] data) {
            // CP/M files here carry only a Data stream.
            Stream streamType = Stream.Data;
            int metaIdx;
            MetaFile metaFile;
            metaIdx = MetaFiles.CheckAndCreate(hostFileName, this, data, out metaFile);
            // An index of 0 or below means the host name is not a meta file name.
            if (metaIdx > 0) {
                MyMetaFiles[metaIdx] = metaFile;
                if (metaFile.Type == MetaFileTypes.BootBlock) {
                    if (data.Length != CPM_BLOCKSIZE) {
                        return informator.Set(StatusCode.FileSystemFormatError, string.Format("Boot block not {0} bytes", CPM_BLOCKSIZE));
                    }
                    bootBlock.Data = new FixedSizeBlocksImage(data);
                } else if (metaFile.Type == MetaFileTypes.Monitor) {
                    if (data.Length > MonitorMaxSize) {
                        return informator.Set(StatusCode.FileSystemFormatError, string.Format("Monitor block too big, has {0} bytes, max {1}", data.Length, MonitorMaxSize));
                    }
                    systemArea.Data = new FixedSizeBlocksImage(data);
                }
            } else {
                // Tests the existing files plus this one: with 1024-byte clusters, a 32768-byte
                // file asks for 32 more clusters and 2 more directory entries.
                if (CalcBlockUsage(data.Length) != StatusCode.OK) {
                    // An empty file needs no block, only a directory entry.
                    return informator.Set(StatusCode.FileSystemOverflow, data.Length == 0 ? string.Format("Directory full, no entry for file \"{0}\"", hostFileName) : string.Format("Disk full, file \"{0}\" with {1} bytes too large", hostFileName, data.Length));
                }
                BFixedBlocksSizeStream fileStream;
                string fileName, fileExt;
                // Cuts the host name to 8 name and 3 type characters, so two host names that cut
                // to the same 8.3 name meet the same CPMFile below.
                Utils.FileNameFromHost(hostFileName, 8, 3, out fileName, out fileExt);
                CPMFile cpmFile = null;
                for (int i = 0; i < Files.Count; i++) {
                    CPMFile existing = Files[i];
                    if (StringHelpers.IsCIEQ(fileName, existing.Name) && StringHelpers.IsCIEQ(fileExt, existing.Extension)) {
                        cpmFile = existing;
                        break;
                    }
                }
                if (GenericHelpers.IsNull(cpmFile)) {
                    CPMFilesDirectory dir = (CPMFilesDirectory)MFD.SearchOrAddDirectory(this, string.Empty);
                    cpmFile = new CPMFile(this) { Name = fileName, Extension = fileExt, Version = "1", CreationDateTime = WDateTime.Convert(hostFileDate.Date) };
                    // Years are held between 1972 and 2099. Only the date part goes through
                    // WDateTime.Convert, because DateTime.Date drops the time, so hour, minute and
                    // second are copied afterwards.
                    if (cpmFile.CreationDateTime.Date.Year < 1972) {
                        cpmFile.CreationDateTime.Date.Year = 1972;
                    } else if (cpmFile.CreationDateTime.Date.Year > 2099) {
                        cpmFile.CreationDateTime.Date.Year = 2099;
                    }
                    cpmFile.CreationDateTime.Time.Hour = (uint)hostFileDate.Hour;
                    cpmFile.CreationDateTime.Time.Minute = (uint)hostFileDate.Minute;
                    cpmFile.CreationDateTime.Time.Second = (uint)hostFileDate.Second;
                    // New files are marked permanent, which RenderFileData requires before it
                    // writes their data.
                    cpmFile.IsPermanent = true;
                    dir.Files.Add(cpmFile);
                    cpmFile.Directories.Add(dir);
                    Files.Add(cpmFile);
                }
                if (streamType == Stream.Data) {
                    fileStream = cpmFile.DataStream;
                    cpmFile.IsReadonly = isReadonly;
                } else {
                    return informator.Set(StatusCode.FileSystemFormatError, "Illegal stream code: '" + AttributeHelpers.GetExternalName(streamType) + "'");
                }
                // Only a file found in the loop above can already have a data stream; a file just
                // created has none and passes.
                if (GenericHelpers.IsNotNull(fileStream)) {
                    return informator.Set(StatusCode.FileSystemDuplicate, "Duplicate filename/stream " + fileName + fileExt + " " + AttributeHelpers.GetExternalName(streamType));
                }
                fileStream = new BFixedBlocksSizeStream() { Type = streamType };
                if (streamType == Stream.Data) {
                    cpmFile.DataStream = fileStream;
                    cpmFile.DataStream.IsValid = true;
                }
                // The stream holds exactly data.Length bytes; Render later writes it from the
                // start block that RenderDirectoryEntry sets.
                fileStream.Data = new FixedSizeBlocksImage((long)data.Length);
                fileStream.Data.Bytes.Put(0, data);
            }
            return StatusCode.OK;
        }

        /// <summary>
        /// Accepts only files in the root, a meta directory or lost-and-found; a file in any other
        /// directory gives FileSystemNotSupportedFeature. Meta files replace the boot block or
        /// monitor stream after a length check, and other files are added by 8.3 name with their
        /// streams.
        /// </summary>
        public override StatusCode Put(BFile file) {
            // A file whose only directory is the meta or lost-and-found one; a file in several
            // directories counts as root if any of them is meta, lost-and-found or unnamed.
            bool isMetaOrLost = file.Directories.Count == 1 && (file.Directories[0].IsMetaDirectory || file.Directories[0].IsLostAndFoundDirectory);
            bool isRoot = false;
            if (!isMetaOrLost) {
                for (int i = 0; !isRoot && i < file.Directories.Count; i++) {
                    BDirectory dir = file.Directories[i];
                    isRoot = dir.IsMetaDirectory || dir.IsLostAndFoundDirectory || StringHelpers.IsNullOrEmpty(dir.DirectoryName);
                }
            }
            if (isMetaOrLost | isRoot) {
                // A file whose only directory is lost-and-found takes this branch, but nothing is
                // stored and OK is returned.
                if (isMetaOrLost) {
                    if (file.Directories[0].IsMetaDirectory) {
                        MetaFile metaFile = file as MetaFile;
                        if (metaFile == null) {
                            throw new InvalidDataException(file.FullName ?? string.Empty);
                        }
                        // The meta type's value is its slot in MyMetaFiles; a value past the end
                        // throws.
                        int metaIdx = (int)metaFile.Type;
                        if (metaIdx >= MyMetaFiles.Length) {
                            throw new InvalidDataException(string.Format("{0} - '{1}'", file.FullName, metaFile.Type));
                        }
                        MyMetaFiles[metaIdx] = metaFile;
                        if (metaFile.Type == MetaFileTypes.BootBlock) {
                            if (GenericHelpers.IsNotNull(metaFile.FixedDataStream) && metaFile.FixedDataStream.Data.Length != CPM_BLOCKSIZE) {
                                return informator.Set(StatusCode.FileSystemFormatError, string.Format("Boot block not {0} bytes", CPM_BLOCKSIZE));
                            }
                            if (GenericHelpers.IsNotNull(metaFile.FixedDataStream)) {
                                bootBlock = metaFile.FixedDataStream;
                            }
                        } else if (metaFile.Type == MetaFileTypes.Monitor) {
                            // Unlike Put from a host file, the monitor stream here must be exactly
                            // MonitorMaxSize bytes, not at most that size.
                            if (GenericHelpers.IsNotNull(metaFile.FixedDataStream) && metaFile.FixedDataStream.Data.Length != MonitorMaxSize) {
                                return informator.Set(StatusCode.FileSystemFormatError, string.Format("Monitor block too big, has {0} bytes, must {1}", metaFile.FixedDataStream.Data.Length, MonitorMaxSize));
                            }
                            if (GenericHelpers.IsNotNull(metaFile.FixedDataStream)) {
                                systemArea = metaFile.FixedDataStream;
                            }
                        }
                    }
                } else {
                    string fullName = file.FullName;
                    WDateTime creationDate = file.CreationDateTime;
                    Stream streamType = Stream.Data;
                    byte[] data = null;
                    // The Data stream is read first only to test whether the file fits; a file
                    // without one skips this test.
                    BFileStream dataStream = file.GetStream(Stream.Data);
                    if (GenericHelpers.IsNotNull(dataStream)) {
                        data = dataStream.Data.ToArray();
                    }
                    if (GenericHelpers.IsNotNull(dataStream) && CalcBlockUsage(data.Length) != StatusCode.OK) {
                        // An empty file needs no block, only a directory entry.
                        return informator.Set(StatusCode.FileSystemOverflow, data.Length == 0 ? string.Format("Directory full, no entry for file \"{0}\"", fullName) : string.Format("Disk full, file \"{0}\" with {1} bytes too large", fullName, data.Length));
                    }
                    string fileName, fileExt;
                    Utils.FileNameFromHost(fullName, 8, 3, out fileName, out fileExt);
                    CPMFile cpmFile = null;
                    for (int i = 0; i < Files.Count; i++) {
                        CPMFile existing = Files[i];
                        if (StringHelpers.IsCIEQ(fileName, existing.Name) && StringHelpers.IsCIEQ(fileExt, existing.Extension)) {
                            cpmFile = existing;
                            break;
                        }
                    }
                    if (GenericHelpers.IsNull(cpmFile)) {
                        CPMFilesDirectory dir = MFD;
                        // Version, flags and DoubleCount come from the source file, but
                        // IsPermanent is set to true below whatever the source holds.
                        cpmFile = new CPMFile(this) { Name = fileName, Extension = fileExt, Version = file.Version, CreationDateTime = creationDate, IsPermanent = file.IsPermanent, IsReadonly = file.IsReadonly, DoubleCount = file.DoubleCount };
                        if (cpmFile.CreationDateTime.Date.Year < 1972) {
                            cpmFile.CreationDateTime.Date.Year = 1972;
                        } else if (cpmFile.CreationDateTime.Date.Year > 2099) {
                            cpmFile.CreationDateTime.Date.Year = 2099;
                        }
                        cpmFile.CreationDateTime.Time.Hour = creationDate.Time.Hour;
                        cpmFile.CreationDateTime.Time.Minute = creationDate.Time.Minute;
                        cpmFile.CreationDateTime.Time.Second = creationDate.Time.Second;
                        cpmFile.IsPermanent = true;
                        dir.Files.Add(cpmFile);
                        cpmFile.Directories.Add(dir);
                        Files.Add(cpmFile);
                    }
                    // Each stream is tested for fit again. A stream type other than Data returns
                    // FileSystemFormatError, and a Data stream on a file that already has one
                    // returns FileSystemDuplicate.
                    foreach (BFileStream srcStream in file.Streams) {
                        streamType = srcStream.Type;
                        data = srcStream.Data.ToArray();
                        if (CalcBlockUsage(data.Length) != StatusCode.OK) {
                            return informator.Set(StatusCode.FileSystemOverflow, string.Format("Disk full, file \"{0}\" with {1} bytes too large", fullName, data.Length));
                        }
                        BFixedBlocksSizeStream fileStream;
                        if (streamType == Stream.Data) {
                            fileStream = cpmFile.DataStream;
                        } else {
                            return informator.Set(StatusCode.FileSystemFormatError, "Illegal stream code: '" + AttributeHelpers.GetExternalName(streamType) + "'");
                        }
                        if (GenericHelpers.IsNotNull(fileStream)) {
                            return informator.Set(StatusCode.FileSystemDuplicate, "Duplicate filename/stream " + fileName + fileExt + " " + AttributeHelpers.GetExternalName(streamType));
                        }
                        fileStream = new BFixedBlocksSizeStream() { Type = streamType };
                        if (streamType == Stream.Data) {
                            cpmFile.DataStream = fileStream;
                            cpmFile.DataStream.IsValid = true;
                        }
                        fileStream.Data = new FixedSizeBlocksImage((long)data.Length);
                        fileStream.Data.Bytes.Put(0, data);
                    }
                }
            } else {
                // Reported twice: once as an error message and once as the returned status.
                informator.Error("CPMFileSystem does not support directories " + file.FullName, null);
                return informator.Set(StatusCode.FileSystemNotSupportedFeature, "CPMFileSystem does not support directories " + file.FullName);
            }
            return StatusCode.OK;
        }

        /// <summary>
        /// Reorders Files by the OrderInfo meta file, which Put may have replaced.
        /// </summary>
        public override void SortFiles() {
            FileSort.SortFiles<CPMFile>(MyMetaFiles[(int)MetaFileTypes.OrderInfo], Files);
        }

        /// <summary>
        /// Writes everything from scratch. The image is zeroed, so any area not written below, such
        /// as a system area without data or unused clusters, ends up zero. RenderDirectory must
        /// come before RenderFileData because it assigns the clusters and sets each data stream's
        /// BlkNum.
        /// </summary>
        public override StatusCode Render() {
            SortFiles();
            MyImage.Bytes.Set((byte)0);
            if (Layout() != StatusCode.OK) {
                return informator.ErrorCode;
            }
            // The empty noBootBlock gets the same start block, so whichever of the two is written
            // lands in the same place.
            bootBlock.BlkNum = fsInfo.BootBlockFrom;
            noBootBlock.BlkNum = fsInfo.BootBlockFrom;
            systemArea.BlkNum = fsInfo.SystemAreaFrom;
            if (GenericHelpers.IsNotNull(bootBlock.Data)) {
                Render(bootBlock);
            } else {
                Render(noBootBlock);
            }
            if (GenericHelpers.IsNotNull(systemArea.Data)) {
                Render(systemArea);
            }
            if (RenderDirectory() != StatusCode.OK) {
                return informator.ErrorCode;
            }
            RenderFileData();
            Patch();
            return StatusCode.OK;
        }

        /// <summary>
        /// This format has nothing to patch; the call returns OK without work.
        /// </summary>
        public override StatusCode Patch() {
            return StatusCode.OK;
        }

        public override StatusCode UnPatch() {
            return StatusCode.OK;
        }

        public override void DiagDir(TextWriter stream) {
            Dir(stream);
        }

        /// <summary>
        /// Prints one line per file, then the totals; the note in parentheses shows the directory's
        /// own figure only when it differs from the one counted from the data.
        /// </summary>
        public override void Dir(TextWriter stream) {
            string note;
            for (int i = 0; i < Files.Count; i++) {
                stream.WriteLine(DirectoryEntryAsText(Files[i]));
            }
            note = usedFileBlocks != fsUsedFileBlocks ? string.Format(" (FS specified {0} blocks)", fsUsedFileBlocks) : string.Empty;
            stream.WriteLine(string.Format(" {0} files, {1} blocks{2}", Files.Count, usedFileBlocks, note));
            note = freeBlocks != fsFreeBlocks ? string.Format(" (FS specified {0} free blocks)", fsFreeBlocks) : string.Empty;
            stream.WriteLine(string.Format(" {0} Free blocks{1}", freeBlocks, note));
            stream.WriteLine();
        }

        /// <summary>
        /// The extension is expected to carry its leading dot, as ParseDirectory stores it. Name
        /// "README" with extension ".TXT" gives "README.TXT", with extension "." it gives "README",
        /// and an empty name becomes "_". A non-empty stream name is appended as given.
        /// </summary>
        public override string ToHostFileName(BFile file, string streamName) {
            string result;
            string name = Utils.CheckSpecialNames(file.Name.TrimEnd());
            string ext = Utils.CheckSpecialNames(file.Extension.TrimEnd());
            if (name.Length == 0) {
                name = "_";
            }
            result = name;
            // An empty type leaves only the dot, which is not put on the host name.
            if (StringHelpers.IsNotNullOrEmpty(ext) && ext != ".") {
                result += ext;
            }
            if (StringHelpers.IsNotNullOrEmpty(streamName)) {
                result += streamName;
            }
            return result;
        }

        public override string FromHostFileName(string hostFileName, out string fileName, out string fileExtension) {
            return Utils.FileNameFromHost(hostFileName, 8, 3, out fileName, out fileExtension);
        }

        public override string[] FileOrder() {
            return CPMFileOrder;
        }
        #endregion

        #region Private
        /// <summary>
        /// Half-open block range [from, to) of a cluster, counted from block SystemAreaSize + 1.
        /// Example: SystemAreaSize 52 and 8 blocks per cluster put cluster 2 at blocks 69 to 76,
        /// returned as (69, 77).
        /// </summary>
        private (long, long) GetBlockNumsForCluster(ushort clusterNum) {
            long from = fsInfo.SystemAreaSize + 1 + clusterNum * fsInfo.ClusterLengthInBlocks;
            long to = fsInfo.SystemAreaSize + 1 + (clusterNum + 1) * fsInfo.ClusterLengthInBlocks;
            return (from, to);
        }

        /// <summary>
        /// Image slice holding one cluster's blocks.
        /// </summary>
        private FixedSizeBlocksImage GetCluster(ushort clusterNum) {
            var blocks = GetBlockNumsForCluster(clusterNum);
            long from = blocks.Item1;
            long to = blocks.Item2;
            return MyImage[new MyRange((MyIndex)from, (MyIndex)to)];
        }

        /// <summary>
        /// Image slice from the first block of fromClusterNum to the end of toClusterNum, with both
        /// clusters included.
        /// </summary>
        private FixedSizeBlocksImage GetClusters(ushort fromClusterNum, ushort toClusterNum) {
            long from = GetBlockNumsForCluster(fromClusterNum).Item1;
            long to = GetBlockNumsForCluster(toClusterNum).Item2;
            return MyImage[new MyRange((MyIndex)from, (MyIndex)to)];
        }

        /// <summary>
        /// Slices blkCount blocks from start; the end of the range is exclusive.
        /// </summary>
        private void Parse(BFixedBlocksSizeStream stream, ushort start, ushort blkCount = 1) {
            stream.Data = MyImage[new MyRange((MyIndex)(long)start, (MyIndex)(long)(start + blkCount))];
        }

        private void Parse(BFixedBlocksSizeStream stream, ushort start, ushort byteOffset, ushort blkCount) {
            stream.Data = new FixedSizeBlocksImage(MyImage.BlkGetBlocks(start, byteOffset, blkCount));
        }

        private static void Parse(BFixedBlocksSizeStream stream, byte[] data) {
            stream.Data = new FixedSizeBlocksImage(data);
        }

        /// <summary>
        /// Writes the stream's bytes into the image from its block BlkNum on. The device applies
        /// the skew when the image is saved.
        /// </summary>
        private void Render(BFixedBlocksSizeStream stream) {
            // A stream with no data or zero length writes nothing, so after Render's clear its
            // area stays zero.
            if (GenericHelpers.IsNotNull(stream.Data) && stream.Data.Length > 0) {
                MyImage.BlkPutBytes(stream.BlkNum, 0, stream.Data.ToArray());
            }
        }

        /// <summary>
        /// Clears the stream's IsChanged flag and ignores a null stream.
        /// </summary>
        private void MarkFilestreamAsChanged(BFixedBlocksSizeStream stream) {
            if (GenericHelpers.IsNull(stream)) {
                return;
            }
            stream.IsChanged = false;
        }

        /// <summary>
        /// Runs only when a changed-blocks map was given. It clears the change flags of the boot,
        /// system and file data streams and of each file, and takes isStructChanged from bit 1 of
        /// ChangedData.
        /// </summary>
        private void MarkFilestreamsAsChanged() {
            if (GenericHelpers.IsNull(ChangedData)) {
                return;
            }
            MarkFilestreamAsChanged(bootBlock);
            MarkFilestreamAsChanged(systemArea);
            isStructChanged = ChangedData.Get(1);
            for (int i = 0; i < Files.Count; i++) {
                CPMFile file = Files[i];
                MarkFilestreamAsChanged(file.DataStream);
                file.IsChanged = false;
                if (GenericHelpers.IsNotNull(file.DataStream)) {
                    file.IsChanged |= file.DataStream.IsChanged;
                }
            }
        }

        /// <summary>
        /// Counts the allocation blocks and directory entries the files' data streams need.
        /// When testDataSize is zero or above, a file of that size is added to the count and the
        /// result says whether both still fit (an empty file still takes an entry). Only a call
        /// with -1 updates usedFileBlocks and freeBlocks.
        /// </summary>
        private StatusCode CalcBlockUsage(int testDataSize) {
            // Example: files of 3072 and 0 bytes with 1024-byte clusters give used 3 and entries
            // 2, because the empty file still takes one entry.
            ushort used = 0;
            ushort total;
            int entries = 0;
            for (int i = 0; i < Files.Count; i++) {
                CPMFile file = Files[i];
                if (GenericHelpers.IsNotNull(file.DataStream)) {
                    used = (ushort)(used + NeededClusters(file.DataStream.Data.Length));
                    entries += NeededExtents(file.DataStream.Data.Length);
                }
            }
            if (testDataSize >= 0) {
                used = (ushort)(used + NeededClusters(testDataSize));
                entries += NeededExtents(testDataSize);
            }
            // Clusters after the directory, the limit for file data.
            total = (ushort)FileClustersCount;
            if (testDataSize >= 0) {
                // In test mode the result is overflow if either clusters or entries would exceed
                // the space, and the counters are left untouched.
                return used > total || entries > DirectoryEntriesCount ? StatusCode.FileSystemOverflow : StatusCode.OK;
            }
            usedFileBlocks = used;
            // Clamped at zero: 241 file clusters with 250 in use give 0 free.
            freeBlocks = (ushort)Math.Max(0, total - usedFileBlocks);
            return StatusCode.OK;
        }

        /// <summary>
        /// Allocation blocks for a file of byteCount bytes.
        /// </summary>
        private int NeededClusters(long byteCount) {
            // A cluster is ClusterLengthInBlocks records of 128 bytes, so 8 blocks make 1024 bytes
            // per cluster.
            return (int)FixedSizeBlocksImage.NeededBlocks(byteCount, fsInfo.ClusterLengthInBlocks * CPM_BLOCKSIZE);
        }

        /// <summary>
        /// Directory entries for a file of byteCount bytes: one per 128 records, at least one.
        /// </summary>
        private int NeededExtents(long byteCount) {
            // One extent covers 128 * 128 = 16384 bytes; Math.Max keeps an empty file at one
            // entry.
            return Math.Max(1, (int)FixedSizeBlocksImage.NeededBlocks(byteCount, RecordsPerExtent * CPM_BLOCKSIZE));
        }

        /// <summary>
        /// Returns the first file whose name and extension match case-insensitively, or null.
        /// </summary>
        private CPMFile Find(string filnam, string ext) {
            CPMFile result = null;
            for (int i = 0; i < Files.Count; i++) {
                CPMFile file = Files[i];
                if (StringHelpers.IsCIEQ(file.Name, filnam) && StringHelpers.IsCIEQ(file.Extension, ext)) {
                    result = file;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Counts the files whose name and extension match case-insensitively and whose IsPermanent
        /// equals isPermanent.
        /// </summary>
        private uint FindDoublesCount(string filnam, string ext, bool isPermanent) {
            uint count = 0;
            for (int i = 0; i < Files.Count; i++) {
                CPMFile file = Files[i];
                if (StringHelpers.IsCIEQ(file.Name, filnam) && StringHelpers.IsCIEQ(file.Extension, ext) && file.IsPermanent == isPermanent) {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Rebuilds Files from the directory clusters. Extent 0 entries create files and later
        /// extents add records and cluster pointers to them. It then takes the directory's own used
        /// and free cluster counts and tags each file's blocks in the block map. A later extent
        /// without its extent 0 throws SystemException instead of returning an error status.
        /// </summary>
        private StatusCode ParseDirectory() {
            CPMFilesDirectory dir = MFD;
            usedFileBlocks = 0;
            fsUsedFileBlocks = 0;
            freeBlocks = 0;
            fsFreeBlocks = 0;
            long dirFrom = GetBlockNumsForCluster(fsInfo.DirectoryClusterStart).Item1;
            long dirTo = GetBlockNumsForCluster(fsInfo.DirectoryClusterEnd).Item2;
            // The whole directory is read from one image slice; the entry offsets below are byte
            // offsets into it.
            SmartArray<byte> dirBytes = GetClusters(fsInfo.DirectoryClusterStart, fsInfo.DirectoryClusterEnd).Bytes;
            for (long blk = dirFrom; blk < dirTo; blk++) {
                BlockDesc.Set(blk, "$Directory", "", 0);
            }
            // Walks the directory one entry at a time, each entry being DirectoryEntryLength bytes
            // long. Only entries whose first byte is 0 are read; all other entries are passed
            // over. The entries are taken in extent order (directory order within one extent
            // number), so that each file's extent 0 comes first and its clusters are joined in
            // extent order.
            List<long> entries = new List<long>();
            for (long entryPos = 0; entryPos < dirBytes.Length; entryPos += fsInfo.DirectoryEntryLength) {
                entries.Add(entryPos);
            }
            // Sorted by extent number, ties broken by position. Extent 1 of a file at offset 0 and
            // its extent 0 at offset 32 are taken in the order 32, then 0.
            entries.Sort((a, b) => ExtentNumber(dirBytes, a) != ExtentNumber(dirBytes, b) ? ExtentNumber(dirBytes, a).CompareTo(ExtentNumber(dirBytes, b)) : a.CompareTo(b));
            foreach (long pos in entries) {
                if (dirBytes[pos] == 0) {
                    string name = EntryText(dirBytes, pos + 1, 8);
                    // The type keeps a leading dot, so a blank type becomes "."; ToHostFileName
                    // drops that lone dot.
                    string ext = "." + EntryText(dirBytes, pos + 9, 3);
                    // Bytes 12 and 14 give the extent number. Extent 0 starts a new file; any
                    // later extent is added to the file already read under the same name.
                    int extent = ExtentNumber(dirBytes, pos);
                    CPMFile file = null;
                    // A later extent whose file has no extent 0 at all finds nothing below, and
                    // parsing throws.
                    if (extent == 0) {
                        // The high bit of the first type byte marks a read-only file.
                        file = new CPMFile(this) { Name = name, Extension = ext, IsPermanent = true, IsReadonly = (dirBytes[pos + 9] & 0x80) != 0 };
                    } else {
                        // Matches the first file already read under this name, so when two extent
                        // 0 entries share a name, later extents all go to the first.
                        for (int i = 0; i < Files.Count; i++) {
                            if (StringHelpers.IsCIEQ(Files[i].Name, name) && StringHelpers.IsCIEQ(Files[i].Extension, ext)) {
                                file = Files[i];
                                break;
                            }
                        }
                    }
                    if (GenericHelpers.IsNull(file)) {
                        throw new SystemException("File '" + name + ext + "' has extension header, but not found in directory");
                    }
                    // Byte 15 is this extent's record count, summed across extents: 128 + 72 gives
                    // 200 records, or 25600 bytes.
                    file.SectorsCount += dirBytes[pos + 15];
                    for (long c = 0; c < ClustersPerEntry; c++) {
                        // A zero pointer is an empty slot and is skipped, so cluster number 0
                        // never becomes file data.
                        if (dirBytes[pos + 16 + c] != 0) {
                            file.Clusters.Add((ushort)dirBytes[pos + 16 + c]);
                        }
                    }
                    // Length counts whole records, so it is always a multiple of 128 bytes.
                    file.Length = file.SectorsCount * CPM_BLOCKSIZE;
                    if (extent == 0) {
                        // Only extent 0 registers the file, after its own records and pointers
                        // have been added.
                        BFileSystem.CheckDoubles(dir, file);
                        dir.Files.Add(file);
                        file.Directories.Add(dir);
                        Files.Add(file);
                    }
                }
            }
            // The directory's own count: every allocation pointer of the files.
            for (int i = 0; i < Files.Count; i++) {
                fsUsedFileBlocks = (ushort)(fsUsedFileBlocks + Files[i].Clusters.Count);
            }
            fsFreeBlocks = (ushort)Math.Max(0, FileClustersCount - fsUsedFileBlocks);
            // Tags only as many blocks as the file has records, so the unused tail of its last
            // cluster stays untagged.
            for (int i = 0; i < Files.Count; i++) {
                CPMFile file = Files[i];
                int sectorsLeft = file.SectorsCount;
                for (int c = 0; c < file.Clusters.Count; c++) {
                    var blocks = GetBlockNumsForCluster(file.Clusters[c]);
                    for (long blk = blocks.Item1; blk < blocks.Item2; blk++) {
                        if (sectorsLeft == 0) {
                            break;
                        }
                        BlockDesc.Set(blk, file.FullName ?? "", "", 0);
                        sectorsLeft--;
                    }
                    if (sectorsLeft == 0) {
                        break;
                    }
                }
            }
            return StatusCode.OK;
        }

        /// <summary>
        /// Extent number of a directory entry: EX (byte 12, 5 bits) plus 32 times S2 (byte 14).
        /// </summary>
        private static int ExtentNumber(SmartArray<byte> dirBytes, long pos) {
            // Example: byte 12 = 3 and byte 14 = 1 give extent 35; bits 5 to 7 of byte 12 are
            // masked off.
            return dirBytes[pos + 14] * 32 + (dirBytes[pos + 12] & 0x1F);
        }

        /// <summary>
        /// Name or type text of a directory entry, without the attribute bit 7 of each character
        /// and without trailing spaces.
        /// </summary>
        private static string EntryText(SmartArray<byte> dirBytes, long from, int count) {
            // KOI8-R uses one byte per character, so count bytes decode to count characters before
            // the trim.
            byte[] text = new byte[count];
            for (int i = 0; i < count; i++) {
                text[i] = (byte)(dirBytes[from + i] & 0x7F);
            }
            return StringHelpers.koi8r.GetString(text).TrimEnd();
        }

        /// <summary>
        /// Copies the file's records block by block from its clusters, in pointer order, into a new
        /// stream of Length bytes. Example: 10 records with 8 blocks per cluster take all 8 blocks
        /// of the first cluster and 2 of the second. IsTruncated is set when records are left over,
        /// and IsGoodFile when at least one record was copied or the file has none.
        /// </summary>
        private void ParseFileData(CPMFile file) {
            BFixedBlocksSizeStream stream = new BFixedBlocksSizeStream();
            file.DataStream = stream;
            stream.Data = new FixedSizeBlocksImage(file.Length);
            stream.Data.SetBlockSize(CPM_BLOCKSIZE, (MakeInterlace)null);
            stream.Data.SetBlockSize(CPM_BLOCKSIZE);
            int sectorsLeft = file.SectorsCount;
            long dstBlk = 0;
            for (int c = 0; c < file.Clusters.Count; c++) {
                var blocks = GetBlockNumsForCluster(file.Clusters[c]);
                for (long blk = blocks.Item1; blk < blocks.Item2; blk++) {
                    // Stops in the middle of a cluster once the record count runs out, so the rest
                    // of the last cluster is not copied.
                    // Blocks past the end of the disk, or whose sector (through the skew) lies past
                    // the image's end, read as missing and leave the file truncated.
                    if (sectorsLeft == 0 || blk >= BlocksCount || MyImage.InterlaceOffset(blk * CPM_BLOCKSIZE) >= MyImage.UsableLength) {
                        break;
                    }
                    // Each image block becomes record dstBlk of the stream, in order.
                    stream.Data.BlkPutBytes(dstBlk, 0, MyImage.BlkGetBlocks(blk, 1));
                    dstBlk++;
                    sectorsLeft--;
                }
                if (sectorsLeft == 0) {
                    break;
                }
            }
            file.IsTruncated = sectorsLeft > 0;
            file.IsGoodFile = sectorsLeft < file.SectorsCount || file.SectorsCount == 0;
            stream.IsValid = true;
        }

        /// <summary>
        /// Writes one line "File[i]=name" per file, with comma-joined flags (deleted, truncated,
        /// fully truncated) and a blank line after each.
        /// </summary>
        private void RenderMetaInfo(MetaFile outFile) {
            List<string> lines = new List<string>(Files.Count);
            for (int i = 0; i < Files.Count; i++) {
                CPMFile file = Files[i];
                string flags = file.IsPermanent ? string.Empty : ",deleted";
                flags += file.IsTruncated ? ",truncated" : string.Empty;
                flags += file.IsGoodFile ? string.Empty : ",fully truncated";
                lines.Add(string.Format("File[{0}]={1}{2}", i, file.FileName, flags));
                lines.Add(string.Empty);
            }
            outFile.TextStream = new BTextStream() { Type = Stream.Text };
            outFile.TextStream.Data.Add(lines);
            outFile.TextStream.IsChanged = isStructChanged;
            outFile.TextStream.IsValid = true;
        }

        /// <summary>
        /// Lists the file names, one per line, in the current order of Files.
        /// </summary>
        private void RenderOrderInfo(MetaFile outFile) {
            List<string> lines = new List<string>(Files.Count);
            for (int i = 0; i < Files.Count; i++) {
                CPMFile file = Files[i];
                lines.Add(file.FileName ?? "");
            }
            outFile.TextStream = new BTextStream() { Type = Stream.Text };
            outFile.TextStream.Data.Add(lines);
            outFile.TextStream.IsChanged = isStructChanged;
            outFile.TextStream.IsValid = true;
        }

        /// <summary>
        /// Human-readable summary: a commented header, then a line per file with its index padded
        /// to the width of the file count (width 2 for 10 to 99 files). Files without a stream get
        /// " No data.", and the block map with bad blocks comes last.
        /// </summary>
        private void RenderVolumeInfo(MetaFile outFile) {
            List<string> lines = new List<string>(Files.Count);
            lines.Add("# " + outFile.FileName + " - info about CP/M volume on " + deviceInfo.DeviceName + " device.");
            lines.Add("# Produced by CPMFileSystem");
            lines.Add(string.Empty);
            int numLen = StringHelpers.NumLen(Files.Count);
            for (int i = 0; i < Files.Count; i++) {
                CPMFile file = Files[i];
                lines.Add(string.Empty);
                string flags = file.IsPermanent ? string.Empty : ", deleted";
                flags += file.IsTruncated ? ", truncated" : string.Empty;
                flags += file.IsGoodFile ? string.Empty : ", fully truncated";
                lines.Add("# File " + i.ToString().PadLeft(numLen) + " \"" + file.FileName + "\"" + flags + ".");
                if (!GenericHelpers.IsNotNull(file.DataStream)) {
                    lines.Add(" No data.");
                }
            }
            lines.Add(string.Empty);
            lines.Add(string.Empty);
            BlockDesc.Render(lines, BadBlocks);
            outFile.TextStream = new BTextStream() { Type = Stream.Text };
            outFile.TextStream.Data.Add(lines);
            outFile.TextStream.IsChanged = isStructChanged;
            outFile.TextStream.IsValid = true;
        }

        /// <summary>
        /// Rejects a boot block of any non-zero length other than 128 bytes, then refreshes
        /// usedFileBlocks and freeBlocks for RenderDirectory.
        /// </summary>
        private StatusCode Layout() {
            if (GenericHelpers.IsNotNull(bootBlock.Data) && bootBlock.Data.Length > 0 && bootBlock.Data.Length != CPM_BLOCKSIZE) {
                return informator.Set(StatusCode.FileSystemFormatError, string.Format("bootblock has illegal size of {0} bytes.", bootBlock.Data.Length));
            }
            if (CalcBlockUsage(-1) != StatusCode.OK) {
                return informator.ErrorCode;
            }
            return StatusCode.OK;
        }

        /// <summary>
        /// Gives the file the next free allocation blocks and writes its directory entries, one
        /// per extent of up to 16 blocks. A null file marks every entry left as free (0xE5).
        /// </summary>
        private StatusCode RenderDirectoryEntry(CPMFile f) {
            // Entries are written at byte offsets from the first directory block, one
            // DirectoryEntryLength apart.
            long dirBlk = GetBlockNumsForCluster(fsInfo.DirectoryClusterStart).Item1;
            byte[] entry = new byte[fsInfo.DirectoryEntryLength];
            if (GenericHelpers.IsNull(f)) {
                for (int i = 0; i < entry.Length; i++) {
                    entry[i] = 0xE5;
                }
                // Continues from the last written slot up to DirectoryEntriesCount, so this must
                // run after all files are written.
                for (; renderDirectoryEntryNum < DirectoryEntriesCount; renderDirectoryEntryNum++) {
                    MyImage.BlkPutBytes(dirBlk, (long)renderDirectoryEntryNum * entry.Length, entry);
                }
                return StatusCode.OK;
            }
            long length = GenericHelpers.IsNotNull(f.DataStream) ? f.DataStream.Data.Length : 0;
            int clusters = NeededClusters(length);
            int extents = NeededExtents(length);
            // The cursor counts from cluster 0 with the directory included, so the limit is
            // ClustersCount rather than FileClustersCount.
            if (renderFreeSpaceBlockNum + clusters > ClustersCount) {
                return informator.Set(StatusCode.FileSystemOverflow, string.Format("Disk full, file \"{0}\" with {1} bytes too large", f.FileName, length));
            }
            if (renderDirectoryEntryNum + extents > DirectoryEntriesCount) {
                return informator.Set(StatusCode.FileSystemOverflow, string.Format("Directory full, no entry for file \"{0}\"", f.FileName));
            }
            // Example: a 3072-byte file with 1024-byte clusters needs 24 records, 3 clusters and 1
            // extent. With the cursor at 2 it gets clusters 2, 3 and 4, and the cursor moves to 5.
            f.SectorsCount = (int)FixedSizeBlocksImage.NeededBlocks(length, CPM_BLOCKSIZE);
            f.Clusters.Clear();
            for (int c = 0; c < clusters; c++) {
                f.Clusters.Add((ushort)(renderFreeSpaceBlockNum + c));
            }
            if (clusters > 0) {
                // The clusters are consecutive, so the data is written in one piece.
                f.DataStream.BlkNum = GetBlockNumsForCluster(renderFreeSpaceBlockNum).Item1;
            }
            renderFreeSpaceBlockNum = (ushort)(renderFreeSpaceBlockNum + clusters);
            // 8.3 upper-case name and type, padded with spaces; user 0.
            string name = f.Name.ToUpperInvariant().PadRight(8).Substring(0, 8);
            // Names longer than 8 characters and types longer than 3 are cut, and the type's dot
            // is removed.
            string ext = f.Extension.TrimStart('.').ToUpperInvariant().PadRight(3).Substring(0, 3);
            // KOI8-R gives one byte per character, so text is exactly the 11 bytes copied into
            // bytes 1 to 11; byte 0 stays 0.
            byte[] text = StringHelpers.koi8r.GetBytes(name + ext);
            for (int k = 0; k < extents; k++) {
                Array.Clear(entry, 0, entry.Length);
                Array.Copy(text, 0, entry, 1, 11);
                if (f.IsReadonly) {
                    // The read-only flag is bit 7 of byte 9, the first type character, where
                    // ParseDirectory reads it.
                    entry[9] |= 0x80;
                }
                // k = 33 gives EX 1 and S2 1, which ExtentNumber reads back as 33.
                entry[12] = (byte)(k % 32);
                entry[14] = (byte)(k / 32);
                // Records in this extent: a 200-record file puts 128 in extent 0 and 72 in extent
                // 1.
                entry[15] = (byte)Math.Min(RecordsPerExtent, f.SectorsCount - k * RecordsPerExtent);
                // Extent k takes clusters k*16 to k*16+15: with 20 clusters, extent 1 gets
                // clusters 16 to 19 in bytes 16 to 19. Each pointer is stored in a single byte, as
                // ParseDirectory reads it.
                for (int c = k * ClustersPerEntry; c < clusters && c < (k + 1) * ClustersPerEntry; c++) {
                    entry[16 + c - k * ClustersPerEntry] = (byte)f.Clusters[c];
                }
                MyImage.BlkPutBytes(dirBlk, (long)renderDirectoryEntryNum * entry.Length, entry);
                renderDirectoryEntryNum++;
            }
            // During a render this counts the clusters actually handed out.
            fsUsedFileBlocks = (ushort)(fsUsedFileBlocks + clusters);
            return StatusCode.OK;
        }

        /// <summary>
        /// Lays out Files in their current order, each in consecutive clusters from the first
        /// cluster after the directory, then marks the remaining slots free. It stops at the first
        /// file that does not fit and returns the informator's error; files already laid out keep
        /// their entries.
        /// </summary>
        private StatusCode RenderDirectory() {
            fsUsedFileBlocks = 0;
            fsFreeBlocks = 0;
            // Files start in the first cluster after the directory.
            fileSpaceBlockNum = (ushort)(fsInfo.DirectoryClusterEnd + 1);
            renderFreeSpaceBlockNum = fileSpaceBlockNum;
            renderDirectoryEntryNum = 0;
            for (int i = 0; i < Files.Count; i++) {
                CPMFile file = Files[i];
                if (RenderDirectoryEntry(file) != StatusCode.OK) {
                    return informator.ErrorCode;
                }
            }
            RenderDirectoryEntry(null);
            // The free count comes from the CalcBlockUsage(-1) that Layout ran.
            fsFreeBlocks = freeBlocks;
            return StatusCode.OK;
        }

        /// <summary>
        /// Only permanent files with a data stream are written, each at the BlkNum that
        /// RenderDirectoryEntry gave it.
        /// </summary>
        private void RenderFileData() {
            for (int i = 0; i < Files.Count; i++) {
                CPMFile file = Files[i];
                if (file.IsPermanent && GenericHelpers.IsNotNull(file.DataStream)) {
                    Render(file.DataStream);
                }
            }
        }

        private StatusCode PatchDDSYS(string filnam, string ext, ushort blockcount) {
            return StatusCode.OK;
        }

        /// <summary>
        /// Name padded to 8 columns, extension with its dot to 4, and the record count
        /// right-aligned in 6.
        /// </summary>
        private static string DirectoryEntryAsText(CPMFile file) {
            return string.Format("{0,-8}{1,-4}{2,6:D}", file.Name, file.Extension, file.SectorsCount);
        }
        #endregion
	}
}
