/*
 * Reads and writes an RT-11 volume held in a block image. Parse resets all state with Init, reads
 * the boot block, home block and monitor blocks, then follows the chain of directory segments to
 * build the file list, a block map and diagnostic lines. Put adds host files or meta files (boot
 * block, monitor, volume info) to that list. Render sorts the list, lets Layout give each file
 * consecutive blocks after the directory, clears the volume, then writes the boot block, home
 * block, monitor, directory segments and file data. The fields hold the state these steps share,
 * so Layout must run before the directory and data are written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Support.Std;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.SupportLibs;
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Types;
using Ru.RenleRen.DEC.Common.PDP11;
using Ru.RenleRen.DEC.OS.PDP11.RT11;
using Ru.RenleRen.DEC.OS.PDP11.RT11.SYSTEM;
using Stream = Ru.RenleRen.Common.FS.Stream;
using WindowsFSUtils = Ru.RenleRen.Windows.WindowsFSUtils.Utils;

namespace Ru.RenleRen.DEC.FS.PDP11
{
    /// <summary>
    /// RT-11 random-access volume: boot block, home block, monitor blocks 2-5, a chain of
    /// two-block directory segments and contiguous files after them.
    /// </summary>
    public class RT11FileSystem : ImageBasedFileSystem
    {
        #region Header
        /// <summary>
        /// Upper bound on the directory segments in a chain; Init clamps to it, ParseDirectory
        /// rejects counts above it, and it sizes the array that detects segment loops.
        /// </summary>
        public const int MaxDirectorySegmentCount = 31;
        /// <summary>
        /// Limit on the extra bytes per entry read from the first segment header; ParseDirectory
        /// also requires the count to be even, and a rendered directory always uses 0.
        /// </summary>
        public const int MaxDirectoryExtensionBytesCount = 238;

        /// <summary>
        /// The monitor meta file must fit blocks 2 through 5, the four blocks after the home block;
        /// Put and Layout reject anything longer.
        /// </summary>
        const int MonitorMaxSize = 4 * RT11Definitions.RT11BlockSize;
        /// <summary>
        /// Each directory segment spans two blocks, so segment n starts at the first directory
        /// block plus 2*(n-1).
        /// </summary>
        const int SegmentSize = 2 * RT11Definitions.RT11BlockSize;
        /// <summary>
        /// Five header words: total segments, next segment, highest segment in use, extra bytes per
        /// entry, and the start block of the segment's first entry.
        /// </summary>
        const int SegmentHeaderSize = 10;
        /// <summary>
        /// Seven words per entry: status, two name words, type word, length, job/channel and date,
        /// followed on a parsed volume by the header's extra bytes.
        /// </summary>
        const int EntrySize = 14;
        /// <summary>
        /// Entries left unused in each rendered segment, so RT-11 can split an empty entry there.
        /// </summary>
        const int SegmentReserveEntries = 2;

        // Status word bits of a directory entry.
        const UInt16 E_PRE = 0x0010;    // 000020 prefix blocks
        const UInt16 E_TENT = 0x0100;   // 000400 tentative
        const UInt16 E_MPTY = 0x0200;   // 001000 empty area
        /// <summary>
        /// ParseDirectory tests PERM before MPTY and TENT, so an entry with several class bits
        /// counts as a file; RenderDirectory writes only PERM, PROT, MPTY and EOS.
        /// </summary>
        const UInt16 E_PERM = 0x0400;   // 002000 permanent
        const UInt16 E_EOS = 0x0800;    // 004000 end of segment
        /// <summary>
        /// READ and PROT only add "protected" to the diagnostic lines; IsReadonly of a parsed file
        /// comes from PROT alone.
        /// </summary>
        const UInt16 E_READ = 0x4000;   // 040000 read only
        const UInt16 E_PROT = 0x8000;   // 100000 protected

        // Byte offsets in the home block (block 1).
        const int HB_CLUSTER = 466;     // 0722
        /// <summary>
        /// ParseHomeBlock reads this to find the directory and falls back to the device default
        /// when it is out of range; RenderHomeBlock always rewrites it.
        /// </summary>
        const int HB_DIRBLK = 468;      // 0724
        const int HB_SYSVER = 470;      // 0726
        /// <summary>
        /// Volume ID, owner and system ID are 12-byte ASCII fields, read with trailing spaces and
        /// NULs trimmed and written padded with spaces.
        /// </summary>
        const int HB_VOLID = 472;       // 0730
        const int HB_OWNER = 484;       // 0744
        const int HB_SYSID = 496;       // 0760
        /// <summary>
        /// Last word of the home block; it holds the 16-bit sum of the 255 words before it.
        /// </summary>
        const int HB_CHKSUM = 510;      // 0776

        /// <summary>
        /// Map of what each block holds ($Directory, file names, $Tentative and so on), filled
        /// during Parse and printed by RenderVolumeInfo.
        /// </summary>
        private BlocksInfo BlockDesc;
        /// <summary>
        /// Device row that fsInfo belongs to; it gives the device block size and the device block
        /// count used by BlocksCount.
        /// </summary>
        private readonly BlockDeviceInfo deviceInfo;
        private readonly RT11FSInfo fsInfo;
        /// <summary>
        /// Set by MarkFilesAsChanged when any directory block is marked changed; copied into
        /// IsChanged of the text meta files.
        /// </summary>
        private bool isStructChanged;
        private bool isBootable;
        /// <summary>
        /// One block built by Init from NoBootCode; Render writes it when no boot block is held,
        /// and Get uses it to treat an identical boot block as empty.
        /// </summary>
        private BFixedBlocksSizeStream noBootBlock;
        /// <summary>
        /// Boot block and monitor as parsed from blocks 0 and 2-5 or as supplied by Put; a null
        /// Data means there is nothing to write.
        /// </summary>
        private BFixedBlocksSizeStream bootBlock;
        private BFixedBlocksSizeStream monitor;
        /// <summary>
        /// Directory start: taken from the home block after Parse, and reset to the device default
        /// by Layout before writing.
        /// </summary>
        private UInt16 firstDirectoryBlockN;
        /// <summary>
        /// Segments allocated to the directory; FirstDataBlockN depends on it, and RenderDirectory
        /// writes it into every segment header.
        /// </summary>
        private UInt16 segmentCount;
        /// <summary>
        /// Segments the chain uses: read from segment 1 on Parse, recomputed by RenderDirectory.
        /// </summary>
        private UInt16 highestSegment;
        private UInt16 extraBytes;
        private string systemVersion;
        private string volumeId;
        private string ownerName;
        private string systemId;
        /// <summary>
        /// Block totals: used and tentative come from the entries; fsFreeBlocks sums the EMPTY
        /// entries as the directory states them, while freeBlocks is what the volume size leaves,
        /// and Dir prints both when they differ.
        /// </summary>
        private long usedFileBlocks;
        private long tentativeBlocks;
        private long freeBlocks;
        private long fsFreeBlocks;
        /// <summary>
        /// The single root directory every file is attached to.
        /// </summary>
        private UserFilesDirectory MFD;
        private List<RT11File> Files;
        /// <summary>
        /// Text of each segment header and entry, filled by ParseDirectory and printed by DiagDir.
        /// </summary>
        private List<string> diagLines;

        /// <summary>
        /// Boot block INIT writes on a volume without a monitor: NOP, HALT, BR back to the HALT.
        /// </summary>
        private static readonly UInt16[] NoBootCode = new UInt16[] { 0x00A0, 0x0000, 0x01FE };

        /// <summary>
        /// Meta files that FileOrder returns: volume info, then boot block, then monitor.
        /// </summary>
        private static readonly string[] RT11FileOrder = new string[] {
            MetaFiles.Get(MetaFileTypes.VolumeInfo).RegExpressionName,
            MetaFiles.Get(MetaFileTypes.BootBlock).RegExpressionName,
            MetaFiles.Get(MetaFileTypes.Monitor).RegExpressionName
        };
        #endregion

        #region Properties
        public override FileSystem FileSystem
        {
            get { return FileSystem.RT11; }
        }
        public override Stream Streams
        {
            get { return Stream.Data; }
        }
        /// <summary>
        /// Counts regular files only; meta files are reached through negative indices in Get.
        /// </summary>
        public override int FilesCount
        {
            get { return Files.Count; }
        }
        public override bool IsWideListingNeeded
        {
            get { return false; }
        }
        /// <summary>
        /// Volume size: the device row's count, or the image's whole blocks when the row gives none
        /// or the image is larger than the device (-size); RT-11 block numbers are 16 bits.
        /// </summary>
        private long BlocksCount
        {
            get
            {
                // Whole blocks in the image; a 256,000-byte image with 512-byte logical blocks
                // gives 500.
                long blocks = MyImage.UsableLength / MyImage.LogicalBlockSize;
                // The device row's count wins only when it is smaller than the image and the image
                // does not exceed the device: a row of 494 with a 500-block image on a device of
                // at least that size gives 494, while an image larger than the device keeps all
                // its blocks.
                if (fsInfo.BlockCount > 0 && fsInfo.BlockCount < blocks && MyImage.UsableLength <= (long)deviceInfo.BlockCount * deviceInfo.BlockSize)
                {
                    blocks = fsInfo.BlockCount;
                }
                // Block numbers in entries and headers are 16-bit words, so larger counts are
                // capped.
                if (blocks > RT11Definitions.RT11MaxBlockCount)
                {
                    return RT11Definitions.RT11MaxBlockCount;
                }
                return blocks;
            }
        }
        /// <summary>
        /// End of the space files may use: the replacement blocks at the end are kept out.
        /// </summary>
        private long VolumeEndBlockN
        {
            // With BlocksCount 494 and 10 replaceable bad blocks, files may end at block 484, and
            // Parse marks 484..493 as replacement blocks.
            get { return BlocksCount - fsInfo.ReplacableBadBlocks; }
        }
        private long FirstDataBlockN
        {
            // Data starts right after the last allocated segment, whether or not that segment is
            // in use: a directory at block 6 with 4 segments gives 14.
            get { return firstDirectoryBlockN + 2 * segmentCount; }
        }
        private FixedSizeBlocksImageOverSized MyImage
        {
            // The cast throws if Image is of another type; every block access in this class goes
            // through it.
            get { return (FixedSizeBlocksImageOverSized)Image; }
        }
        #endregion

        #region Public
        public RT11FileSystem(IInformator pInformator, RT11FSInfo pFSInfo, bool pIsReadonly, BlocksImage pImageData, BoolArray pChangedblocks, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched)
            : base(pInformator, pImageData, pChangedblocks, pIsReadonly, badBlocks)
        {
            deviceInfo = pFSInfo.Parent;
            fsInfo = pFSInfo;
            // The block size is set before Init, because Init reads MyImage.BlocksCount for the
            // block map.
            MyImage.SetBlockSize(fsInfo.BlockSize);
            noBootBlock = new BFixedBlocksSizeStream();
            bootBlock = new BFixedBlocksSizeStream();
            monitor = new BFixedBlocksSizeStream();
            Init();
        }

        public override void Init()
        {
            // The map counts image blocks and how many device blocks make one file system block.
            BlockDesc = new BlocksInfo(MyImage.BlocksCount, fsInfo.BlockSize / deviceInfo.BlockSize, deviceInfo);
            noBootBlock.Init();
            noBootBlock.Type = Stream.Fixed;
            noBootBlock.Data = new FixedSizeBlocksImage(new byte[RT11Definitions.RT11BlockSize]);
            // Places the three NoBootCode words at word offsets 0..2 of an otherwise zero block.
            for (int i = 0; i < NoBootCode.Length; i++)
            {
                noBootBlock.Data.BlkPutWordByWordOffset(0, i, NoBootCode[i]);
            }
            bootBlock.Init();
            bootBlock.Type = Stream.Fixed;
            monitor.Init();
            monitor.Type = Stream.Fixed;
            // Starts from the device defaults; Parse overwrites them from the volume, and
            // Put(BFile) from a source volume on the same device row.
            firstDirectoryBlockN = fsInfo.FirstDirectoryBlockN;
            // The device table gives the segment count of a new volume; RT-11 allows 1..31.
            segmentCount = (UInt16)Math.Min(Math.Max((int)fsInfo.DirectorySegmentCount, 1), MaxDirectorySegmentCount);
            highestSegment = 1;
            extraBytes = 0;
            // Home block names used when neither Parse nor a copied volume info supplies them.
            systemVersion = "V3A";
            volumeId = "RT11A";
            ownerName = string.Empty;
            systemId = "DECRT11A";
            usedFileBlocks = 0;
            tentativeBlocks = 0;
            freeBlocks = 0;
            fsFreeBlocks = 0;
            isBootable = false;
            isStructChanged = false;
            // Init also drops all files and diagnostic lines, so Parse can run again on the same
            // object.
            MFD = new UserFilesDirectory(this, string.Empty);
            Files = new List<RT11File>();
            diagLines = new List<string>();
        }

        public override void Destroy()
        {
            BlockDesc = null;
            bootBlock = null;
            monitor = null;
            MFD = null;
            Files = null;
            diagLines = null;
        }

        public override StatusCode Parse()
        {
            // Init comes first so that a second Parse does not add to the previous file list and
            // counters.
            Init();
            // The image must hold at least the first directory segment.
            if (BlocksCount < firstDirectoryBlockN + 2)
            {
                return informator.Set(StatusCode.FileSystemFormatError, string.Format("Not an RT-11 volume: image has only {0} blocks", BlocksCount));
            }
            Parse(bootBlock, 0, 1);
            BlockDesc.Set(0, "$PrimaryBootloader", "", 0);
            // A bootstrap starts with NOP followed by a BR instruction.
            BootBlock boot = new BootBlock(bootBlock.Data.Bytes);
            isBootable = boot.FirstInstruction == BootBlock.BS_NOP && boot.BranchFlag == BootBlock.BS_BR;
            // The home block is read before the directory because it may move
            // firstDirectoryBlockN.
            ParseHomeBlock();
            BlockDesc.Set(1, "$HomeBlock", "", 0);
            // Blocks 2-5 are read as the monitor whatever they hold; Get leaves them out when they
            // are all zero.
            Parse(monitor, 2, 4);
            for (long blk = 2; blk < 6; blk++)
            {
                BlockDesc.Set(blk, "$Monitor", "", 0);
            }
            // A failed directory parse has already set its status through informator, and that
            // status is returned as is.
            if (ParseDirectory() != StatusCode.OK)
            {
                return informator.ErrorCode;
            }
            // Math.Max keeps the loop from starting below zero when the reserve is larger than the
            // volume.
            for (long blk = Math.Max(VolumeEndBlockN, 0); blk < BlocksCount; blk++)
            {
                BlockDesc.Set(blk, "$ReplacementBlocks", "", 0);
            }
            // This needs the files' block ranges that ParseFileData set.
            MarkFilesAsChanged();
            return StatusCode.OK;
        }

        public override BFile Get(int fileIdx)
        {
            BFile result = null;
            // Negative indices name meta files, which MetaFiles.Get maps to a description.
            if (fileIdx < 0)
            {
                MetaFileDescription desc = MetaFiles.Get(fileIdx);
                if (GenericHelpers.IsNotNull(desc))
                {
                    // The meta directory is looked up, or created under the root, on each call.
                    UserFilesDirectory dir = (UserFilesDirectory)MFD.SearchOrAddDirectory(this, desc.DirectoryName);
                    // The text meta files are rebuilt from current state on every call, so they
                    // reflect the latest Parse or Layout.
                    if (desc.Type == MetaFileTypes.MetaInfo || desc.Type == MetaFileTypes.OrderInfo || desc.Type == MetaFileTypes.VolumeInfo)
                    {
                        MetaFile metaFile = new MetaFile(this, desc.Type) { Name = desc.FileName, Extension = desc.ExtensionName };
                        metaFile.Directories.Add(dir);
                        metaFile.IsFixed = true;
                        if (desc.Type == MetaFileTypes.MetaInfo)
                        {
                            RenderMetaInfo(metaFile);
                        }
                        else if (desc.Type == MetaFileTypes.OrderInfo)
                        {
                            RenderOrderInfo(metaFile);
                        }
                        else
                        {
                            RenderVolumeInfo(metaFile);
                        }
                        result = metaFile;
                    }
                    else if (desc.Type == MetaFileTypes.BootBlock || desc.Type == MetaFileTypes.Monitor)
                    {
                        BFixedBlocksSizeStream stream = desc.Type == MetaFileTypes.BootBlock ? bootBlock : monitor;
                        // Blocks that hold nothing, and the boot block INIT writes, are not
                        // given out: a new volume gets them anyway.
                        bool isEmpty = GenericHelpers.IsNull(stream.Data) || ArrayHelpers.IsArrayEqual(stream.Data.Bytes, 0)
                            || (desc.Type == MetaFileTypes.BootBlock && stream.Data.ToArray().SequenceEqual(noBootBlock.Data.ToArray()));
                        // When the stream is empty, result stays null and the caller gets no file
                        // for this index.
                        if (!isEmpty)
                        {
                            MetaFile metaFile = new MetaFile(this, desc.Type) { Name = desc.FileName, Extension = desc.ExtensionName };
                            metaFile.Directories.Add(dir);
                            metaFile.IsFixed = false;
                            metaFile.FixedDataStream = stream;
                            metaFile.FixedDataStream.IsValid = true;
                            result = metaFile;
                        }
                    }
                }
            }
            else if (fileIdx < Files.Count)
            {
                result = Files[fileIdx];
            }
            return result;
        }

        public override StatusCode Put(string hostFileName, DateTime hostFileDate, bool isReadonly, byte[] data)
        {
            MetaFile metaFile;
            // CheckAndCreate decides from the host name whether the file is a meta file and builds
            // the MetaFile.
            int metaIdx = MetaFiles.CheckAndCreate(hostFileName, this, data, out metaFile);
            // A positive index means the host name is a meta file, such as the boot block.
            if (metaIdx > 0)
            {
                MyMetaFiles[metaIdx] = metaFile;
                if (metaFile.Type == MetaFileTypes.BootBlock)
                {
                    // The boot block must be exactly one block, while the monitor may be shorter
                    // than four blocks.
                    if (data.Length != RT11Definitions.RT11BlockSize)
                    {
                        return informator.Set(StatusCode.FileSystemFormatError, string.Format("Boot block not {0} bytes", RT11Definitions.RT11BlockSize));
                    }
                    bootBlock.Data = new FixedSizeBlocksImage(data);
                }
                else if (metaFile.Type == MetaFileTypes.Monitor)
                {
                    if (data.Length > MonitorMaxSize)
                    {
                        return informator.Set(StatusCode.FileSystemFormatError, string.Format("Monitor too big, has {0} bytes, max {1}", data.Length, MonitorMaxSize));
                    }
                    monitor.Data = new FixedSizeBlocksImage(data);
                }
                return StatusCode.OK;
            }
            // Checks that the directory and the space would still hold one more file of this size
            // before adding it.
            if (TestLayout(1, MyImage.NeededBlocks(data.Length), hostFileName) != StatusCode.OK)
            {
                return informator.ErrorCode;
            }
            string fileName, fileExt;
            // The host name is cut to RT-11's six-character name and three-character type.
            WindowsFSUtils.FileNameFromHost(hostFileName, 6, 3, out fileName, out fileExt);
            return AddFile(fileName, fileExt, WDateTime.Convert(hostFileDate), isReadonly, data);
        }

        public override StatusCode Put(BFile file)
        {
            // A file counts as a meta or lost-and-found file only when that is its single
            // directory. Every other one must be in the root, or in a UIC directory of a PDP-11
            // volume: RT-11 has one directory.
            bool isMetaOrLost = file.Directories.Count == 1 && (file.Directories[0].IsMetaDirectory || file.Directories[0].IsLostAndFoundDirectory);
            bool isRoot = false;
            if (!isMetaOrLost)
            {
                for (int i = 0; !isRoot && i < file.Directories.Count; i++)
                {
                    BDirectory dir = file.Directories[i];
                    // A directory counts as the root when it is meta, lost-and-found, unnamed, or
                    // a name IsNotNamedAndNotZeroZero accepts; one such directory is enough.
                    isRoot = dir.IsMetaDirectory || dir.IsLostAndFoundDirectory || StringHelpers.IsNullOrEmpty(dir.DirectoryName)
                        || UserFilesDirectory.IsNotNamedAndNotZeroZero(dir.DirectoryName);
                }
            }
            if (!isMetaOrLost && !isRoot)
            {
                informator.Error("RT11FileSystem does not support directories " + file.FullName, null);
                return informator.Set(StatusCode.FileSystemNotSupportedFeature, "RT11FileSystem does not support directories " + file.FullName);
            }
            // Meta files are stored by type; only volume info, boot block and monitor change this
            // volume's state.
            if (isMetaOrLost)
            {
                if (file.Directories[0].IsMetaDirectory)
                {
                    MetaFile metaFile = file as MetaFile;
                    if (metaFile == null)
                    {
                        throw new InvalidDataException(file.FullName);
                    }
                    // The enum value of the type is its slot in MyMetaFiles.
                    int metaIdx = (int)metaFile.Type;
                    if (metaIdx >= MyMetaFiles.Length)
                    {
                        throw new InvalidDataException(string.Format("{0} - '{1}'", file.FullName, metaFile.Type));
                    }
                    MyMetaFiles[metaIdx] = metaFile;
                    // A volume read on this device and written again (squeeze) keeps its directory
                    // size and its home block names; a new volume takes the device row's.
                    if (metaFile.Type == MetaFileTypes.VolumeInfo && file.Parent is RT11FileSystem from && from.fsInfo == fsInfo)
                    {
                        // The segmentCount set here is what TestLayout checks later Puts against
                        // and what RenderDirectory writes into every header.
                        segmentCount = from.segmentCount;
                        volumeId = from.volumeId;
                        ownerName = from.ownerName;
                        systemId = from.systemId;
                    }
                    // A meta file may carry no fixed stream; in that case the held boot block or
                    // monitor stays unchanged.
                    BFixedBlocksSizeStream stream = metaFile.FixedDataStream;
                    if (metaFile.Type == MetaFileTypes.BootBlock && GenericHelpers.IsNotNull(stream))
                    {
                        if (stream.Data.Length != RT11Definitions.RT11BlockSize)
                        {
                            return informator.Set(StatusCode.FileSystemFormatError, string.Format("Boot block not {0} bytes", RT11Definitions.RT11BlockSize));
                        }
                        // The data is copied out of the source stream into a new image.
                        bootBlock.Data = new FixedSizeBlocksImage(stream.Data.ToArray());
                    }
                    else if (metaFile.Type == MetaFileTypes.Monitor && GenericHelpers.IsNotNull(stream))
                    {
                        if (stream.Data.Length > MonitorMaxSize)
                        {
                            return informator.Set(StatusCode.FileSystemFormatError, string.Format("Monitor too big, has {0} bytes, max {1}", stream.Data.Length, MonitorMaxSize));
                        }
                        monitor.Data = new FixedSizeBlocksImage(stream.Data.ToArray());
                    }
                }
                return StatusCode.OK;
            }
            // A file without a data stream is written as zero bytes; when there are several data
            // streams, the last one is kept.
            byte[] data = new byte[0];
            foreach (BFileStream stream in file.Streams)
            {
                if (stream.Type == Stream.Data)
                {
                    data = stream.Data.ToArray();
                }
                else
                {
                    informator.Warning("RT11FileSystem does not support stream '" + AttributeHelpers.GetExternalName(stream.Type) + "' of " + file.FullName);
                }
            }
            if (TestLayout(1, MyImage.NeededBlocks(data.Length), file.FullName) != StatusCode.OK)
            {
                return informator.ErrorCode;
            }
            string fileName, fileExt;
            WindowsFSUtils.FileNameFromHost(file.FileName, 6, 3, out fileName, out fileExt);
            // The date is copied, so clamping it leaves the source file alone.
            WDateTime date = file.CreationDateTime;
            WDateTime creationDate = new WDateTime
            {
                Date = new WDate { Year = date.Date.Year, Month = date.Date.Month, Day = date.Date.Day },
                Time = new WTime { Hour = date.Time.Hour, Minute = date.Time.Minute, Second = date.Time.Second }
            };
            return AddFile(fileName, fileExt, creationDate, file.IsReadonly, data);
        }

        public override void SortFiles()
        {
            // Files are sorted by the order text held in the OrderInfo slot.
            FileSort.SortFiles(MyMetaFiles[(int)MetaFileTypes.OrderInfo], Files);
        }

        public override StatusCode Render()
        {
            // Files get their blocks in list order, so sorting comes first.
            SortFiles();
            // Only the volume is cleared: the rest of the image may hold another volume.
            MyImage.Bytes.Set(0, BlocksCount * MyImage.LogicalBlockSize, (byte)0);
            // Layout must come before the directory and data, which use the start blocks it
            // assigns.
            if (Layout() != StatusCode.OK)
            {
                return informator.ErrorCode;
            }
            // Without a boot block, the NoBootCode block is written.
            Render(GenericHelpers.IsNotNull(bootBlock.Data) ? bootBlock : noBootBlock, 0);
            // The home block records firstDirectoryBlockN as Layout reset it.
            RenderHomeBlock();
            if (GenericHelpers.IsNotNull(monitor.Data))
            {
                // The monitor starts at block 2; a shorter monitor leaves the rest of blocks 2-5
                // zero from the clearing.
                Render(monitor, 2);
            }
            RenderDirectory();
            for (int i = 0; i < Files.Count; i++)
            {
                // Each file's data goes to the start block Layout gave it; unused bytes of its
                // last block stay zero.
                Render(Files[i].DataStream, Files[i].DataStream.BlkNum);
            }
            // Patch does nothing for RT-11 and always returns OK.
            Patch();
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

        public override void DiagDir(TextWriter stream)
        {
            // The values come from the last Parse, or from Layout and RenderDirectory after a
            // Render.
            stream.WriteLine(string.Format("Volume of {0} blocks, directory at block {1}, {2} segments ({3} in use), {4} extra bytes, data from block {5}",
                BlocksCount, firstDirectoryBlockN, segmentCount, highestSegment, extraBytes, FirstDataBlockN));
            for (int i = 0; i < diagLines.Count; i++)
            {
                stream.WriteLine(diagLines[i]);
            }
            stream.WriteLine(string.Format("Permanent {0} blocks, tentative {1} blocks, empty {2} blocks", usedFileBlocks, tentativeBlocks, fsFreeBlocks));
        }

        public override void Dir(TextWriter stream)
        {
            DiagDir(stream);
            stream.WriteLine();
            // The listing date is the host's current date, formatted in the invariant culture.
            stream.WriteLine(" " + DateTime.Now.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture));
            // Two entries on a line, as RT-11 DIR prints them.
            string line = string.Empty;
            for (int i = 0; i < Files.Count; i++)
            {
                // An even index starts a line and an odd index completes it; with an odd file
                // count, the check below prints the last entry.
                if (i % 2 == 0)
                {
                    line = DirectoryEntryAsText(Files[i]);
                }
                else
                {
                    stream.WriteLine(line + "    " + DirectoryEntryAsText(Files[i]));
                    line = string.Empty;
                }
            }
            if (StringHelpers.IsNotNullOrEmpty(line))
            {
                stream.WriteLine(line);
            }
            // The block total is usedFileBlocks, taken from the directory after Parse or from
            // Layout after Render.
            stream.WriteLine(string.Format(" {0} Files, {1} Blocks", Files.Count, usedFileBlocks));
            // The note appears only when the volume size leaves other free space than the
            // directory's empty entries describe.
            string note = freeBlocks != fsFreeBlocks ? string.Format(" (FS specified {0} free blocks)", fsFreeBlocks) : string.Empty;
            stream.WriteLine(string.Format(" {0} Free blocks{1}", freeBlocks, note));
            stream.WriteLine();
        }

        public override string ToHostFileName(BFile file, string streamName)
        {
            // The name is trimmed and passed through CheckSpecialNames; an empty result becomes
            // '_'.
            string result = WindowsFSUtils.CheckSpecialNames(file.Name.Trim());
            string ext = file.Extension.Trim();
            if (result.Length == 0)
            {
                result = "_";
            }
            // The extension already carries its dot, so it is appended as is; a lone '.' is
            // dropped.
            if (StringHelpers.IsNotNullOrEmpty(ext) && ext != ".")
            {
                result += ext;
            }
            if (StringHelpers.IsNotNullOrEmpty(streamName))
            {
                result += streamName;
            }
            return result;
        }

        public override string FromHostFileName(string hostFileName, out string fileName, out string fileExtension)
        {
            // Uses the same six-plus-three split as Put.
            return WindowsFSUtils.FileNameFromHost(hostFileName, 6, 3, out fileName, out fileExtension);
        }

        public override string[] FileOrder()
        {
            return RT11FileOrder;
        }
        #endregion

        #region Private
        private void Parse(BFixedBlocksSizeStream stream, long start, long blkCount)
        {
            // The stream takes blkCount blocks of the image from block start, and the block number
            // and count are recorded for Render and the block map.
            stream.Data = MyImage[new MyRange((MyIndex)start, (MyIndex)(start + blkCount))];
            stream.BlkNum = start;
            stream.BlkCount = blkCount;
        }

        private void Render(BFixedBlocksSizeStream stream, long start)
        {
            if (GenericHelpers.IsNotNull(stream) && GenericHelpers.IsNotNull(stream.Data))
            {
                // Writes the whole stream from block start onward; a null stream or null data
                // writes nothing.
                MyImage.BlkPutBytes(start, 0, stream.Data.ToArray());
            }
        }

        private void ParseHomeBlock()
        {
            // The directory block number is the word at HB_DIRBLK of block 1.
            UInt16 dirBlk = MyImage.BlkGetWordByByteOffset(1, HB_DIRBLK);
            // The word is 0 on volumes INIT did not write fully; the device default is used then.
            if (dirBlk == 0 || dirBlk < 2 || dirBlk + 2 > BlocksCount)
            {
                if (dirBlk != 0)
                {
                    informator.Warning(string.Format("Home block gives directory at block {0}, block {1} used", dirBlk, fsInfo.FirstDirectoryBlockN));
                }
                dirBlk = fsInfo.FirstDirectoryBlockN;
            }
            firstDirectoryBlockN = dirBlk;
            // The system version is one Radix-50 word, which decodes to three characters.
            systemVersion = MyImage.BlkGetWordByByteOffset(1, HB_SYSVER).Rad50Decode().Trim();
            volumeId = HomeBlockText(HB_VOLID);
            ownerName = HomeBlockText(HB_OWNER);
            systemId = HomeBlockText(HB_SYSID);
            // Both sums run over the 255 words before the checksum and wrap at 16 bits.
            UInt16 wordSum = 0;
            UInt16 byteSum = 0;
            for (int i = 0; i < HB_CHKSUM; i += 2)
            {
                wordSum += MyImage.BlkGetWordByByteOffset(1, i);
                // The byte sum adds the two bytes of each word separately.
                byteSum += (UInt16)(MyImage[1, i] + MyImage[1, i + 1]);
            }
            UInt16 checksum = MyImage.BlkGetWordByByteOffset(1, HB_CHKSUM);
            // Writers use either the word sum or the byte sum.
            if (checksum != wordSum && checksum != byteSum)
            {
                // A mismatch only warns, and parsing goes on.
                informator.Warning(string.Format("Home block checksum is {0}, computed {1}", checksum.Octal(6), wordSum.Octal(6)));
            }
        }

        private string HomeBlockText(int offset)
        {
            // Reads 12 bytes as ASCII and trims trailing spaces and NULs, so an all-blank field
            // reads as empty.
            return Encoding.ASCII.GetString(MyImage.BlkGetBytes(1, offset, 12)).TrimEnd(' ', '\0');
        }

        private StatusCode ParseDirectory()
        {
            // Indexed by segment number 1..31; a segment seen twice means the next links form a
            // loop.
            bool[] isSegmentSeen = new bool[MaxDirectorySegmentCount + 1];
            // Running start block of the next entry, taken from each segment's start word and
            // advanced through its entry lengths.
            long blk = 0;
            // The chain always begins at segment 1 and ends when a next link is 0.
            int segN = 1;
            while (segN != 0)
            {
                // Beyond segment 1, numbers are checked against the total taken from segment 1's
                // header.
                if (segN > MaxDirectorySegmentCount || (segN > 1 && segN > segmentCount))
                {
                    return informator.Set(StatusCode.FileSystemFormatError, string.Format("RT-11 directory links to segment {0} of {1}", segN, segmentCount));
                }
                if (isSegmentSeen[segN])
                {
                    return informator.Set(StatusCode.FileSystemFormatError, string.Format("RT-11 directory segments loop at segment {0}", segN));
                }
                isSegmentSeen[segN] = true;
                // Segment 3 of a directory at block 6 is at block 10.
                long segBlk = firstDirectoryBlockN + 2 * (segN - 1);
                if (segBlk + 2 > BlocksCount)
                {
                    return informator.Set(StatusCode.FileSystemFormatError, string.Format("RT-11 directory segment {0} beyond the volume", segN));
                }
                UInt16 total = MyImage.BlkGetWordByWordOffset(segBlk, 0);
                UInt16 next = MyImage.BlkGetWordByWordOffset(segBlk, 1);
                UInt16 highest = MyImage.BlkGetWordByWordOffset(segBlk, 2);
                UInt16 extra = MyImage.BlkGetWordByWordOffset(segBlk, 3);
                UInt16 start = MyImage.BlkGetWordByWordOffset(segBlk, 4);
                if (segN == 1)
                {
                    // The first segment header decides whether this is an RT-11 volume at all.
                    if (total == 0 || total > MaxDirectorySegmentCount || highest == 0 || highest > total
                        || (extra & 1) != 0 || extra > MaxDirectoryExtensionBytesCount || start < firstDirectoryBlockN + 2 * total)
                    {
                        return informator.Set(StatusCode.FileSystemFormatError, string.Format("Not an RT-11 volume: segment header {0} {1} {2} {3} {4}",
                            total.Octal(6), next.Octal(6), highest.Octal(6), extra.Octal(6), start.Octal(6)));
                    }
                    // From here on, segmentCount and extraBytes come from the volume; extraBytes
                    // sets the entry stride in every segment.
                    segmentCount = total;
                    highestSegment = highest;
                    extraBytes = extra;
                    // All allocated segment blocks are marked as directory, whether used or not.
                    for (long b = firstDirectoryBlockN; b < FirstDataBlockN && b < BlocksCount; b++)
                    {
                        BlockDesc.Set(b, "$Directory", "", 0);
                    }
                }
                else if (start != blk)
                {
                    informator.Warning(string.Format("RT-11 directory segment {0} starts at block {1}, previous ends at {2}", segN, start, blk));
                }
                // The header's start block is used from here on, even when it disagrees with where
                // the previous segment's entries ended.
                blk = start;
                diagLines.Add(string.Format("Segment {0,2} at block {1}: total {2}, next {3}, highest {4}, extra bytes {5}, start block {6}",
                    segN, segBlk, total, next, highest, extra, start));
                int entryN = 0;
                // The entry stride is 14 plus extraBytes; with 0 extra bytes, entries sit at
                // offsets 10, 24, 38 and so on.
                for (int offset = SegmentHeaderSize; ; offset += EntrySize + extraBytes, entryN++)
                {
                    // Running off the two blocks without an end mark rejects the volume; room for
                    // the status word is checked first, then room for a whole entry.
                    if (offset + 2 > SegmentSize)
                    {
                        return informator.Set(StatusCode.FileSystemFormatError, string.Format("RT-11 directory segment {0} has no end mark", segN));
                    }
                    UInt16 status = MyImage.BlkGetWordByByteOffset(segBlk, offset);
                    if ((status & E_EOS) != 0)
                    {
                        diagLines.Add(string.Format("  {0,2} {1} end of segment", entryN, status.Octal(6)));
                        break;
                    }
                    if (offset + EntrySize + extraBytes > SegmentSize)
                    {
                        return informator.Set(StatusCode.FileSystemFormatError, string.Format("RT-11 directory segment {0} has no end mark", segN));
                    }
                    // The six-character name is two Radix-50 words and the type is one; trailing
                    // spaces are trimmed.
                    string name = (MyImage.BlkGetWordByByteOffset(segBlk, offset + 2).Rad50Decode() + MyImage.BlkGetWordByByteOffset(segBlk, offset + 4).Rad50Decode()).TrimEnd();
                    string ext = MyImage.BlkGetWordByByteOffset(segBlk, offset + 6).Rad50Decode().TrimEnd();
                    UInt16 length = MyImage.BlkGetWordByByteOffset(segBlk, offset + 8);
                    UInt16 jobChannel = MyImage.BlkGetWordByByteOffset(segBlk, offset + 10);
                    UInt16 dateWord = MyImage.BlkGetWordByByteOffset(segBlk, offset + 12);
                    string kind;
                    // PERM is tested before MPTY and TENT, so this order decides entries that
                    // carry several bits.
                    if ((status & E_PERM) != 0)
                    {
                        kind = "PERM ";
                        RT11File file = new RT11File(this)
                        {
                            Name = name,
                            Extension = ext.Length > 0 ? "." + ext : string.Empty,
                            Version = "1",
                            IsPermanent = true,
                            IsReadonly = (status & E_PROT) != 0
                        };
                        // Only the date word is kept, and the time is set to zero.
                        file.CreationDateTime = new WDateTime { Date = RT11Date.Decode(informator, dateWord), Time = WTime.ZeroTime };
                        ParseFileData(file, blk, length);
                        // CheckDoubles runs before the file joins MFD, so it compares the file
                        // with those already there.
                        BFileSystem.CheckDoubles(MFD, file);
                        MFD.Files.Add(file);
                        file.Directories.Add(MFD);
                        Files.Add(file);
                        usedFileBlocks += length;
                    }
                    else if ((status & E_MPTY) != 0)
                    {
                        kind = "EMPTY";
                        // Empty entries add to the directory's free count but produce no file and
                        // no block labels.
                        fsFreeBlocks += length;
                    }
                    else if ((status & E_TENT) != 0)
                    {
                        kind = "TENT ";
                        tentativeBlocks += length;
                        // Tentative blocks are labelled but not read into a file; the loop stops
                        // at the volume end.
                        for (long b = blk; b < blk + length && b < BlocksCount; b++)
                        {
                            BlockDesc.Set(b, "$Tentative", name + "." + ext, 0);
                        }
                    }
                    else
                    {
                        // A status with none of the three class bits stops the whole parse.
                        return informator.Set(StatusCode.FileSystemFormatError, string.Format("RT-11 directory segment {0} entry {1} has status {2}", segN, entryN, status.Octal(6)));
                    }
                    diagLines.Add(string.Format("  {0,2} {1} {2} {3,-6}.{4,-3} start {5,5} length {6,5} job/channel {7} date {8}{9}{10}",
                        entryN, status.Octal(6), kind, name, ext, blk, length, jobChannel.Octal(6), dateWord.Octal(6),
                        (status & (E_PROT | E_READ)) != 0 ? " protected" : string.Empty, (status & E_PRE) != 0 ? " prefix" : string.Empty));
                    // Every entry, including empty and tentative ones, advances the start block,
                    // since areas follow each other without gaps.
                    blk += length;
                }
                segN = next;
            }
            // Free space counted from the volume size, against the empty entries above.
            freeBlocks = Math.Max(VolumeEndBlockN - FirstDataBlockN - usedFileBlocks - tentativeBlocks, 0);
            return StatusCode.OK;
        }

        private void ParseFileData(RT11File file, long start, long length)
        {
            // Files are contiguous; only the part inside the volume is read.
            long end = start + length;
            // Example: on a 494-block volume, start 490 with length 10 gives end 500, which is cut
            // to 494, so four blocks are read.
            if (end > BlocksCount)
            {
                file.IsTruncated = true;
                informator.Warning(string.Format("File {0} at blocks {1}-{2} runs past the volume end {3}", file.FileName, start, end - 1, BlocksCount));
                // Math.Max covers a start beyond the volume: start 600 gives end 600, so no blocks
                // are read and the data is empty.
                end = Math.Max(BlocksCount, start);
            }
            BFixedBlocksSizeStream stream = new BFixedBlocksSizeStream() { Type = Stream.Data };
            stream.Data = start < end ? MyImage[new MyRange((MyIndex)start, (MyIndex)end)] : new FixedSizeBlocksImage(0L);
            stream.BlkNum = start;
            // BlkCount keeps the directory length even when fewer blocks were read.
            stream.BlkCount = length;
            stream.IsValid = true;
            file.DataStream = stream;
            for (long b = start; b < end; b++)
            {
                BlockDesc.Set(b, file.FullName ?? "", "", 0);
            }
        }

        private void MarkFilesAsChanged()
        {
            // Without a change map nothing is marked, and all flags keep their values.
            if (GenericHelpers.IsNull(ChangedData))
            {
                return;
            }
            // Any changed block in the directory area sets isStructChanged, which only Init
            // resets.
            for (long b = firstDirectoryBlockN; b < FirstDataBlockN && b < BlocksCount; b++)
            {
                isStructChanged |= ChangedData.Get(b);
            }
            for (int i = 0; i < Files.Count; i++)
            {
                RT11File file = Files[i];
                BFixedBlocksSizeStream stream = file.DataStream;
                // Each file's flag is recomputed from its own block range, clipped to the volume.
                stream.IsChanged = false;
                for (long b = stream.BlkNum; b < stream.BlkNum + stream.BlkCount && b < BlocksCount; b++)
                {
                    stream.IsChanged |= ChangedData.Get(b);
                }
                file.IsChanged = stream.IsChanged;
            }
        }

        /// <summary>
        /// Adds a file under its RT-11 name, as Radix-50 stores it; the name must not be there yet.
        /// </summary>
        private StatusCode AddFile(string fileName, string fileExt, WDateTime creationDate, bool isReadonly, byte[] data)
        {
            // Both parts go through Rad50Name first, so the duplicate check compares names as they
            // will be stored.
            fileName = Rad50Name(fileName);
            fileExt = Rad50Name(fileExt.TrimStart('.'));
            fileExt = fileExt.Length > 0 ? "." + fileExt : string.Empty;
            for (int i = 0; i < Files.Count; i++)
            {
                // The comparison ignores case, and the extension includes its dot on both sides.
                if (StringHelpers.IsCIEQ(fileName, Files[i].Name) && StringHelpers.IsCIEQ(fileExt, Files[i].Extension))
                {
                    return informator.Set(StatusCode.FileSystemDuplicate, "Duplicate filename " + fileName + fileExt);
                }
            }
            RT11File file = new RT11File(this) { Name = fileName, Extension = fileExt, Version = "1", CreationDateTime = creationDate };
            // RT-11 dates cover 1972..2099.
            if (file.CreationDateTime.Date.HasDate)
            {
                // Years outside the range are clamped, e.g. 1970 becomes 1972 and 2105 becomes
                // 2099; a file without a date is left alone.
                if (file.CreationDateTime.Date.Year < 1972)
                {
                    file.CreationDateTime.Date.Year = 1972;
                }
                else if (file.CreationDateTime.Date.Year > 2099)
                {
                    file.CreationDateTime.Date.Year = 2099;
                }
            }
            file.IsPermanent = true;
            file.IsReadonly = isReadonly;
            // The start block and block count stay unset until Layout assigns them.
            file.DataStream = new BFixedBlocksSizeStream() { Type = Stream.Data, Data = new FixedSizeBlocksImage(data), IsValid = true };
            MFD.Files.Add(file);
            file.Directories.Add(MFD);
            Files.Add(file);
            return StatusCode.OK;
        }

        /// <summary>
        /// The name as the directory holds it: characters outside Radix-50 become '%'.
        /// </summary>
        private static string Rad50Name(string name)
        {
            string result = string.Empty;
            // Radix-50 packs three characters per word, so the name is encoded in groups of three
            // and each group is decoded back; 'ABCDEFG' goes as 'ABC', 'DEF', 'G'.
            for (int i = 0; i < name.Length; i += 3)
            {
                result += StringHelpers.MySubstring(name, i, 3).Rad50Encode().Rad50Decode();
            }
            // Removes the trailing spaces that padding the last group leaves.
            return result.TrimEnd();
        }

        /// <summary>
        /// Entries a rendered segment takes: 72 without extra bytes, less the reserve.
        /// </summary>
        private int EntriesPerSegment()
        {
            // With 512-byte blocks, a segment has 1024 bytes: (1024-10-2)/14 = 72 entries after
            // the header and end mark, less 2 reserved, gives 70.
            return (SegmentSize - SegmentHeaderSize - 2) / EntrySize - SegmentReserveEntries;
        }

        /// <summary>
        /// Checks that the files, with newFiles more of newBlocks blocks, fit the directory and the
        /// space of the volume written.
        /// </summary>
        private StatusCode TestLayout(int newFiles, long newBlocks, string fileName)
        {
            // Uses the held segment count and the device's default directory block, the same
            // values Layout writes with.
            int segments = segmentCount;
            long dataStart = fsInfo.FirstDirectoryBlockN + 2 * segments;
            string what = StringHelpers.IsNotNullOrEmpty(fileName) ? string.Format(", file \"{0}\" refused", fileName) : string.Empty;
            // One entry more for the empty area after the files.
            if (Files.Count + newFiles + 1 > segments * EntriesPerSegment())
            {
                // Example: one segment holds 70 entries, that is 69 files plus the empty entry, so
                // a 70th file is refused.
                return informator.Set(StatusCode.FileSystemOverflow, string.Format("Directory full: {0} segments hold {1} files{2}", segments, segments * EntriesPerSegment() - 1, what));
            }
            // Sums the blocks of every existing file plus the new ones.
            long needed = newBlocks;
            for (int i = 0; i < Files.Count; i++)
            {
                needed += FileBlocks(Files[i]);
            }
            // Example: with data from 14, volume end 484 and existing files of 400 blocks, a new
            // 71-block file needs 471, and 14+471 = 485 > 484, so it is refused.
            if (dataStart + needed > VolumeEndBlockN)
            {
                return informator.Set(StatusCode.FileSystemOverflow, string.Format("Disk full: files need {0} blocks, volume has {1}{2}", needed, Math.Max(VolumeEndBlockN - dataStart, 0), what));
            }
            return StatusCode.OK;
        }

        private long FileBlocks(RT11File file)
        {
            // Uses NeededBlocks of the data's byte length; a file with no data takes no blocks.
            return GenericHelpers.IsNotNull(file.DataStream) && GenericHelpers.IsNotNull(file.DataStream.Data) ? MyImage.NeededBlocks(file.DataStream.Data.Length) : 0;
        }

        /// <summary>
        /// Checks the meta blocks and gives each file its start block.
        /// </summary>
        private StatusCode Layout()
        {
            // Applies the same size rules as Put to whatever is held at render time.
            if (GenericHelpers.IsNotNull(bootBlock.Data) && bootBlock.Data.Length != RT11Definitions.RT11BlockSize)
            {
                return informator.Set(StatusCode.FileSystemFormatError, string.Format("Boot block has illegal size of {0} bytes", bootBlock.Data.Length));
            }
            if (GenericHelpers.IsNotNull(monitor.Data) && monitor.Data.Length > MonitorMaxSize)
            {
                return informator.Set(StatusCode.FileSystemFormatError, string.Format("Monitor too big, has {0} bytes, max {1}", monitor.Data.Length, MonitorMaxSize));
            }
            // Checks the whole directory and volume with no new file.
            if (TestLayout(0, 0, null) != StatusCode.OK)
            {
                return informator.ErrorCode;
            }
            // Rendering always puts the directory at the device's default block, not at the one a
            // parsed home block gave.
            firstDirectoryBlockN = fsInfo.FirstDirectoryBlockN;
            // Files follow each other from FirstDataBlockN in list order: data from 14 with files
            // of 10 and 5 blocks gives starts 14 and 24, ending at 29.
            long blk = FirstDataBlockN;
            for (int i = 0; i < Files.Count; i++)
            {
                BFixedBlocksSizeStream stream = Files[i].DataStream;
                stream.BlkNum = blk;
                stream.BlkCount = FileBlocks(Files[i]);
                blk += stream.BlkCount;
            }
            // The counters are reset to describe the volume about to be written, which has no
            // tentative entries and no extra bytes.
            usedFileBlocks = blk - FirstDataBlockN;
            tentativeBlocks = 0;
            freeBlocks = VolumeEndBlockN - blk;
            fsFreeBlocks = freeBlocks;
            extraBytes = 0;
            return StatusCode.OK;
        }

        private void RenderHomeBlock()
        {
            // Writes cluster size 1, then the directory block; the system version is always
            // written as V3A, whatever was parsed.
            MyImage.BlkPutWordByByteOffset(1, HB_CLUSTER, 1);
            MyImage.BlkPutWordByByteOffset(1, HB_DIRBLK, firstDirectoryBlockN);
            MyImage.BlkPutWordByByteOffset(1, HB_SYSVER, "V3A".Rad50Encode());
            MyImage.BlkPutBytes(1, HB_VOLID, Encoding.ASCII.GetBytes(volumeId.PadRight(12)));
            MyImage.BlkPutBytes(1, HB_OWNER, Encoding.ASCII.GetBytes(ownerName.PadRight(12)));
            MyImage.BlkPutBytes(1, HB_SYSID, Encoding.ASCII.GetBytes(systemId.PadRight(12)));
            // The checksum is the 16-bit word sum of the 255 words before it, one of the two forms
            // ParseHomeBlock accepts.
            UInt16 checksum = 0;
            for (int i = 0; i < HB_CHKSUM; i += 2)
            {
                checksum += MyImage.BlkGetWordByByteOffset(1, i);
            }
            MyImage.BlkPutWordByByteOffset(1, HB_CHKSUM, checksum);
        }

        /// <summary>
        /// Writes the segments in use: the files' entries, then one empty entry over the rest of
        /// the volume, each segment closed by an end mark.
        /// </summary>
        private void RenderDirectory()
        {
            int perSegment = EntriesPerSegment();
            // One entry per file, plus the empty entry that covers the rest of the volume.
            int entries = Files.Count + 1;
            // Rounded-up division: 100 files make 101 entries, and at 70 per segment that is 2
            // segments, with 70 entries in the first and 31 in the second.
            int usedSegments = (entries + perSegment - 1) / perSegment;
            highestSegment = (UInt16)usedSegments;
            long blk = FirstDataBlockN;
            int entryIdx = 0;
            for (int segN = 1; segN <= usedSegments; segN++)
            {
                long segBlk = firstDirectoryBlockN + 2 * (segN - 1);
                // Every used segment header carries the allocated total; segments past
                // usedSegments keep the zeros left by Render's clearing.
                MyImage.BlkPutWordByWordOffset(segBlk, 0, segmentCount);
                // Links run 1 to 2, 2 to 3 and so on, and the last segment's 0 ends the chain.
                MyImage.BlkPutWordByWordOffset(segBlk, 1, (UInt16)(segN < usedSegments ? segN + 1 : 0));
                // The highest segment in use is written only into segment 1.
                MyImage.BlkPutWordByWordOffset(segBlk, 2, (UInt16)(segN == 1 ? usedSegments : 0));
                MyImage.BlkPutWordByWordOffset(segBlk, 3, 0);
                // Start block of the segment's first entry, continuing from the previous segment's
                // files.
                MyImage.BlkPutWordByWordOffset(segBlk, 4, (UInt16)blk);
                int offset = SegmentHeaderSize;
                for (int k = 0; k < perSegment && entryIdx < entries; k++, entryIdx++, offset += EntrySize)
                {
                    if (entryIdx < Files.Count)
                    {
                        RT11File file = Files[entryIdx];
                        // Names are upper-cased before encoding, and the six-character name splits
                        // into two three-character words.
                        string name = file.Name.ToUpperInvariant();
                        // Read-only files get the protected bit beside the permanent bit.
                        MyImage.BlkPutWordByByteOffset(segBlk, offset, (UInt16)(E_PERM | (file.IsReadonly ? E_PROT : 0)));
                        MyImage.BlkPutWordByByteOffset(segBlk, offset + 2, StringHelpers.MySubstring(name, 0, 3).Rad50Encode());
                        MyImage.BlkPutWordByByteOffset(segBlk, offset + 4, StringHelpers.MySubstring(name, 3, 3).Rad50Encode());
                        MyImage.BlkPutWordByByteOffset(segBlk, offset + 6, file.Extension.TrimStart('.').ToUpperInvariant().Rad50Encode());
                        // The length comes from Layout; the job/channel word at offset 10 stays
                        // zero.
                        MyImage.BlkPutWordByByteOffset(segBlk, offset + 8, (UInt16)file.DataStream.BlkCount);
                        MyImage.BlkPutWordByByteOffset(segBlk, offset + 12, RT11Date.Encode(file.CreationDateTime.Date));
                        blk += file.DataStream.BlkCount;
                    }
                    else
                    {
                        // The empty entry has no name and covers the blocks from the end of the
                        // last file to VolumeEndBlockN, e.g. 484 - 29 = 455.
                        MyImage.BlkPutWordByByteOffset(segBlk, offset, E_MPTY);
                        MyImage.BlkPutWordByByteOffset(segBlk, offset + 8, (UInt16)(VolumeEndBlockN - blk));
                    }
                }
                // The end mark follows the last entry, and the reserve in EntriesPerSegment leaves
                // room for it.
                MyImage.BlkPutWordByByteOffset(segBlk, offset, E_EOS);
            }
        }

        private void RenderMetaInfo(MetaFile outFile)
        {
            List<string> lines = new List<string>(Files.Count);
            for (int i = 0; i < Files.Count; i++)
            {
                RT11File file = Files[i];
                string flags = file.IsReadonly ? ",protected" : string.Empty;
                flags += file.IsTruncated ? ",truncated" : string.Empty;
                // One line per file, with its index, its name including the double count, and its
                // flags.
                lines.Add(string.Format("File[{0}]={1}{2}", i, file.FullNameWithDoubleCount, flags));
            }
            outFile.TextStream = new BTextStream() { Type = Stream.Text };
            outFile.TextStream.Data.Add(lines);
            // The text meta files are marked changed when the directory blocks were.
            outFile.TextStream.IsChanged = isStructChanged;
            outFile.TextStream.IsValid = true;
        }

        private void RenderOrderInfo(MetaFile outFile)
        {
            List<string> lines = new List<string>(Files.Count);
            for (int i = 0; i < Files.Count; i++)
            {
                // A null name becomes an empty line, so the number of lines still matches Files.
                lines.Add(Files[i].FullNameWithDoubleCount ?? "");
            }
            outFile.TextStream = new BTextStream() { Type = Stream.Text };
            outFile.TextStream.Data.Add(lines);
            outFile.TextStream.IsChanged = isStructChanged;
            outFile.TextStream.IsValid = true;
        }

        private void RenderVolumeInfo(MetaFile outFile)
        {
            List<string> lines = new List<string>(Files.Count + 32);
            lines.Add("# " + outFile.FileName + " - info about RT-11 volume on " + deviceInfo.DeviceName + " device.");
            lines.Add("# Produced by RT11FileSystem");
            lines.Add(string.Empty);
            lines.Add("# Blocks on device");
            lines.Add(string.Format("nblockcount={0}", BlocksCount));
            // Notes when the size in use differs from the device row's count.
            if (fsInfo.BlockCount > 0 && BlocksCount != fsInfo.BlockCount)
            {
                lines.Add(string.Format("# But RT-11 doc says {0}", fsInfo.BlockCount));
            }
            lines.Add(string.Format("replacable_bad_blocks={0}", fsInfo.ReplacableBadBlocks));
            lines.Add(string.Empty);
            lines.Add("# Home block");
            lines.Add(string.Format("first_directory_block={0}", firstDirectoryBlockN));
            lines.Add(string.Format("system_version={0}", systemVersion));
            lines.Add(string.Format("volume_id={0}", volumeId));
            lines.Add(string.Format("owner_name={0}", ownerName));
            lines.Add(string.Format("system_id={0}", systemId));
            lines.Add(string.Format("bootable={0}", isBootable ? "yes" : "no"));
            lines.Add(string.Empty);
            lines.Add("# Directory");
            lines.Add(string.Format("segments={0}", segmentCount));
            lines.Add(string.Format("highest_segment={0}", highestSegment));
            lines.Add(string.Format("extra_bytes={0}", extraBytes));
            lines.Add(string.Format("first_data_block={0}", FirstDataBlockN));
            // free_blocks is the directory's EMPTY total, not the size-based freeBlocks.
            lines.Add(string.Format("free_blocks={0}", fsFreeBlocks));
            lines.Add(string.Empty);
            int numLen = StringHelpers.NumLen(Files.Count);
            for (int i = 0; i < Files.Count; i++)
            {
                RT11File file = Files[i];
                string flags = file.IsReadonly ? ", protected" : string.Empty;
                flags += file.IsTruncated ? ", truncated" : string.Empty;
                lines.Add(string.Format("# File {0} {1,-10} start block {2,5}, {3,5} blocks, {4}{5}", i.ToString().PadLeft(numLen), file.FileName,
                    file.DataStream.BlkNum, file.DataStream.BlkCount, file.CreationDateTime.Date.DisplayDate, flags));
            }
            lines.Add(string.Empty);
            // Appends the block map built during Parse, together with the bad blocks.
            BlockDesc.Render(lines, BadBlocks);
            outFile.TextStream = new BTextStream() { Type = Stream.Text };
            outFile.TextStream.Data.Add(lines);
            outFile.TextStream.IsChanged = isStructChanged;
            outFile.TextStream.IsValid = true;
        }

        /// <summary>
        /// Fixed column widths keep the two entries on each Dir line aligned.
        /// </summary>
        private static string DirectoryEntryAsText(RT11File file)
        {
            // Name, type, length with P for a protected file, date.
            return string.Format("{0,-6}{1,-4}{2,6}{3} {4,-11}", file.Name, file.Extension, file.DataStream.BlkCount,
                file.IsReadonly ? "P" : " ", file.CreationDateTime.Date.DisplayDate);
        }
        #endregion
    }
}
