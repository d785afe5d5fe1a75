/*
 * Reads and writes BRU backup tapes of PDP-11 ODS-1 volumes as a file system over a tape image of
 * variable-length records. Parse walks the records once, with a section state driven by tape
 * marks, ANSI labels and the HEAD, DATA and UFD marker records. Along the way it collects the
 * backup-set blocks, the saved boot and home blocks, each UFD's directory entries, the ODS-1
 * headers that create the files and the data records that fill each file's block image. Files,
 * UFDs and the set list are shared state rebuilt by Init, so Parse, Put and Render all work on the
 * same lists. Render writes the first set back in tape order, giving fresh file numbers and
 * contiguous LBNs and reusing the ODS-1 encoders for headers, directories and records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.DEC.Common.PDP11;
using Ru.RenleRen.DEC.OS.PDP11;
using Ru.RenleRen.DEC.OS.PDP11.RSXMPl.BRU;
using Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.Std;
using Ru.RenleRen.Support.SupportLibs;
using Ru.RenleRen.Types;
using Ru.RenleRen.Types.MappedArrays.Attributes;
using Stream = Ru.RenleRen.Common.FS.Stream;

namespace Ru.RenleRen.DEC.FS.PDP11 {
    /// <summary>
    /// BRU backup sets on a tape: labels, the backup-set block, the saved boot and home blocks,
    /// the directories, the ODS-1 file headers and the data records of every saved file.
    /// </summary>
    public class MTBRU1FileSystem : ImageBasedFileSystem {
        /// <summary>
        /// ANSI labels and the backup-set, UFD, HEAD and DATA records are all this many bytes;
        /// Parse tells them apart from 512-byte blocks by this length.
        /// </summary>
        protected const int LabelLength = 80;
        protected const int BlockLength = ODS1Definitions.ODS1BlockSize;
        /// <summary>
        /// Bytes of the BRUDataPrefix_S ahead of each data record's blocks; Parse skips them to
        /// reach block data and Render writes them first.
        /// </summary>
        protected const int PrefixLength = 48;
        /// <summary>
        /// Blocks per DIRECT, HDRS and DAT record: a DAT record is 48 + 8 * 512 = 4144 bytes.
        /// </summary>
        protected const int BlocksPerRecord = 8;
        /// <summary>
        /// HeadMark and DataMark are repeated to fill a whole 80-byte record; UfdMark is the tag of
        /// a UFD record, matched after trailing NULs are cut.
        /// </summary>
        private const string HeadMark = "HEAD";
        private const string DataMark = "DATA";
        private const string UfdMark = "UFD";

        /// <summary>
        /// Parse's position within a set; the declared order matters, since a UFD record moves the
        /// state forward to Directories only from an earlier state.
        /// </summary>
        private enum Section { None, Labels, Backup, Boot, Home, Directories, Headers, Data, Trailer }

        /// <summary>
        /// Set from IsWideListingNeeded by Dir and read by DirectoryEntryAsText to pick the name
        /// column width.
        /// </summary>
        private bool isWideListing = false;
        protected DeviceInfo deviceInfo = null;
        /// <summary>
        /// One description per tape record, filled by Parse and written out in the volume info meta
        /// file.
        /// </summary>
        private BlocksInfo BlockDesc;
        /// <summary>
        /// Root under which UfdOf finds or adds every UFD by its UIC text, so one UIC always maps
        /// to one directory object.
        /// </summary>
        private MTBRU1Ufd MFD;
        /// <summary>
        /// Files of every set read, in the order their headers were met, plus files added by Put;
        /// Get's non-negative indexes point into this list.
        /// </summary>
        private List<MTBRU1File> Files;
        /// <summary>
        /// Name, saved volume and date of every backup set read; Render writes the first.
        /// </summary>
        private List<(string Name, string Volume, string Date)> Sets;
        /// <summary>
        /// Starts as 512 zero bytes, so Get hides the boot block until a set or Put supplies one.
        /// </summary>
        private BFixedBlocksSizeStream BootBlock;
        /// <summary>
        /// Home block of the last set read; null makes Render build one.
        /// </summary>
        private byte[] HomeBlock;

        public override FileSystem FileSystem => FileSystem.BRU1;
        public override Stream Streams => Stream.Data | Stream.Header | Stream.Image;
        public override int FilesCount => Files.Count;

        /// <summary>
        /// Takes the device from the file system info's parent; pIsDDMayBePatched is not used.
        /// </summary>
        public MTBRU1FileSystem(IInformator pInformator, MTBRU1FSInfo pFSInfo, bool pIsReadonly, BlocksImage pImageData, BoolArray pChangedBlocks, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched)
            : this(pInformator, pFSInfo.Parent, pIsReadonly, pImageData, pChangedBlocks, badBlocks) { }

        /// <summary>
        /// Also used by the disk BRU file system, whose device is a block device.
        /// </summary>
        protected MTBRU1FileSystem(IInformator pInformator, DeviceInfo pDeviceInfo, bool pIsReadonly, BlocksImage pImageData, BoolArray pChangedBlocks, BadBlockInfo[] badBlocks)
            : base(pInformator, pImageData, pChangedBlocks, pIsReadonly, badBlocks) {
            // Must be set before Init, which hands the device to the block descriptions.
            deviceInfo = pDeviceInfo;
            Init();
        }

        public override void Init() {
            // Sized by the image's record count, so every record Parse reads has a slot.
            BlockDesc = new BlocksInfo(MyImage.BlocksCount, 1, deviceInfo);
            MFD = new(this, string.Empty);
            Files = new();
            Sets = new();
            BootBlock = new BFixedBlocksSizeStream() { Type = Stream.Fixed, Data = new FixedSizeBlocksImage(new byte[BlockLength]) };
            HomeBlock = null;
        }

        public override void Destroy() {
            BlockDesc = null;
            MFD = null;
            Files = null;
            Sets = null;
        }

        /// <summary>
        /// Reads every backup set on the tape. Records are told apart by length and by their first
        /// bytes; 512-byte records take their meaning from the section they are in.
        /// </summary>
        public override StatusCode Parse() {
            // Parse starts from empty lists, so reading the tape twice yields the same files
            // rather than doubles.
            Init();
            var section = Section.None;
            // Without a VOL1 as the tape's first record, the tape is rejected after the scan.
            bool isVolumeLabel = false;
            // UFD named by the last UFD record; directory and header records are tied to it and
            // are ignored until one has been seen.
            MTBRU1Ufd ufd = null;
            // Directory entries of each UFD of the current set, and the set's files by file id.
            var entries = new Dictionary<MTBRU1Ufd, List<byte>>();
            // Keyed by FileKey so data prefixes find their file; cleared at each HDR1, because
            // file ids only hold within one set.
            var setFiles = new Dictionary<uint, MTBRU1File>();
            // Each file's block image, sized from its header's block count and filled by data
            // records; it is kept across sets because the key is the file object.
            var images = new Dictionary<MTBRU1File, byte[]>();

            // Read after Rewind loads the first record; each pass handles CurrentBlock and then
            // reads the next one.
            MyImage.Rewind();
            MyImage.Read();
            while (!MyImage.IsEndOfTape) {
                var blk = MyImage.CurrentBlock;
                long num = MyImage.CurrentBlockNum;
                long offset = MyImage.Offset;
                if (MyImage.IsEndOfFile) {
                    // The tape mark after HDR2 opens the set; the one after the data closes it.
                    section = section == Section.Labels ? Section.Backup : Section.Trailer;
                    BlockDesc.Set(num, $"{offset} : tape mark");
                } else if (blk.IsNull()) {
                    BlockDesc.Set(num, $"{offset} : marker");
                } else {
                    // First four bytes taken as characters, fewer when the record is shorter.
                    string tag = Ascii(blk, 0, 4);
                    // VOL1 is recognised only as record 0.
                    if (blk.Length == LabelLength && num == 0 && tag == "VOL1") {
                        isVolumeLabel = true;
                        var vol1 = new BRUVolumeLabel_S(new MappedToByteArray(blk, ByteOrder.LittleByteEndian), 0);
                        BlockDesc.Set(num, $"{offset} : {blk.Length} VOL1 '{vol1.VolumeId.Trim()}'");
                    } else if (blk.Length == LabelLength && (tag == "HDR1" || tag == "EOF1")) {
                        var hdr1 = new BRUFileLabel1_S(new MappedToByteArray(blk, ByteOrder.LittleByteEndian), 0);
                        // HDR1 opens a new set, so the previous set's directory entries and file
                        // ids are forgotten; EOF1 is only described.
                        if (tag == "HDR1") {
                            section = Section.Labels;
                            entries.Clear();
                            setFiles.Clear();
                        }
                        BlockDesc.Set(num, $"{offset} : {blk.Length} {tag} '{hdr1.FileId.Trim()}'");
                    } else if (blk.Length == LabelLength && (tag == "HDR2" || tag == "EOF2")) {
                        BlockDesc.Set(num, $"{offset} : {blk.Length} {tag}");
                    } else if (blk.Length == LabelLength && IsMark(blk, HeadMark)) {
                        section = Section.Headers;
                        BlockDesc.Set(num, $"{offset} : {blk.Length} HEAD");
                    } else if (blk.Length == LabelLength && IsMark(blk, DataMark)) {
                        section = Section.Data;
                        BlockDesc.Set(num, $"{offset} : {blk.Length} DATA");
                    } else if (blk.Length == LabelLength && section == Section.Backup) {
                        var backup = new BRUBackupBlock_S(new MappedToByteArray(blk, ByteOrder.LittleByteEndian), 0);
                        Sets.Add((backup.SetName.Trim(), backup.VolumeName.Trim(), backup.DateTime.Trim()));
                        section = Section.Boot;
                        BlockDesc.Set(num, $"{offset} : {blk.Length} BACKUP '{backup.SetName.Trim()}'");
                    } else if (blk.Length == LabelLength && tag.TrimEnd('\0') == UfdMark) {
                        var rec = new BRUUfdRecord_S(new MappedToByteArray(blk, ByteOrder.LittleByteEndian), 0);
                        ufd = UfdOf(rec.DirectoryName);
                        // From the boot or home state a UFD record skips straight to Directories;
                        // in the header or data section the state is left alone.
                        if (section < Section.Directories)
                            section = Section.Directories;
                        // Only directory-section records start an entry list, and only once per
                        // UFD per set, so later directory records for the same UFD append to it.
                        if (section == Section.Directories && !entries.ContainsKey(ufd))
                            entries[ufd] = new List<byte>();
                        BlockDesc.Set(num, $"{offset} : {blk.Length} UFD {ufd.DirectoryName}");
                    } else if (section == Section.Boot && blk.Length == BlockLength) {
                        BootBlock.Data = new FixedSizeBlocksImage(blk.ToArray());
                        section = Section.Home;
                        BlockDesc.Set(num, $"{offset} : {blk.Length} boot block");
                    } else if (section == Section.Home && blk.Length == BlockLength) {
                        HomeBlock = blk.ToArray();
                        section = Section.Directories;
                        BlockDesc.Set(num, $"{offset} : {blk.Length} home block");
                    } else if (section == Section.Directories && ufd.IsNotNull() && blk.Length % BlockLength == 0) {
                        entries[ufd].AddRange(blk.ToArray());
                        BlockDesc.Set(num, $"{offset} : {blk.Length} directory {ufd.DirectoryName}");
                    } else if (section == Section.Headers && ufd.IsNotNull() && blk.Length % BlockLength == 0) {
                        // Each 512-byte block of a header record is one ODS-1 header; a null
                        // result is an invalid header or an extension header with no owner.
                        for (int hi = 0; hi < blk.Length / BlockLength; hi++) {
                            var file = ParseHeader(blk[new MyRange(hi * BlockLength, (hi + 1) * BlockLength)], ufd, entries);
                            if (file.IsNull())
                                continue;
                            // An extension header returns its owner, so the owner's key is set
                            // again and its image buffer is reallocated for the larger block
                            // count.
                            setFiles[FileKey(file.FileId, file.FileSeqId)] = file;
                            // The image is sized from the header now; the data records that follow
                            // fill it by VBN.
                            images[file] = new byte[file.BlkCount * BlockLength];
                        }
                        BlockDesc.Set(num, $"{offset} : {blk.Length} headers {ufd.DirectoryName}");
                    } else if (section == Section.Data && blk.Length > PrefixLength) {
                        var prefix = new BRUDataPrefix_S(new MappedToByteArray(blk, ByteOrder.LittleByteEndian), 0);
                        // The VBN is split over two words: FirstVBNHigh 1 and FirstVBNLow 5 give
                        // 65541; VBN 0 is treated like an unknown file.
                        long vbn = prefix.FirstVBNHigh * 65536L + prefix.FirstVBNLow;
                        if (setFiles.TryGetValue(FileKey(prefix.FileNumber, prefix.FileSequence), out var file) && vbn > 0) {
                            // Blocks past the header's allocation are dropped: the header decides
                            // the file's size.
                            var image = images[file];
                            // The smaller of the prefix's count and the blocks the record holds is
                            // used; a 2096-byte record holds (2096 - 48) / 512 = 4 blocks.
                            long count = Math.Min(prefix.BlockCount, (blk.Length - PrefixLength) / BlockLength);
                            // VBN is 1-based, so VBN 1 lands at image offset 0; the loop also
                            // stops at the end of the image.
                            for (long bi = 0; bi < count && (vbn - 1 + bi) * BlockLength < image.Length; bi++)
                                for (int i = 0; i < BlockLength; i++)
                                    image[(vbn - 1 + bi) * BlockLength + i] = blk[PrefixLength + bi * BlockLength + i];
                            BlockDesc.Set(num, $"{offset} : {blk.Length} data {file.FullName} VBN {vbn}..{vbn + count - 1}");
                        } else {
                            informator.Warning($"Offset: {offset}, block # {num} - data of unknown file {prefix.FileNumber},{prefix.FileSequence}");
                            BlockDesc.Set(num, $"{offset} : {blk.Length} data of unknown file");
                        }
                    } else if (section == Section.None && blk.Length == BlockLength) {
                        BlockDesc.Set(num, $"{offset} : {blk.Length} no-boot block");
                    } else {
                        BlockDesc.Set(num, $"{offset} : {blk.Length} unknown record");
                    }
                }
                MyImage.Read();
            }

            // A tape needs both a VOL1 and at least one backup-set block to count as BRU.
            if (!isVolumeLabel || Sets.Count == 0)
                return informator.Set(StatusCode.FileSystemFormatError, "Not a BRU tape: no volume label or backup set");

            // Streams are built only after every data record is in, since a file's blocks can be
            // spread over many records.
            foreach (var pair in images)
                SetStreams(pair.Key, pair.Value);

            // Files read from the tape start unchanged.
            MarkFilesAsChanged();
            return StatusCode.OK;
        }

        public override StatusCode Zero() {
            throw new NotImplementedException(nameof(MTBRU1FileSystem) + ".Zero");
        }

        public override BFile Get(int fileIdx) {
            BFile result = null;
            // Negative indexes are meta files, rendered when asked for; indexes from 0 to
            // FilesCount - 1 are Files; any other index gives null.
            if (fileIdx < 0) {
                MetaFileDescription mfd = MetaFiles.Get(fileIdx);
                if (mfd.IsNotNull()) {
                    // The meta file is placed in a directory found or added under the MFD by the
                    // meta description's directory name.
                    var dir = (MTBRU1Ufd)MFD.SearchOrAddDirectory(this, mfd.DirectoryName);
                    MetaFile res = new(this, mfd.Type) { Name = mfd.FileName, Extension = mfd.ExtensionName };
                    res.Directories.Add(dir);
                    // Rendered meta files carry text; only the boot block turns IsFixed off and
                    // hands out its fixed stream.
                    res.IsFixed = true;
                    switch (mfd.Type) {
                        case MetaFileTypes.MetaInfo:
                            RenderMetaInfo(res);
                            result = res;
                            break;
                        case MetaFileTypes.OrderInfo:
                            RenderOrderInfo(res);
                            result = res;
                            break;
                        case MetaFileTypes.VolumeInfo:
                            RenderVolumeInfo(res);
                            result = res;
                            break;
                        case MetaFileTypes.BootBlock:
                            // The saved disk's boot block, given only when it is not all zeros.
                            if (!ArrayHelpers.IsArrayEqual(BootBlock.Data.Bytes, 0)) {
                                res.IsFixed = false;
                                res.FixedDataStream = BootBlock;
                                res.FixedDataStream.IsValid = true;
                                result = res;
                            }
                            break;
                    }
                }
            } else if (fileIdx < Files.Count) {
                result = Files[fileIdx];
            }
            return result;
        }

        public override void SortFiles() {
            // Reorders Files by the order info meta file; Render calls this first, so file numbers
            // and tape order follow it.
            FileSort.SortFiles(MyMetaFiles[(int)MetaFileTypes.OrderInfo], Files);
        }

        /// <summary>
        /// Writes one backup set: VOL1, no-boot block, HDR1, HDR2, tape mark, backup-set block, boot
        /// and home blocks, UFD and directory records, the headers, the data, tape mark, EOF1, EOF2
        /// and the closing tape marks.
        /// </summary>
        public override StatusCode Render() {
            SortFiles();
            // With no set read, the set may come from a volume info meta file; otherwise the
            // defaults BACKUP and BACKUP are used with today's date.
            if (Sets.Count == 0)
                ReadVolumeInfoMeta();
            // Only the first set is written, even when several were read.
            var set = Sets.Count > 0 ? Sets[0] : (Name: "BACKUP", Volume: "BACKUP", Date: string.Empty);
            var now = DateTime.Now;
            string date = set.Date.IsNotNullOrEmpty() ? set.Date : ODS1FileSystem.DateToText(WDateTime.Convert(now));
            // Label date from the clock, in cyyddd form, for HDR1 and EOF1.
            string labelDate = LabelDate(now);

            // Directories in UIC order, [0,0] first; every file gets a file number after theirs.
            var ufds = Files.Select(f => UfdOf(f)).Distinct().OrderBy(u => (ushort)u.UIC).ToList();
            // [0,0] is written as the MFD itself rather than as a UFD, so it is taken out of the
            // list; UfdOf finds or adds it, and Remove does nothing when no file is in [0,0].
            var mfd = UfdOf("000000");
            ufds.Remove(mfd);
            var dirIds = new Dictionary<MTBRU1Ufd, ushort>();
            // With UFDs [1,1] and [1,2] and three files, the directory files get 6 and 7, the
            // files 8, 9 and 10, and extension headers start at 11.
            ushort fnum = FirstFileNumber;
            foreach (var u in ufds)
                dirIds[u] = fnum++;
            var fileIds = new Dictionary<MTBRU1File, ushort>();
            foreach (var f in Files)
                fileIds[f] = fnum++;
            // Extension headers are numbered after the files.
            ushort extFnum = fnum;

            MyImage.Rewind();
            // VOL1 takes at most the first six characters of the set name.
            var vol1 = new BRUVolumeLabel_S() { LabelId = "VOL1", VolumeId = set.Name.Length > 6 ? set.Name.Substring(0, 6) : set.Name, Reserved1 = "", ImplementationId = "", OwnerId = "", Reserved2 = "", LabelVersion = "3" };
            MyImage.Write(vol1.ToArray());
            MyImage.Write(new SmartArray<byte>(NoBootBlock()));
            WriteLabels("HDR", set.Name, labelDate, 0);
            MyImage.WriteEndOfFile();

            // First record after the tape mark; EOF1's block count covers the records from here
            // through the last data record.
            long firstDataRecord = MyImage.CurrentBlockNum + 1;
            var backup = new BRUBackupBlock_S() { SetName = set.Name, VolumeName = set.Volume, DateTime = date, Reserved = new byte[43] };
            MyImage.Write(backup.ToArray());
            // A boot block of any other length is written as zeros.
            MyImage.Write(new SmartArray<byte>(BootBlock.Data.IsNotNull() && BootBlock.Data.Length == BlockLength ? BootBlock.Data.Bytes.ToArray() : new byte[BlockLength]));
            // The home block read from the tape is written back as it was; otherwise one is built
            // for the set's volume.
            MyImage.Write(new SmartArray<byte>(HomeBlock ?? BuildHomeBlock(set.Volume)));

            // The MFD lists the directory files, then the files kept in [0,0].
            var mfdEntries = new List<byte>();
            foreach (var u in ufds)
                mfdEntries.AddRange(ODS1FileSystem.MakeDirectoryRecord(dirIds[u], 1, 0, UfdFileName(u), "DIR", 1));
            mfdEntries.AddRange(DirectoryEntries(mfd, fileIds));
            // The MFD's UFD record uses file number 4 and sequence 4.
            WriteUfd(4, 4, "000000");
            WriteBlocks(mfdEntries.ToArray());
            // Then each UFD's record and entries follow, in the same order their file numbers were
            // given.
            foreach (var u in ufds) {
                WriteUfd(dirIds[u], 1, UfdFileName(u));
                WriteBlocks(DirectoryEntries(u, fileIds).ToArray());
            }

            MyImage.Write(new SmartArray<byte>(Mark(HeadMark)));
            // LBNs are handed out contiguously in header order, MFD files first and then each
            // UFD's files, advancing by each file's block count.
            uint lbn = FirstFileLBN;
            foreach (var u in new[] { mfd }.Concat(ufds)) {
                var files = Files.Where(f => UfdOf(f) == u).ToList();
                // A UFD with no files writes no header record.
                if (files.Count == 0)
                    continue;
                var headers = new List<byte>();
                foreach (var f in files) {
                    var fileHeaders = BuildHeader(f, fileIds[f], 1, (ushort)u.UIC, lbn, extFnum);
                    // A file with three 512-byte headers uses two extension numbers, so the next
                    // file's extensions start two later.
                    extFnum += (ushort)(fileHeaders.Length / BlockLength - 1);
                    headers.AddRange(fileHeaders);
                    lbn += (uint)BlocksOf(f);
                }
                // The UFD record before each header group repeats the directory's number and name;
                // Parse uses it to tie the headers to their UFD.
                WriteUfd(u == mfd ? (ushort)4 : dirIds[u], u == mfd ? (ushort)4 : (ushort)1, UfdFileName(u));
                WriteBlocks(headers.ToArray());
            }

            MyImage.Write(new SmartArray<byte>(Mark(DataMark)));
            foreach (var f in Files) {
                var image = ImageOf(f);
                long blocks = BlocksOf(f);
                // 20 blocks give records at VBN 1, 9 and 17 holding 8, 8 and 4 blocks; the last
                // record is 48 + 4 * 512 = 2096 bytes.
                for (long vbn = 1; vbn <= blocks; vbn += BlocksPerRecord) {
                    long count = Math.Min(BlocksPerRecord, blocks - vbn + 1);
                    // A VBN above 65535 is split into high and low words, so VBN 65541 becomes 1
                    // and 5.
                    var prefix = new BRUDataPrefix_S() { FileNumber = fileIds[f], FileSequence = 1, FirstVBNHigh = (ushort)(vbn >> 16), FirstVBNLow = (ushort)(vbn & 0xFFFF), BlockCount = (ushort)count, Reserved = new byte[38] };
                    var rec = new byte[PrefixLength + count * BlockLength];
                    prefix.ToArray().ToArray().CopyTo(rec, 0);
                    // The copy is bounded by the image's remaining bytes; any shortfall in the
                    // record stays zero.
                    Array.Copy(image, (vbn - 1) * BlockLength, rec, PrefixLength, Math.Min(count * BlockLength, image.Length - (vbn - 1) * BlockLength));
                    MyImage.Write(new SmartArray<byte>(rec));
                }
            }
            long blockCount = MyImage.CurrentBlockNum + 1 - firstDataRecord;
            // A tape mark closes the data, then EOF1 and EOF2 follow, and two tape marks end the
            // tape.
            MyImage.WriteEndOfFile();
            WriteLabels("EOF", set.Name, labelDate, blockCount);
            MyImage.WriteEndOfFile();
            MyImage.WriteEndOfFile();
            return StatusCode.OK;
        }

        public override StatusCode Patch() => StatusCode.OK;

        public override StatusCode UnPatch() => StatusCode.OK;

        /// <summary>
        /// Names longer than six characters need the wider name column.
        /// </summary>
        public override bool IsWideListingNeeded => Files.Any(x => x.Name.Length > 6);

        public override void DiagDir(TextWriter stream) {
            // UFDs are counted from the files' directories, so a UFD with no files is not counted;
            // records are tape records, not disk blocks.
            int ufdCount = Files.Select(f => UfdOf(f)).Distinct().Count();
            stream.WriteLine($"Filesystem has {Sets.Count} backup sets, {ufdCount} ufds, {Files.Count} files and {MyImage.BlocksCount} records");
        }

        public override void Dir(TextWriter stream) {
            DiagDir(stream);
            foreach (var set in Sets) {
                stream.WriteLine();
                stream.WriteLine($"Backup set {set.Name}, volume {set.Volume}, {set.Date}");
            }
            isWideListing = IsWideListingNeeded;
            // Directories are listed in UIC order, as Render writes them; totals are image blocks,
            // not used blocks.
            foreach (var ufd in Files.Select(f => UfdOf(f)).Distinct().OrderBy(u => (ushort)u.UIC)) {
                var files = Files.Where(f => UfdOf(f) == ufd).ToList();
                long blocks = 0;
                stream.WriteLine();
                stream.WriteLine($"Directory {ufd.DirectoryName}");
                stream.WriteLine();
                foreach (var f in files) {
                    blocks += BlocksOf(f);
                    stream.WriteLine(DirectoryEntryAsText(f));
                }
                stream.WriteLine();
                stream.WriteLine($"Total of {blocks} blocks in {files.Count} files");
            }
            stream.WriteLine();
        }

        /// <summary>
        /// Host names are cut to the ODS-1 limits of nine name and three extension characters.
        /// </summary>
        public override string FromHostFileName(string hostFileName, out string fileName, out string fileExtension) =>
            Ru.RenleRen.Windows.WindowsFSUtils.Utils.FileNameFromHost(hostFileName, 9, 3, out fileName, out fileExtension);

        //  ---

        /// <summary>
        /// The tape image; the disk BRU file system gives its own tape held in memory.
        /// </summary>
        protected virtual VariableSizeBlocksImage MyImage => (VariableSizeBlocksImage)Image;

        private void MarkFilesAsChanged() {
            // Called last in Parse, so files read from the tape are not marked as changed.
            for (int i = 0; i < Files.Count; i++)
                Files[i].IsChanged = false;
        }

        private static string Ascii(SmartArray<byte> blk, int from, int len) {
            var sb = new StringBuilder();
            // Each byte becomes the char with the same code; reading stops at the end of the
            // record.
            for (int i = from; i < from + len && i < blk.Length; i++)
                sb.Append((char)blk[i]);
            return sb.ToString();
        }

        /// <summary>
        /// HEAD and DATA records are the word repeated 20 times.
        /// </summary>
        private static bool IsMark(SmartArray<byte> blk, string word) {
            // Byte i must equal character i mod 4 of the word; callers only pass 80-byte records.
            for (int i = 0; i < LabelLength; i++)
                if (blk[i] != (byte)word[i % 4])
                    return false;
            return true;
        }

        /// <summary>
        /// 20 copies of a four-letter word make the 80-byte record that IsMark accepts.
        /// </summary>
        private static byte[] Mark(string word) => Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat(word, LabelLength / 4)));

        /// <summary>
        /// File number in the high 16 bits, sequence in the low 16: number 3 with sequence 1 gives
        /// 196609.
        /// </summary>
        private static uint FileKey(ushort num, ushort seq) => (uint)num * 65536 + seq;

        /// <summary>
        /// A directory file name such as "001001" names the UFD [1,1]; "000000" is [0,0].
        /// </summary>
        private MTBRU1Ufd UfdOf(string directoryFileName) {
            // A name that is not six characters long is taken as [0,0]; the UIC text without
            // brackets finds or adds the UFD under the MFD.
            var name = directoryFileName.Trim();
            if (name.Length != 6)
                name = "000000";
            var uic = new UIC(name);
            return (MTBRU1Ufd)MFD.SearchOrAddDirectory(this, uic.UserIdentificationCode.TrimStart('[').TrimEnd(']'));
        }

        /// <summary>
        /// A file's UFD is its first directory; ParseHeader and AddFile each add exactly one.
        /// </summary>
        private MTBRU1Ufd UfdOf(MTBRU1File file) => (MTBRU1Ufd)file.Directories[0];

        private static string UfdFileName(MTBRU1Ufd ufd) {
            // The UIC word is split into high and low bytes, each written as three octal digits:
            // 0x0108 gives 1 and 8, so the name is 001010.
            var uic = (ushort)ufd.UIC;
            return OctalConverters.Octal(uic / 256, 3) + OctalConverters.Octal(uic % 256, 3);
        }

        private void WriteUfd(ushort num, ushort seq, string name) {
            // Same layout Parse reads the directory name from: tag, file number and sequence,
            // directory name, type DIR and version 1.
            var rec = new BRUUfdRecord_S() { Tag = UfdMark, FileNumber = num, FileSequence = seq, FileVolume = 0, DirectoryName = name, DirectoryType = "DIR", DirectoryVersion = 1, Reserved = new byte[60] };
            MyImage.Write(rec.ToArray());
        }

        /// <summary>
        /// Writes whole 512-byte blocks, up to 8 per record; nothing for no data.
        /// </summary>
        private void WriteBlocks(byte[] data) {
            // Rounded up: 4700 bytes give 10 blocks, written as records of 8 and 2 blocks with the
            // last block zero-padded; empty data writes no record.
            long blocks = (data.Length + BlockLength - 1) / BlockLength;
            for (long b = 0; b < blocks; b += BlocksPerRecord) {
                long count = Math.Min(BlocksPerRecord, blocks - b);
                var rec = new byte[count * BlockLength];
                Array.Copy(data, b * BlockLength, rec, 0, Math.Min(rec.Length, data.Length - b * BlockLength));
                MyImage.Write(new SmartArray<byte>(rec));
            }
        }

        private void WriteLabels(string kind, string setName, string labelDate, long blockCount) {
            // The set name is the file id and its first six characters the file-set id; section
            // and sequence are 1, and the count is six digits, zero for HDR1.
            var label1 = new BRUFileLabel1_S() {
                LabelId = kind + "1", FileId = setName, FileSetId = setName.Length > 6 ? setName.Substring(0, 6) : setName,
                SectionNumber = "0001", SequenceNumber = "0001", Generation = "000100", CreationDate = labelDate,
                ExpirationDate = labelDate, Accessibility = "", BlockCount = blockCount.ToString("D6"), SystemCode = "DECFILE11A", Reserved = ""
            };
            MyImage.Write(label1.ToArray());
            // DEC puts the carriage control at column 37: 'M' for embedded ("internal").
            var label2 = new BRUFileLabel2_S() {
                LabelId = kind + "2", RecordFormat = "U", BlockLength = (PrefixLength + BlocksPerRecord * BlockLength).ToString("D5"),
                RecordLength = (PrefixLength + BlocksPerRecord * BlockLength).ToString("D5"), SystemDependent = new string(' ', 21) + "M",
                BufferOffset = "00", Reserved = ""
            };
            MyImage.Write(label2.ToArray());
        }

        /// <summary>
        /// ANSI label date "cyyddd": c is a space for 19yy and '0' for 20yy.
        /// </summary>
        private static string LabelDate(DateTime date) =>
            (date.Year >= 2000 ? "0" : " ") + (date.Year % 100).ToString("D2") + date.DayOfYear.ToString("D3");

        #region Files (ODS-1 headers, directories and records: ODS1FileSystem's)

        /// <summary>
        /// File numbers 1..5 are the volume's known files (INDEXF.SYS .. CORIMG.SYS).
        /// </summary>
        private const ushort FirstFileNumber = 6;
        /// <summary>
        /// First LBN given to saved files in the headers BRU writes.
        /// </summary>
        private const uint FirstFileLBN = 64;

        /// <summary>
        /// One 512-byte header of the HDRS section: the file it describes, in the UFD the header
        /// follows, named by that UFD's entry for its file id (or by the header itself).
        /// </summary>
        private MTBRU1File ParseHeader(SmartArray<byte> block, MTBRU1Ufd ufd, Dictionary<MTBRU1Ufd, List<byte>> entries) {
            var bytes = block.ToArray();
            // A block that fails the header check, or whose word at byte 2 (the file number) is
            // zero, is rejected with a warning.
            if (!ODS1FileSystem.IsHeaderValid(bytes, 0) || ODS1FileSystem.GetWord(bytes, 2) == 0) {
                informator.Warning($"Invalid file header in {ufd.DirectoryName}");
                return null;
            }
            var header = new MTBRU1FileHeaderWithRef(new SmartArray<byte>(bytes), 0);
            // An extension header goes on the map of the file whose chain names it.
            if (header.M_ESQN != 0) {
                // The owner is the last file read whose header chain ends in this header's file
                // number; its block count is reread once the extension is added.
                var owner = Files.LastOrDefault(f => f.Header.Last_M_EFNU == header.H_FNUM);
                if (owner.IsNotNull()) {
                    owner.Header.AddExtensionHeader(header);
                    owner.BlkCount = owner.Header.Length;
                }
                // The owner goes back to Parse, or null when none matches, in which case the
                // extension is dropped.
                return owner;
            }
            // Refs ties the header to the UFD it was read under.
            header.Refs.Add(ufd);
            // Name, type and version default to the header's ident area; the UFD's entry with the
            // same number and sequence replaces them, volume number included.
            var entry = (fnum: header.H_FNUM, fseq: header.H_FSEQ, rvn: (ushort)0, name: header.I_FNAM.Trim(), type: header.I_FTYP.Trim(), version: header.I_FVER);
            // A UFD without directory entries in this set keeps the names from the header.
            if (entries.TryGetValue(ufd, out var dir)) {
                foreach (var e in ODS1FileSystem.ParseDirectory(dir.ToArray(), dir.Count))
                    if (e.fnum == header.H_FNUM && e.fseq == header.H_FSEQ) {
                        entry = e;
                        break;
                    }
            }
            var file = new MTBRU1File(this) {
                Header = header, FileId = entry.fnum, FileSeqId = entry.fseq, FileThrdId = entry.rvn,
                Name = entry.name, Extension = "." + entry.type, Version = entry.version.Octal(1),
                CreationDateTime = ODS1FileSystem.TextToDate(bytes, bytes[0] * 2 + 25),
                IsDirectory = header.IsDirectory, BlkCount = header.Length, IsChanged = false,
                IsReadonly = (ODS1FileSystem.GetWord(bytes, 10) & 0x0020) != 0
            };
            // Only a contiguous file gets a start LBN, taken from its first map pointer.
            if (header.IsContiguous && header.RPCount > 0)
                file.BlkNum = header.GetRP(0).StartLBN;
            // The Header stream in ODS-1's text form, which a host folder carries back.
            file.HeaderStream = new BFixedBlocksSizeStream() { Type = Stream.Header, IsValid = true, Data = new FixedSizeBlocksImage(ODS1FileSystem.HeaderText(bytes, header)) };
            CheckDoubles(ufd, file);
            ufd.Files.Add(file);
            file.Directories.Add(ufd);
            Files.Add(file);
            return file;
        }

        /// <summary>
        /// Image = the file's blocks as saved; Data = its records by the header's record attributes.
        /// </summary>
        private void SetStreams(MTBRU1File file, byte[] image) {
            // Image keeps the saved blocks with the file's LBN and block count; Data is decoded
            // from those blocks by the header's record attributes.
            file.ImageStream = new BFixedBlocksSizeStream() { Type = Stream.Image, IsValid = true, Data = new FixedSizeBlocksImage(image), BlkNum = file.BlkNum, BlkCount = file.BlkCount };
            file.DataStream = new BFixedBlocksSizeStream() { Type = Stream.Data, IsValid = true, Data = new FixedSizeBlocksImage(ODS1FileSystem.DecodeData(HeaderOf(file), image)) };
        }

        /// <summary>
        /// Header bytes recovered from the Header stream by HeaderBytes; SetStreams and BuildHeader
        /// both work from these.
        /// </summary>
        private static byte[] HeaderOf(MTBRU1File file) => ODS1FileSystem.HeaderBytes(file.HeaderStream.Data.Bytes.ToArray());

        private static byte[] ImageOf(MTBRU1File file) => file.ImageStream.Data.Bytes.ToArray();

        /// <summary>
        /// Image length in blocks, rounded up: 513 bytes count as 2.
        /// </summary>
        private static long BlocksOf(MTBRU1File file) => (ImageOf(file).Length + BlockLength - 1) / BlockLength;

        private List<byte> DirectoryEntries(MTBRU1Ufd ufd, Dictionary<MTBRU1File, ushort> fileIds) {
            // Entries for files whose first directory is this UFD, using the file numbers Render
            // gave and sequence 1.
            var res = new List<byte>();
            foreach (var f in Files.Where(f => UfdOf(f) == ufd))
                res.AddRange(ODS1FileSystem.MakeDirectoryRecord(fileIds[f], 1, 0, f.Name, f.OnlyExtension, VersionOf(f)));
            return res;
        }

        /// <summary>Version text is octal; anything else counts as 1.</summary>
        private static ushort VersionOf(BFile file) {
            // A version of ";12" is read as octal 12, which is 10; an empty, non-octal or zero
            // version gives 1.
            var version = (file.Version ?? string.Empty).TrimStart(';');
            return version.Length > 0 && version.IsUInt16Octal() && version.Octal() != 0 ? version.Octal() : (ushort)1;
        }

        /// <summary>
        /// The file's headers as BRU writes them: its header and ident areas with this set's file id
        /// and owner, and a map of contiguous LBNs from lbn; pointers past one header's map area go
        /// on in extension headers numbered from extFnum.
        /// </summary>
        private static byte[] BuildHeader(MTBRU1File file, ushort fnum, ushort fseq, ushort uic, uint lbn, ushort extFnum) {
            var template = HeaderOf(file);
            // The owner UIC word at byte 8 is set to the UFD's.
            ODS1FileSystem.PutWord(template, 8, uic);
            var runs = new List<(uint Lbn, uint Count)>();
            // Map runs hold at most 256 blocks: 600 blocks from LBN 64 give (64,256), (320,256)
            // and (576,88).
            for (long done = 0, blocks = BlocksOf(file); done < blocks; done += 256)
                runs.Add((lbn + (uint)done, (uint)Math.Min(256, blocks - done)));
            var res = new List<byte>();
            // Each header holds up to max runs. The first uses fnum, and header h uses extFnum + h
            // - 1; every header but the last links to the next by number and fseq. An empty file
            // still gets one header.
            for (int h = 0, first = 0, max = ODS1FileSystem.MapWords / 2; h == 0 || first < runs.Count; h++, first += max) {
                int count = Math.Min(max, runs.Count - first);
                bool more = first + count < runs.Count;
                res.AddRange(ODS1FileSystem.MakeHeader(template, h == 0 ? fnum : (ushort)(extFnum + h - 1), fseq, (byte)h, runs, first, count, more ? (ushort)(extFnum + h) : (ushort)0, more ? fseq : (ushort)0));
            }
            return res.ToArray();
        }

        /// <summary>
        /// Home block of the saved volume when the set has none.
        /// </summary>
        private static byte[] BuildHomeBlock(string volume) =>
            ODS1FileSystem.MakeHomeBlock(1, 2, 16, volume, 0x0101, ODS1FileSystem.DateToText(WDateTime.Convert(DateTime.Now)));

        private static byte[] NoBootBlock() => new byte[BlockLength];

        private string DirectoryEntryAsText(MTBRU1File file) {
            // Used blocks come from EffectiveLength, rounded up, and are shown against the
            // header's allocated length, followed by C for contiguous and the creation date and
            // time when one is set.
            long used = (file.EffectiveLength + BlockLength - 1) / BlockLength;
            var name = $"{file.Name}{file.Extension};{file.Version}";
            var date = file.CreationDateTime.Date.HasDate ? $"{file.CreationDateTime.Date.DisplayDate} {file.CreationDateTime.Time.DisplayHourMin}" : string.Empty;
            return $"{name.PadRight(isWideListing ? 20 : 16)} {used + ".",7}/{file.Header.Length + ".",-7} {(file.Header.IsContiguous ? "C" : " ")} {date}";
        }

        public override string[] FileOrder() => ODS1FileSystem.ODS1FileOrder;

        /// <summary>
        /// Host name is the name plus the extension; an empty name becomes "_".
        /// </summary>
        public override string ToHostFileName(BFile file, string streamName) {
            // The stream name is not used, so every stream of a file maps to the same host name.
            string name = Ru.RenleRen.Windows.WindowsFSUtils.Utils.CheckSpecialNames(file.Name.Trim());
            return (name.Length == 0 ? "_" : name) + file.Extension.Trim();
        }

        /// <summary>
        /// A host file goes into [1,1]; a meta file replaces the meta file (the boot block is the
        /// saved volume's).
        /// </summary>
        public override StatusCode Put(string hostFileName, DateTime hostFileDate, bool isReadonly, byte[] data) {
            // A positive index means the host name matched a meta file, which replaces the stored
            // one; the boot block is taken only when it is exactly 512 bytes.
            int fileIndex = MetaFiles.CheckAndCreate(hostFileName, this, data, out MetaFile meta);
            if (fileIndex > 0) {
                MyMetaFiles[fileIndex] = meta;
                if (meta.Type == MetaFileTypes.BootBlock && data.Length == BlockLength)
                    BootBlock.Data = new FixedSizeBlocksImage(data);
                return StatusCode.OK;
            }
            // Other host files become [1,1] files with version 1 and no header, so AddFile stores
            // them as fixed 512-byte records.
            Ru.RenleRen.Windows.WindowsFSUtils.Utils.FileNameFromHost(hostFileName, 9, 3, out string fileName, out string fileExtension);
            return AddFile(UfdOf("001001"), fileName, fileExtension, "1", WDateTime.Convert(hostFileDate), null, data, null);
        }

        /// <summary>
        /// Meta files replace the meta file; other files go into the UFD their directory names,
        /// [1,1] when none. A file with an ODS-1 header keeps its attributes and image.
        /// </summary>
        public override StatusCode Put(BFile file) {
            // A meta file must be a MetaFile whose type indexes MyMetaFiles; anything else raises
            // InvalidDataException.
            if (file.Directories.Count == 1 && file.Directories[0].IsMetaDirectory) {
                if (file is not MetaFile metaFile)
                    throw new InvalidDataException(file.FullName);
                int metaIdx = (int)metaFile.Type;
                if (metaIdx >= MyMetaFiles.Length)
                    throw new InvalidDataException($"{file.FullName} - '{metaFile.Type}'");
                MyMetaFiles[metaIdx] = metaFile;
                if (metaFile.Type == MetaFileTypes.BootBlock && metaFile.FixedDataStream.IsNotNull())
                    BootBlock.Data = new FixedSizeBlocksImage(metaFile.FixedDataStream.Data.ToArray());
                return StatusCode.OK;
            }
            // The first directory that is a UIC, or none, names the UFD.
            MTBRU1Ufd ufd = null;
            string errDir = string.Empty;
            // The first directory that is empty, lost-and-found, unnamed or not a named directory
            // picks the UFD; named directories are skipped, and their name is kept for the
            // warning.
            for (int i = 0; ufd.IsNull() && i < file.Directories.Count; i++) {
                BDirectory dir = file.Directories[i];
                string dirName = dir.DirectoryName.TrimStart('[').TrimEnd(']');
                errDir = dir.DirectoryName;
                if (dirName.IsNullOrEmpty() || dir.IsLostAndFoundDirectory)
                    ufd = UfdOf("001001");
                else if (UserFilesDirectory.IsNoNamed(dirName) || !UserFilesDirectory.IsNamed(dirName))
                    ufd = (MTBRU1Ufd)MFD.SearchOrAddDirectory(this, new UIC(dirName).UserIdentificationCode.TrimStart('[').TrimEnd(']'));
            }
            if (file.Directories.Count == 0)
                ufd = UfdOf("001001");
            // When only named directories were given, the file is skipped with a warning, yet OK
            // is returned.
            if (ufd.IsNull()) {
                informator.Warning($"{nameof(MTBRU1FileSystem)} does not support directory {errDir}");
                return StatusCode.OK;
            }
            Ru.RenleRen.Windows.WindowsFSUtils.Utils.FileNameFromHost(file.FileName, 9, 3, out string fileName, out string fileExtension);
            // A missing Data stream counts as empty; a missing Header or Image stays null, and
            // AddFile picks its path from that.
            byte[] data = file.GetStream(Stream.Data)?.Data?.ToArray() ?? new byte[0];
            byte[] header = file.GetStream(Stream.Header)?.Data?.ToArray();
            byte[] image = file.GetStream(Stream.Image)?.Data?.ToArray();
            if (header.IsNotNull())
                header = ODS1FileSystem.HeaderBytes(header);
            return AddFile(ufd, fileName, fileExtension, file.Version, file.CreationDateTime, header, data, image);
        }

        /// <summary>
        /// Adds a file to a UFD. With a valid ODS-1 header its attributes and image are kept; else the
        /// data becomes fixed 512-byte records whose end of file is its length.
        /// </summary>
        private StatusCode AddFile(MTBRU1Ufd ufd, string name, string ext, string version, WDateTime date, byte[] header, byte[] data, byte[] image) {
            var file = new MTBRU1File(this) { Name = name, Extension = ext, Version = version };
            // A header's own version, when it has one, comes before the host file's.
            ushort ver = header.IsNotNull() && ODS1FileSystem.GetWord(header, header[0] * 2 + 8) != 0 ? ODS1FileSystem.GetWord(header, header[0] * 2 + 8) : VersionOf(file);
            // Names and extensions are compared without regard to case; a match on name, type and
            // version returns FileSystemDuplicate and adds nothing.
            foreach (BFile f in ufd.Files)
                if (f.Name.IsCIEQ(name) && f.Extension.IsCIEQ(ext) && VersionOf(f) == ver)
                    return informator.Set(StatusCode.FileSystemDuplicate, $"Duplicate filename {ufd.DirectoryName}{name}{ext};{ver.Octal(1)}");
            byte[] template;
            if (header.IsNotNull()) {
                // Only the first 512 bytes serve as the template; extension headers are rebuilt
                // below.
                template = header.Take(BlockLength).ToArray();
                if (image.IsNull()) {
                    // Without an image, the data is encoded by the header's record attributes and
                    // the end of file at byte 14 is set to the encoded length.
                    image = ODS1FileSystem.EncodeData(template, data);
                    ODS1FileSystem.SetEndOfFile(template, 14, image.Length);
                }
            } else {
                // Without a header, attributes are made for fixed 512-byte records with the end of
                // file set from the data length, and a template is owned by the UFD's UIC; the
                // data is stored as it is.
                var ufat = new byte[32];
                ufat[0] = (byte)RecordTypes.R_FIX;
                ODS1FileSystem.PutWord(ufat, 2, BlockLength);
                ODS1FileSystem.SetEndOfFile(ufat, 0, data.Length);
                template = ODS1FileSystem.MakeTemplate((ushort)ufd.UIC, 0xE000, 0, 0, ufat, name, ext.TrimStart('.'), ver, ODS1FileSystem.DateToText(date));
                image = data;
            }
            // The image is padded to whole blocks, so 700 bytes become 1024.
            var padded = new byte[(image.Length + BlockLength - 1) / BlockLength * BlockLength];
            image.CopyTo(padded, 0);
            ODS1FileSystem.SetIdent(template, name, ext.TrimStart('.'), ver);
            // Writes the padded block count into the template at byte 18.
            ODS1FileSystem.PutDWord(template, 14 + 4, padded.Length / BlockLength);
            // The checksum of the first 255 words goes into the last word and must come after
            // every other change to the template.
            ODS1FileSystem.PutWord(template, 510, ODS1FileSystem.CheckSum(template, 255));
            file.Version = ver.Octal(1);
            file.CreationDateTime = ODS1FileSystem.TextToDate(template, template[0] * 2 + 25);
            file.HeaderStream = new BFixedBlocksSizeStream() { Type = Stream.Header, IsValid = true, Data = new FixedSizeBlocksImage(template) };
            file.ImageStream = new BFixedBlocksSizeStream() { Type = Stream.Image, IsValid = true, Data = new FixedSizeBlocksImage(padded) };
            // The headers as Render writes them, so that their accessors give the file's map.
            var headers = BuildHeader(file, 0, 0, (ushort)ufd.UIC, FirstFileLBN, 0);
            // The first block becomes the main header, and each further block becomes one of its
            // extension headers.
            file.Header = new MTBRU1FileHeaderWithRef(new SmartArray<byte>(headers.Take(BlockLength).ToArray()), 0);
            for (int h = BlockLength; h < headers.Length; h += BlockLength)
                file.Header.AddExtensionHeader(new MTBRU1FileHeaderWithRef(new SmartArray<byte>(headers.Skip(h).Take(BlockLength).ToArray()), 0));
            file.Header.Refs.Add(ufd);
            file.IsDirectory = file.Header.IsDirectory;
            file.BlkCount = file.Header.Length;
            // Data is decoded again from the padded image, so it matches what Render writes.
            file.DataStream = new BFixedBlocksSizeStream() { Type = Stream.Data, IsValid = true, Data = new FixedSizeBlocksImage(ODS1FileSystem.DecodeData(template, padded)) };
            CheckDoubles(ufd, file);
            ufd.Files.Add(file);
            file.Directories.Add(ufd);
            Files.Add(file);
            return StatusCode.OK;
        }

        #endregion

        /// <summary>
        /// Takes the backup set's name, volume and date from a volume info meta file put from
        /// another BRU set.
        /// </summary>
        private void ReadVolumeInfoMeta() {
            MetaFile meta = MyMetaFiles[(int)MetaFileTypes.VolumeInfo];
            // Reads the keys RenderVolumeInfo writes; the last value of each key wins, and a set
            // without a name is not added.
            if (meta.IsNull() || meta.TextStream.IsNull())
                return;
            var set = (Name: string.Empty, Volume: string.Empty, Date: string.Empty);
            for (int i = 0; i < meta.TextStream.Data.StringCount; i++) {
                string line = meta.TextStream.Data[i];
                if (line.StartsWith("backup_set="))
                    set.Name = line.Substring(11).Trim();
                else if (line.StartsWith("volume_name="))
                    set.Volume = line.Substring(12).Trim();
                else if (line.StartsWith("backup_date="))
                    set.Date = line.Substring(12).Trim();
            }
            if (set.Name.Length > 0)
                Sets.Add(set);
        }

        private void RenderMetaInfo(MetaFile outFile) {
            List<string> content = new(Files.Count);
            // One line per file index, naming each file with its double count.
            for (int fi = 0; fi < Files.Count; fi++)
                content.Add($@"File[{fi}]={Files[fi].FullNameWithDoubleCount}");
            outFile.TextStream = new BTextStream { Type = Stream.Text };
            outFile.TextStream.Data.Add(content);
            outFile.TextStream.IsValid = true;
        }

        private void RenderOrderInfo(MetaFile outFile) {
            List<string> content = new(Files.Count);
            // Full names in Files order, the list SortFiles hands to FileSort.
            for (int fi = 0; fi < Files.Count; fi++)
                content.Add(Files[fi].FullNameWithDoubleCount);
            outFile.TextStream = new BTextStream { Type = Stream.Text };
            outFile.TextStream.Data.Add(content);
            outFile.TextStream.IsValid = true;
        }

        private void RenderVolumeInfo(MetaFile outFile) {
            List<string> content = new(Files.Count);
            // A comment header, then each set's keys in the form ReadVolumeInfoMeta reads, the
            // record count, one line per file and the record descriptions Parse gathered.
            content.Add($@"# {outFile.FileName} - info about BRU backup on {deviceInfo.DeviceName} device.");
            content.Add(@"# Produced by MTBRU1FileSystem");
            content.Add(string.Empty);
            foreach (var set in Sets) {
                content.Add($@"# Backup set");
                content.Add($@"backup_set={set.Name}");
                content.Add($@"volume_name={set.Volume}");
                content.Add($@"backup_date={set.Date}");
            }
            content.Add($@"# Records on device");
            content.Add($@"nblockcount={MyImage.BlocksCount}");
            content.Add(string.Empty);
            for (int fi = 0; fi < Files.Count; fi++) {
                var file = Files[fi];
                content.Add($@"# File {fi,-4} {file.FullName,-22}     Blocks {BlocksOf(file),8}");
            }
            content.Add(string.Empty);
            // Record descriptions are written together with the bad blocks.
            BlockDesc.Render(content, BadBlocks);
            outFile.TextStream = new BTextStream { Type = Stream.Text };
            outFile.TextStream.Data.Add(content);
            outFile.TextStream.IsValid = true;
        }
    }
}
