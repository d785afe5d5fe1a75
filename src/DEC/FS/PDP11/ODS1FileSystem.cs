/*
 * Reads and writes a Files-11 ODS-1 volume held in a block image. Parse finds the home block and
 * loads every file header the index bitmap marks in use. It then chains extension headers to their
 * primaries, counts free blocks in the storage bitmap, and turns the MFD and each UFD it lists
 * into ODS1File objects; headers that no directory names go to a lost-and-found directory. The Put
 * methods only add files to UFDs in memory. Render then rebuilds the whole image from the files
 * and meta files, and Init resets all shared state first through Parse and Zero.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.DEC.Common.PDP11;
using Ru.RenleRen.DEC.OS.PDP11;
using Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.Std;
using Ru.RenleRen.Support.SupportLibs;
using Ru.RenleRen.Types;
using Stream = Ru.RenleRen.Common.FS.Stream;
using WindowsFSUtils = Ru.RenleRen.Windows.WindowsFSUtils.Utils;

#endregion

namespace Ru.RenleRen.DEC.FS.PDP11
{
  /// <summary>
  /// Files-11 ODS-1 volume: home block, index file with file headers, storage bitmap, MFD and UFDs.
  /// </summary>
  public class ODS1FileSystem : ImageBasedFileSystem
  {
    #region Constants

    /// <summary>Block size of the volume.</summary>
    protected const Int32 BlockSize = ODS1Definitions.ODS1BlockSize;
    /// <summary>Structure level of the volume and of a file header (0401).</summary>
    protected const UInt16 StructureLevel = 0x0101;
    /// <summary>Advisory structure level of a volume with a multi-header index file (0402).</summary>
    protected const UInt16 StructureLevel2 = 0x0102;
    /// <summary>Offset of the ident area in words (027).</summary>
    protected const Byte IdentOffset = 23;
    /// <summary>Offset of the map area in words (056).</summary>
    protected const Byte MapOffset = 46;
    /// <summary>Map words available in a header (0314): 102 format-1 retrieval pointers.</summary>
    protected internal const Byte MapWords = 204;
    /// <summary>Directory record length.</summary>
    protected const Int32 DirRecordSize = 16;
    /// <summary>Default file protection [RWED,RWED,RWED,R] (0160000).</summary>
    protected const UInt16 DefaultFileProtection = 0xE000;
    /// <summary>Default volume owner [1,1].</summary>
    protected const UInt16 DefaultOwner = 0x0101;
    /// <summary>Default volume label.</summary>
    protected const String DefaultVolumeName = "ODS1";

    /// <summary>Names of the reserved files 1..5.</summary>
    protected static readonly String[] ReservedNames = { "INDEXF.SYS", "BITMAP.SYS", "BADBLK.SYS", "000000.DIR", "CORIMG.SYS" };

    /// <summary>Order of the meta files among the host files.</summary>
    public static readonly String[] ODS1FileOrder = {
      MetaFiles.Get(MetaFileTypes.VolumeInfo).RegExpressionName,
      MetaFiles.Get(MetaFileTypes.BootBlock).RegExpressionName,
    };
    #endregion Constants

    #region Variables

    /// <summary>
    /// Supplies the filesystem block size and block count, and through Parent the device.
    /// </summary>
    private readonly ODS1FSInfo fsInfo;
    /// <summary>
    /// Its block size sets the ratio BlocksInfo is built with, and its name appears in the volume
    /// info text.
    /// </summary>
    private readonly BlockDeviceInfo deviceInfo;
    /// <summary>
    /// Records which file owns each block. Parse fills it and RenderVolumeInfo prints it.
    /// </summary>
    private BlocksInfo BlockDesc;
    /// <summary>
    /// Root directory; UFDs hang under it and are found or created by UIC text through
    /// SearchOrAddDirectory.
    /// </summary>
    private ODS1Ufd MFD;
    /// <summary>
    /// User files, in the order Get indexes them. Reserved files 1..5 and UFD directory files are
    /// kept out, so only plain files are listed and rendered as user files.
    /// </summary>
    private List<ODS1File> Files;
    /// <summary>
    /// The content of block 0: Parse captures it, a one-block boot meta file replaces it, and
    /// Render writes it back.
    /// </summary>
    private BFixedBlocksSizeStream BootBlock;
    /// <summary>Headers in use by file number, extension headers included.</summary>
    private SortedDictionary<UInt16, ODS1FileHeaderWithRef> Headers;

    // Home block values.
    private String volumeName;
    /// <summary>
    /// Packed UIC, with the group in the high byte and the member in the low byte, as MakeHomeBlock
    /// prints it.
    /// </summary>
    private UInt16 volumeOwner;
    private UInt16 volumeLevel;
    /// <summary>
    /// Size of the index bitmap in blocks; the fixed headers 1..16 start right after the bitmap.
    /// </summary>
    private UInt16 indexBitmapSize;
    private UInt32 indexBitmapLBN;
    /// <summary>
    /// Upper bound of the file-number scan over the index bitmap in Parse.
    /// </summary>
    private UInt16 maxFiles;
    /// <summary>
    /// Defaults to 1, which is both the first place Parse looks and where Render writes the home
    /// block.
    /// </summary>
    private Int64 homeBlockLBN;
    private String volumeDate;
    /// <summary>
    /// Taken from the storage bitmap by Parse, or from Render's own count of the blocks it left
    /// unallocated.
    /// </summary>
    private Int64 freeBlocks;
    #endregion Variables

    #region Constructor
    /// <summary>
    /// The image block size is set before Init runs, because Init sizes BlocksInfo from
    /// MyImage.BlocksCount.
    /// </summary>
    public ODS1FileSystem(IInformator pInformator, ODS1FSInfo fsInfo, Boolean isReadonly, BlocksImage data, BoolArray changedBlocksFlags, BadBlockInfo[] badBlocks, Boolean pIsDDMayBePatched)
      : base(pInformator, data, changedBlocksFlags, isReadonly, badBlocks)
    {
      deviceInfo = fsInfo.Parent;
      this.fsInfo = fsInfo;
      MyImage.SetBlockSize(fsInfo.BlockSize);
      Init();
    }
    #endregion Constructor

    #region BFileSystem methods

    public override FileSystem FileSystem => FileSystem.ODS1;

    /// <summary>
    /// Each file exposes its decoded data, its header dump and its raw allocated blocks.
    /// </summary>
    public override Stream Streams => Stream.Data | Stream.Header | Stream.Image;

    /// <summary>
    /// Counts user files only; meta files are reached through negative indices in Get.
    /// </summary>
    public override Int32 FilesCount => Files.Count;

    /// <summary>
    /// Returns every parse and layout field to an empty volume with the default label and owner.
    /// The constructor, Parse and Zero all call it, so nothing from an earlier parse survives.
    /// </summary>
    public override void Init()
    {
      // The second argument is how many device blocks make up one filesystem block.
      BlockDesc = new BlocksInfo(MyImage.BlocksCount, fsInfo.BlockSize / deviceInfo.BlockSize, deviceInfo);
      MFD = new ODS1Ufd(this, ODS1FSInfo.RootDirectoryName);
      Files = new List<ODS1File>();
      Headers = new SortedDictionary<UInt16, ODS1FileHeaderWithRef>();
      BootBlock = new BFixedBlocksSizeStream { Type = Stream.Fixed, Data = new FixedSizeBlocksImage(BlockSize) };
      volumeName = DefaultVolumeName;
      volumeOwner = DefaultOwner;
      volumeLevel = StructureLevel;
      indexBitmapSize = 0;
      indexBitmapLBN = 0;
      maxFiles = 0;
      homeBlockLBN = 1;
      volumeDate = String.Empty;
      freeBlocks = 0;
    }

    /// <summary>
    /// Drops the collections. Any member that uses them fails until Init runs again.
    /// </summary>
    public override void Destroy()
    {
      BlockDesc = null;
      MFD = null;
      Files = null;
      Headers = null;
      BootBlock = null;
    }

    /// <summary>
    /// Reads the home block, the index file, the storage bitmap, the MFD and every UFD it lists.
    /// </summary>
    public override StatusCode Parse()
    {
      // Starts from a clean state, so that a failed parse leaves an empty volume rather than a
      // partial one.
      Init();
      Int64 volBlocks = VolumeBlocks;
      // Volumes of fewer than three blocks are rejected before any block is read.
      if (volBlocks < 3)
        return informator.Set(StatusCode.FileSystemFormatError, "Volume too small for ODS-1");

      // The home block is the first good one of LBN 1, 256, 512, ...
      Byte[] home = null;
      // Candidates are LBN 1, 256, 512, 768 and so on. The home.IsNull test ends the loop at the
      // first valid block, so a 600-block volume tries 1, 256 and 512 at most.
      for (Int64 lbn = 1; lbn < volBlocks && home.IsNull(); lbn = lbn == 1 ? 256 : lbn + 256)
      {
        Byte[] blk = MyImage.BlkGetBytes(lbn, BlockSize);
        if (IsHomeBlockValid(blk))
        {
          home = blk;
          homeBlockLBN = lbn;
        }
      }
      if (home.IsNull())
        return informator.Set(StatusCode.FileSystemFormatError, "No valid ODS-1 home block");

      // The offsets match what MakeHomeBlock writes: bitmap size at 0, bitmap LBN as two words at
      // 2, max files at 6, level at 12, name at 14, owner at 30.
      indexBitmapSize = GetWord(home, 0);
      indexBitmapLBN = GetDWord(home, 2);
      maxFiles = GetWord(home, 6);
      volumeLevel = GetWord(home, 12);
      volumeName = Encoding.ASCII.GetString(home, 14, 12).TrimEnd('\0', ' ');
      volumeOwner = GetWord(home, 30);
      volumeDate = Encoding.ASCII.GetString(home, 60, 13).TrimEnd('\0', ' ');

      // Block 0 is kept whatever it holds; Get offers it as a meta file only when it is not all
      // zero.
      BootBlock.Data = new FixedSizeBlocksImage(MyImage.BlkGetBytes(0, BlockSize));

      // Index file: its header is the first one after the index bitmap.
      Byte[] indexBitmap = MyImage.BlkGetBytes(indexBitmapLBN, indexBitmapSize * BlockSize);
      // File 1 is one of the first 16 headers, so its position comes straight from the bitmap
      // location and no index header is needed yet.
      ODS1FileHeaderWithRef indexHeader = ReadHeader(1, null);
      if (indexHeader.IsNull())
        return informator.Set(StatusCode.FileSystemFormatError, "Invalid header of INDEXF.SYS");

      // File n uses bit (n-1)%8, counted from the least significant bit, of byte (n-1)/8. File 10,
      // for example, is bit 1 of byte 1. The scan stops at maxFiles or at the end of the bitmap,
      // whichever comes first.
      for (Int32 n = 1; n <= maxFiles && (n - 1) / 8 < indexBitmap.Length; n++)
      {
        if ((indexBitmap[(n - 1) / 8] & (1 << ((n - 1) % 8))) == 0)
          continue;
        // Header 1 is already read and checked, so it is reused rather than read twice.
        ODS1FileHeaderWithRef header = n == 1 ? indexHeader : ReadHeader((UInt16)n, indexHeader);
        // An unreadable header only raises a warning; its file later shows up in a directory as
        // having no header.
        if (header.IsNotNull())
          Headers[(UInt16)n] = header;
        else
          informator.Warning($"Header of file {n} is invalid");
      }

      // Extension headers are chained to the header that names them.
      HashSet<UInt16> extensions = new HashSet<UInt16>();
      foreach (KeyValuePair<UInt16, ODS1FileHeaderWithRef> kv in Headers)
      {
        // A nonzero segment number marks an extension header. It is only recorded here, and later
        // kept out of the lost-and-found pass.
        if (kv.Value.M_ESQN != 0)
        {
          extensions.Add(kv.Key);
          continue;
        }
        ODS1FileHeaderWithRef header = kv.Value;
        // Holds the primary's own number, so a chain that loops back to it, or to any header
        // already visited, ends the walk.
        HashSet<UInt16> seen = new HashSet<UInt16> { kv.Key };
        UInt16 efnu = header.M_EFNU;
        UInt16 efsq = header.M_EFSQ;
        while (efnu != 0 && seen.Add(efnu))
        {
          // The link must name a loaded header whose own file number and sequence number match it.
          // If not, the walk stops, and the extensions attached so far stay attached.
          if (!Headers.TryGetValue(efnu, out ODS1FileHeaderWithRef ext) || ext.H_FNUM != efnu || ext.H_FSEQ != efsq)
          {
            informator.Warning($"File {kv.Key}: extension header {efnu} is missing or wrong");
            break;
          }
          header.AddExtensionHeader(ext);
          efnu = ext.M_EFNU;
          efsq = ext.M_EFSQ;
        }
      }

      // Storage bitmap: VBN 1 is the storage control block, bit set = block free.
      freeBlocks = 0;
      // File 2 is the storage bitmap. Without it freeBlocks stays 0 and nothing else fails.
      if (Headers.TryGetValue(2, out ODS1FileHeaderWithRef bitmapHeader))
      {
        Byte[] bitmap = ReadImage(bitmapHeader);
        // The first 512 bytes are skipped. Block b is bit b%8 of byte 512+b/8, so block 10 is bit
        // 2 of byte 513. Counting stops at the volume size or at the end of the bitmap data.
        for (Int64 b = 0; b < volBlocks && BlockSize + b / 8 < bitmap.Length; b++)
        {
          if ((bitmap[BlockSize + b / 8] & (1 << (Int32)(b % 8))) != 0)
            freeBlocks++;
        }
      }

      // MFD and the UFDs it lists.
      Dictionary<UInt16, ODS1File> byNumber = new Dictionary<UInt16, ODS1File>();
      // File 4 is the MFD. Without it, no directory and no file can be listed.
      if (!Headers.TryGetValue(4, out ODS1FileHeaderWithRef mfdHeader))
        return informator.Set(StatusCode.FileSystemFormatError, "No MFD header");
      List<(UInt16 fnum, UInt16 fseq, UInt16 rvn, String name, String type, UInt16 version)> mfdEntries = ReadDirectory(mfdHeader);
      foreach (var entry in mfdEntries)
      {
        // Reserved files 1..5, including the MFD's entry for itself, are linked into the MFD but
        // not added to Files.
        ODS1File file = AddParsedFile(MFD, entry, byNumber, entry.fnum > 5);
        if (file.IsNull())
          continue;
        // A DIR entry whose name is a six-digit UIC becomes a UFD. Its file leaves Files, so
        // directory files never appear among the user files.
        if (entry.type == "DIR" && entry.fnum != 4 && UserFilesDirectory.IsNoNamed(entry.name))
        {
          file.IsDirectory = true;
          Files.Remove(file);
          // The first three digits are the group and the last three the member, each parsed as
          // octal and printed again. "001002", for example, becomes "1,2".
          String uic = entry.name.Substring(0, 3).Octal().Octal(1) + "," + entry.name.Substring(3, 3).Octal().Octal(1);
          ODS1Ufd ufd = (ODS1Ufd)MFD.SearchOrAddDirectory(this, uic);
          // Every record of the UFD becomes a user file of that UFD. A file already met under
          // another directory is only linked to this one.
          foreach (var ufdEntry in ReadDirectory(file.Header))
            AddParsedFile(ufd, ufdEntry, byNumber, true);
        }
      }

      // Headers no directory names go to the lost and found directory.
      foreach (KeyValuePair<UInt16, ODS1FileHeaderWithRef> kv in Headers)
      {
        // Numbers up to 5, extension headers and headers already named by some directory are all
        // skipped.
        if (kv.Key > 5 && !extensions.Contains(kv.Key) && !byNumber.ContainsKey(kv.Key))
        {
          // The lost-and-found directory is created only when the first unnamed header is met.
          ODS1Ufd lost = (ODS1Ufd)MFD.SearchOrAddDirectory(this, "@LostAndFound@");
          // The name, type and version come from the header's own ident area. The sequence is the
          // header's own, so the check in AddParsedFile always passes.
          AddParsedFile(lost, (kv.Key, kv.Value.H_FSEQ, 0, kv.Value.I_FNAM.Trim(), kv.Value.I_FTYP.Trim(), kv.Value.I_FVER), byNumber, true);
        }
      }

      // Blocks in use.
      foreach (KeyValuePair<UInt16, ODS1File> kv in byNumber)
      {
        // Every file that has a header is covered here, reserved files and directories included.
        // Runs that reach past the image end are cut at the last image block.
        ODS1FileHeaderWithRef header = kv.Value.Header;
        for (UInt16 i = 0; i < header.RPCount; i++)
        {
          (UInt32 lbn, UInt32 count) = header.GetRP(i);
          for (UInt32 j = 0; j < count && lbn + j < MyImage.BlocksCount; j++)
            BlockDesc.Set(lbn + j, kv.Value.FullName, String.Empty, kv.Key);
        }
      }

      // Called last, because it reads the retrieval pointers of every file in Files.
      MarkFilesAsChanged();
      return StatusCode.OK;
    }

    public override StatusCode Zero()
    {
      // With Files empty, Render lays out a volume that holds only the reserved files.
      Init();
      return Render();
    }

    public override BFile Get(Int32 fileIdx)
    {
      BFile result = null;
      // Negative indices name meta files. Each one is built again on every call from the current
      // state, inside its meta directory.
      if (fileIdx < 0)
      {
        MetaFileDescription mf = MetaFiles.Get(fileIdx);
        if (mf.IsNotNull())
        {
          ODS1Ufd dir = (ODS1Ufd)MFD.SearchOrAddDirectory(this, mf.DirectoryName);
          MetaFile outFile = new MetaFile(this, mf.Type) { Name = mf.FileName, Extension = mf.ExtensionName };
          outFile.Directories.Add(dir);
          outFile.IsFixed = true;
          switch (mf.Type)
          {
            case MetaFileTypes.MetaInfo:
              // The MetaInfo text lists each user file with its index. The OrderInfo text below
              // lists the names that SortFiles later orders Files by.
              RenderText(outFile, Files.Select((f, i) => $"File[{i}]={f.FullName}").ToList());
              result = outFile;
              break;
            case MetaFileTypes.OrderInfo:
              RenderText(outFile, Files.Select(f => f.FullNameWithDoubleCount).ToList());
              result = outFile;
              break;
            case MetaFileTypes.VolumeInfo:
              RenderVolumeInfo(outFile);
              result = outFile;
              break;
            case MetaFileTypes.BootBlock:
              // An all-zero block 0 yields no boot meta file, and the method returns null for it.
              if (BootBlock.Data.IsNotNull() && !BootBlock.Data.Bytes.IsArrayEqual(0))
              {
                outFile.IsFixed = false;
                outFile.FixedDataStream = BootBlock;
                outFile.FixedDataStream.IsValid = true;
                result = outFile;
              }
              break;
          }
        }
      }
      else if (fileIdx < Files.Count)
      {
        result = Files[fileIdx];
      }
      return result;
    }

    /// <summary>
    /// A host file goes into [1,1] as fixed 512-byte records.
    /// </summary>
    public override StatusCode Put(String hostFileName, DateTime hostFileDate, Boolean isReadonly, Byte[] data)
    {
      // A host file recognised as a meta file goes into its slot instead of onto the volume.
      Int32 metaIdx = MetaFiles.CheckAndCreate(hostFileName, this, data, out MetaFile metaFile);
      if (metaIdx > 0)
      {
        MyMetaFiles[metaIdx] = metaFile;
        return StatusCode.OK;
      }
      // Host names are cut to nine name characters and three type characters.
      WindowsFSUtils.FileNameFromHost(hostFileName, 9, 3, out String name, out String ext);
      ODS1Ufd ufd = (ODS1Ufd)MFD.SearchOrAddDirectory(this, "1,1");
      // A host file always lands in [1,1] as version 1 with no header, so AddFile turns it into
      // fixed 512-byte records.
      return AddFile(ufd, name, ext, "1", WDateTime.Convert(hostFileDate), null, data, null);
    }

    /// <summary>
    /// Meta files replace the volume's own; other files go into the UFD of their directory, [1,1]
    /// when they have none. A file with an ODS-1 header keeps its attributes and image.
    /// </summary>
    public override StatusCode Put(BFile file)
    {
      // A file that sits only in a meta directory replaces the slot matching its type. A file that
      // is not a MetaFile, or whose type lies past the slots, throws.
      if (file.Directories.Count == 1 && file.Directories[0].IsMetaDirectory)
      {
        MetaFile metaFile = file as MetaFile;
        if (metaFile.IsNull())
          throw new InvalidDataException(file.FullName);
        Int32 idx = (Int32)metaFile.Type;
        if (idx >= MyMetaFiles.Length)
          throw new InvalidDataException($"{file.FullName} - '{metaFile.Type}'");
        MyMetaFiles[idx] = metaFile;
        // Only a boot block of one whole block fits block 0.
        if (metaFile.Type == MetaFileTypes.BootBlock && metaFile.FixedDataStream.IsNotNull() && metaFile.FixedDataStream.Data.ToArray().Length == BlockSize)
          BootBlock.Data = new FixedSizeBlocksImage(metaFile.FixedDataStream.Data.ToArray());
        return StatusCode.OK;
      }

      // The first directory that is a UIC, or none, names the UFD.
      ODS1Ufd ufd = null;
      String errDir = String.Empty;
      // The first directory that can be placed wins. An empty name or lost-and-found means [1,1],
      // a UIC means its UFD, and the root UIC means the MFD. Named directories are passed over,
      // and errDir keeps the last one tried for the warning.
      for (Int32 i = 0; ufd.IsNull() && i < file.Directories.Count; i++)
      {
        BDirectory dir = file.Directories[i];
        String dirName = dir.DirectoryName.TrimStart('[').TrimEnd(']');
        errDir = dir.DirectoryName;
        if (dirName.IsNullOrEmpty() || dir.IsLostAndFoundDirectory)
          ufd = (ODS1Ufd)MFD.SearchOrAddDirectory(this, "1,1");
        else if (UserFilesDirectory.IsNoNamed(dirName))
          ufd = (ODS1Ufd)MFD.SearchOrAddDirectory(this, new UIC(dirName).UserIdentificationCode.TrimStart('[').TrimEnd(']'));
        else if (!UserFilesDirectory.IsNamed(dirName))
          ufd = new UIC(dirName).UserIdentificationCode == ODS1FSInfo.RootDirectoryName ? MFD : (ODS1Ufd)MFD.SearchOrAddDirectory(this, new UIC(dirName).UserIdentificationCode.TrimStart('[').TrimEnd(']'));
      }
      // A file that has no directory at all goes to [1,1].
      if (file.Directories.Count == 0)
        ufd = (ODS1Ufd)MFD.SearchOrAddDirectory(this, "1,1");
      // A directory that cannot be placed drops the file with a warning, yet the call still
      // returns OK.
      if (ufd.IsNull())
      {
        informator.Warning($"{nameof(ODS1FileSystem)} does not support directory {errDir}");
        return StatusCode.OK;
      }

      WindowsFSUtils.FileNameFromHost(file.FileName, 9, 3, out String name, out String ext);
      Byte[] data = file.GetStream(Stream.Data)?.Data?.ToArray() ?? new Byte[0];
      Byte[] header = file.GetStream(Stream.Header)?.Data?.ToArray();
      Byte[] image = file.GetStream(Stream.Image)?.Data?.ToArray();
      // A header that cannot be turned back into a valid block becomes null, and AddFile then
      // builds a fresh fixed-record header.
      if (header.IsNotNull())
        header = HeaderBytes(header);
      return AddFile(ufd, name, ext, file.Version, file.CreationDateTime, header, data, image);
    }

    public override void SortFiles()
    {
      // Reorders Files by the OrderInfo meta file. Render calls it first, so file numbers and
      // directory order follow that order.
      FileSort.SortFiles(MyMetaFiles[(Int32)MetaFileTypes.OrderInfo], Files);
    }

    /// <summary>
    /// Writes the whole volume as INITVOL and PIP leave it.
    /// </summary>
    public override StatusCode Render()
    {
      SortFiles();
      Int64 volBlocks = VolumeBlocks;
      // One timestamp serves every new header and the home block.
      String now = DateToText(WDateTime.Convert(DateTime.Now));

      // UFDs in UIC order.
      List<ODS1Ufd> ufds = new List<ODS1Ufd>();
      // Only UFDs that hold at least one file are rendered. The MFD and special directories are
      // left out.
      foreach (ODS1File f in Files)
      {
        foreach (BDirectory d in f.Directories)
        {
          if (d is ODS1Ufd u && u != MFD && !u.IsSpecialDirectory && !ufds.Contains(u))
            ufds.Add(u);
        }
      }
      // Sorting by the packed word orders by group first, then member: [1,2] (0x0102) comes before
      // [2,1] (0x0201).
      ufds.Sort((a, b) => UfdUic(a).CompareTo(UfdUic(b)));

      // Reserved files, directories, then user files.
      List<RenderEntry> entries = new List<RenderEntry>();
      for (Int32 i = 0; i < ReservedNames.Length; i++)
      {
        String[] parts = ReservedNames[i].Split('.');
        entries.Add(new RenderEntry { Name = parts[0], Type = parts[1], Contiguous = true, Owner = DefaultOwner, Protection = DefaultFileProtection });
      }
      // Index 3 is 000000.DIR, the MFD. Indices 0..4 follow ReservedNames throughout this method.
      entries[3].IsDirectory = true;
      Dictionary<ODS1Ufd, RenderEntry> ufdEntries = new Dictionary<ODS1Ufd, RenderEntry>();
      foreach (ODS1Ufd u in ufds)
      {
        UInt16 uic = UfdUic(u);
        // The UFD's name is the group and member written as three octal digits each, and its owner
        // is the UIC itself.
        RenderEntry e = new RenderEntry { Name = (uic >> 8).Octal(3) + (uic & 0xFF).Octal(3), Type = "DIR", Contiguous = true, IsDirectory = true, Owner = uic, Protection = DefaultFileProtection };
        ufdEntries[u] = e;
        entries.Add(e);
      }
      Dictionary<ODS1File, RenderEntry> fileEntries = new Dictionary<ODS1File, RenderEntry>();
      foreach (ODS1File f in Files)
      {
        // The user file's template comes from its Header stream. Contiguity is taken from the
        // UC_CON bit of the user characteristics byte at offset 12.
        Byte[] template = HeaderBytes(f.HeaderStream.Data.ToArray());
        RenderEntry e = new RenderEntry { Name = f.Name, Type = f.OnlyExtension, Version = VersionNumber(f.Version), Template = template, Image = f.ImageStream.Data.ToArray() };
        e.Contiguous = ((F_UCHA)template[12] & F_UCHA.UC_CON) != 0;
        fileEntries[f] = e;
        entries.Add(e);
      }

      // Directory contents.
      List<RenderEntry> mfdList = entries.Take(ReservedNames.Length).Concat(ufds.Select(u => ufdEntries[u])).ToList();
      mfdList.AddRange(Files.Where(f => f.Directories.Contains(MFD)).Select(f => fileEntries[f]));
      Int32 mfdRecords = mfdList.Count;
      // Each directory takes its records times 16 bytes, rounded up to whole blocks, and never
      // less than one block: 40 records make 640 bytes, which is 2 blocks.
      entries[3].Blocks = Math.Max(1, (mfdRecords * DirRecordSize + BlockSize - 1) / BlockSize);
      foreach (ODS1Ufd u in ufds)
        ufdEntries[u].Blocks = Math.Max(1, (Files.Count(f => f.Directories.Contains(u)) * DirRecordSize + BlockSize - 1) / BlockSize);
      foreach (RenderEntry e in fileEntries.Values)
        e.Blocks = (e.Image.Length + BlockSize - 1) / BlockSize;
      // One bitmap block maps 4096 blocks. A 10000-block volume therefore needs 3 bitmap blocks,
      // and BITMAP.SYS gets 4 blocks once its control block is added.
      Int32 bitmapBlocks = (Int32)((volBlocks + 4095) / 4096);
      entries[1].Blocks = 1 + bitmapBlocks;
      entries[2].Blocks = 1;

      // File numbers: primaries first, then extension headers.
      UInt16 number = 0;
      // Primary headers take numbers 1, 2, 3 and so on in entry order, so the reserved files keep
      // numbers 1..5.
      foreach (RenderEntry e in entries)
        e.FileNumber = ++number;
      foreach (RenderEntry e in entries)
      {
        // A pointer covers at most 256 blocks, and a header holds 102 of them. A 30000-block file
        // therefore needs 118 pointers, which is 2 headers and one extension number.
        Int32 pointers = (e.Blocks + 255) / 256;
        Int32 headers = Math.Max(1, (pointers + MapWords / 2 - 1) / (MapWords / 2));
        for (Int32 h = 1; h < headers; h++)
        {
          if (number == UInt16.MaxValue)
            return informator.Set(StatusCode.FileSystemOverflow, "Too many file headers");
          e.Extensions.Add(++number);
        }
      }
      // Room is made for one file per 16 blocks, up to 65535, but never fewer than the numbers
      // already taken: 10000 blocks allows 625 files and 1 index bitmap block.
      Int32 fmax = (Int32)Math.Max(number, Math.Min(volBlocks / 16, UInt16.MaxValue));
      Int32 ibsz = (fmax + 4095) / 4096;
      // The index file runs from LBN 0 and covers the boot block, the home block, the index bitmap
      // and at least 16 header blocks. Headers 1..16 thus sit where ReadHeader looks for them.
      Int32 headerBlocks = Math.Max(16, (Int32)number);
      entries[0].Blocks = 2 + ibsz + headerBlocks;

      // Blocks: index file from LBN 0, then the others in turn; the last block is the bad block
      // descriptor.
      Int64 next = 0;
      // The last block is kept for the bad block descriptor.
      Int64 limit = volBlocks - 1;
      foreach (RenderEntry e in entries)
      {
        // BADBLK.SYS takes the kept last block and does not move next.
        if (e == entries[2])
        {
          e.Runs.Add(((UInt32)limit, 1));
          continue;
        }
        // Allocation is strictly sequential. The first file that does not fit ends the render with
        // an overflow, before any byte is written.
        if (next + e.Blocks > limit)
          return informator.Set(StatusCode.FileSystemOverflow, $"Disk full, {e.Name}.{e.Type} needs {e.Blocks} blocks, {Math.Max(0, limit - next)} left");
        // Runs are cut into pieces of at most 256 blocks, because MakeHeader stores count-1 in one
        // byte.
        for (Int32 b = 0; b < e.Blocks; )
        {
          Int32 count = Math.Min(256, e.Blocks - b);
          e.Runs.Add(((UInt32)(next + b), (UInt32)count));
          b += count;
        }
        next += e.Blocks;
      }

      // The whole image is cleared, so any block that Render does not write reads as zero.
      MyImage.Bytes.Set(0);
      // Boot block and home block.
      if (BootBlock.Data.IsNotNull())
        MyImage.BlkPutBytes(0, 0, BootBlock.Data.BlkGetBytes(0, BlockSize));
      // A volume info meta file put earlier may replace the label and owner before the home block
      // is built.
      ReadVolumeInfoMeta();
      // The index bitmap starts at LBN 2, right after the home block.
      MyImage.BlkPutBytes(1, 0, MakeHomeBlock((UInt16)ibsz, 2, (UInt16)fmax, volumeName, volumeOwner, now));

      // Index bitmap.
      Byte[] indexBitmap = new Byte[ibsz * BlockSize];
      // Bit n is set for file number n+1, so every primary and extension header is marked in use.
      for (Int32 n = 0; n < number; n++)
        indexBitmap[n / 8] |= (Byte)(1 << (n % 8));
      MyImage.BlkPutBytes(2, 0, indexBitmap);

      // Storage bitmap, bad block descriptor and directories.
      Byte[] storage = new Byte[(1 + bitmapBlocks) * BlockSize];
      // Byte 3 of the control block holds the number of bitmap blocks. VolumeBlocks caps the
      // volume at 255*4096 blocks, so this count fits in the byte.
      storage[3] = (Byte)bitmapBlocks;
      Int64 free = 0;
      // Only the gap between the last allocated block and the descriptor is marked free, with a
      // set bit meaning free, as Parse reads it.
      for (Int64 b = next; b < limit; b++)
      {
        storage[BlockSize + b / 8] |= (Byte)(1 << (Int32)(b % 8));
        free++;
      }
      // With fewer than 127 bitmap blocks, the control block gets a free count for each bitmap
      // block and then the volume size. Free 5000 over 2 blocks, for example, gives 4096 and 904.
      if (bitmapBlocks < 127)
      {
        for (Int32 i = 0; i < bitmapBlocks; i++)
          PutWord(storage, 4 + i * 4, (Int32)Math.Min(4096, Math.Max(0, free - i * 4096)));
        PutDWord(storage, 4 + bitmapBlocks * 4, volBlocks);
      }
      else
      {
        PutDWord(storage, 4, volBlocks);
      }
      entries[1].Image = storage;
      Byte[] badblk = new Byte[BlockSize];
      badblk[0] = 1;
      badblk[1] = 3;
      badblk[3] = MapWords;
      // Its checksum covers the first 255 words, like every other header.
      PutWord(badblk, 510, CheckSum(badblk, 255));
      entries[2].Image = badblk;
      entries[3].Image = MakeDirectory(mfdList);
      foreach (ODS1Ufd u in ufds)
        ufdEntries[u].Image = MakeDirectory(Files.Where(f => f.Directories.Contains(u)).Select(f => fileEntries[f]));
      // The index file and CORIMG.SYS get no image. The index blocks are written directly as the
      // bitmap and headers, and the rest stay zero.
      entries[0].Image = new Byte[0];
      entries[4].Image = new Byte[0];

      // Headers and data.
      foreach (RenderEntry e in entries)
      {
        // Reserved files and UFDs have no template. They get fixed records of 16 bytes for
        // directories and 512 bytes otherwise, with end of file at the last used record or at the
        // last block.
        if (e.Template.IsNull())
        {
          Byte[] ufat = new Byte[32];
          ufat[0] = (Byte)RecordTypes.R_FIX;
          PutWord(ufat, 2, e.IsDirectory ? DirRecordSize : BlockSize);
          Int64 length = e.IsDirectory ? DirectoryLength(e.Image) : (Int64)e.Blocks * BlockSize;
          SetEndOfFile(ufat, 0, length);
          e.Template = MakeTemplate(e.Owner, e.Protection, (Byte)(e.Contiguous ? F_UCHA.UC_CON : 0), (Byte)(e.IsDirectory ? F_SCHA.SC_DIR : 0), ufat, e.Name, e.Type, 1, now);
        }
        // The ident area is rewritten from the entry, so header and directory record agree even
        // when the template came from another volume.
        SetIdent(e.Template, e.Name, e.Type, e.Version);
        // Offset 18 is the allocated block count inside the UFAT that starts at 14, stored high
        // word first.
        PutDWord(e.Template, 14 + 4, e.Blocks);
        List<UInt16> numbers = new List<UInt16> { e.FileNumber };
        numbers.AddRange(e.Extensions);
        Int32 first = 0;
        // Each header carries up to 102 runs and is given its segment number h and a link to the
        // next header. Header n is written at LBN 2+ibsz+n-1.
        for (Int32 h = 0; h < numbers.Count; h++)
        {
          Int32 count = Math.Min(MapWords / 2, e.Runs.Count - first);
          UInt16 nextNumber = h + 1 < numbers.Count ? numbers[h + 1] : (UInt16)0;
          Byte[] header = MakeHeader(e.Template, numbers[h], FileSequence(numbers[h]), (Byte)h, e.Runs, first, count, nextNumber, FileSequence(nextNumber));
          MyImage.BlkPutBytes(2 + ibsz + numbers[h] - 1, 0, header);
          first += count;
        }
        // The runs are walked in VBN order. Only blocks that the image reaches are written; blocks
        // past it stay zero from the clear.
        Int64 vbn = 0;
        foreach ((UInt32 lbn, UInt32 count) in e.Runs)
        {
          for (UInt32 j = 0; j < count; j++, vbn++)
          {
            if (vbn * BlockSize < e.Image.Length)
            {
              Byte[] block = new Byte[BlockSize];
              Array.Copy(e.Image, vbn * BlockSize, block, 0, Math.Min(BlockSize, e.Image.Length - vbn * BlockSize));
              MyImage.BlkPutBytes(lbn + j, 0, block);
            }
          }
        }
      }
      freeBlocks = free;
      return StatusCode.OK;
    }

    public override StatusCode Patch() => StatusCode.OK;

    public override StatusCode UnPatch() => StatusCode.OK;

    /// <summary>
    /// Names longer than six characters widen the listing's name column from 16 to 20.
    /// </summary>
    public override Boolean IsWideListingNeeded => Files.Any(f => f.Name.Length > 6);

    /// <summary>
    /// Home block values and the headers in use.
    /// </summary>
    public override void DiagDir(TextWriter stream)
    {
      stream.WriteLine($"Volume \"{volumeName}\", owner {new UIC(volumeOwner).UserIdentificationCode}, structure level {volumeLevel.Octal(1)}, created {volumeDate}");
      stream.WriteLine($"Home block LBN {homeBlockLBN}, index bitmap LBN {indexBitmapLBN} size {indexBitmapSize}, max files {maxFiles}");
      // The UFD count covers every non-special subdirectory of the MFD.
      stream.WriteLine($"Filesystem has {VolumeBlocks} blocks, {freeBlocks} free, {MFD.Directories.Count(d => !d.IsSpecialDirectory)} ufds, {Files.Count} files");
      foreach (KeyValuePair<UInt16, ODS1FileHeaderWithRef> kv in Headers)
      {
        ODS1FileHeaderWithRef h = kv.Value;
        // Extension headers are listed with their segment number.
        String ext = h.M_ESQN != 0 ? $" extension {h.M_ESQN}" : String.Empty;
        stream.WriteLine($"  ({kv.Key.Octal(1)},{h.H_FSEQ.Octal(1)}) {h.I_FNAM.Trim()}.{h.I_FTYP.Trim()};{h.I_FVER.Octal(1)} {h.Length} blocks{ext}");
      }
    }

    /// <summary>
    /// A listing per UFD as PIP /LI gives it.
    /// </summary>
    public override void Dir(TextWriter stream)
    {
      // The volume summary and the list of headers come before the listing by directory.
      DiagDir(stream);
      Boolean isWide = IsWideListingNeeded;
      Int32 width = isWide ? 20 : 16;
      List<ODS1Ufd> dirs = new List<ODS1Ufd> { MFD };
      // The MFD comes first, then the UFDs by UIC. Lost-and-found sorts last because 0x10000 is
      // above any 16-bit UIC, and meta directories are left out.
      dirs.AddRange(MFD.Directories.OfType<ODS1Ufd>().Where(d => !d.IsMetaDirectory).OrderBy(d => d.IsLostAndFoundDirectory ? 0x10000 : UfdUic(d)));
      Int64 totalUsed = 0;
      Int64 totalAllocated = 0;
      Int32 totalFiles = 0;
      foreach (ODS1Ufd dir in dirs)
      {
        List<ODS1File> files = dir.Files.OfType<ODS1File>().ToList();
        if (files.Count == 0)
          continue;
        stream.WriteLine();
        stream.WriteLine($"Directory {dir.DirectoryName}");
        stream.WriteLine(DateTime.Now.ToString("dd-MMM-yy HH:mm", CultureInfo.InvariantCulture).ToUpperInvariant());
        stream.WriteLine();
        Int64 used = 0;
        Int64 allocated = 0;
        foreach (ODS1File f in files)
        {
          // Used blocks are the end of file rounded up to whole blocks, while allocated blocks are
          // the header's length.
          Int64 fileUsed = (f.EffectiveLength + BlockSize - 1) / BlockSize;
          String name = $"{f.Name}{f.Extension};{f.Version}";
          String date = f.CreationDateTime.Date.HasDate ? $"{f.CreationDateTime.Date.DisplayDate} {f.CreationDateTime.Time.DisplayHourMin}" : String.Empty;
          // Each line shows used./allocated. blocks, with "C" marking a contiguous file.
          stream.WriteLine($"{name.PadRight(width)} {fileUsed + ".",7}/{f.Header.Length + ".",-7} {(f.Header.IsContiguous ? "C" : " ")} {date}");
          used += fileUsed;
          allocated += f.Header.Length;
        }
        stream.WriteLine();
        stream.WriteLine($"Total of {used}./{allocated}. blocks in {files.Count}. files");
        totalUsed += used;
        totalAllocated += allocated;
        totalFiles += files.Count;
      }
      stream.WriteLine();
      stream.WriteLine($"Grand total of {totalUsed}./{totalAllocated}. blocks in {totalFiles}. files");
      stream.WriteLine($"{freeBlocks}. free blocks of {VolumeBlocks}.");
    }

    public override String ToHostFileName(BFile file, String streamName)
    {
      // A name that ends up empty becomes "_". The stream name plays no part.
      String fileName = WindowsFSUtils.CheckSpecialNames(file.Name.Trim());
      if (fileName.Length == 0)
        fileName = "_";
      return fileName + file.Extension.Trim();
    }

    public override String FromHostFileName(String hostFileName, out String fileName, out String fileExtension)
    {
      // Host names map to nine name characters and three type characters, the same as in Put.
      return WindowsFSUtils.FileNameFromHost(hostFileName, 9, 3, out fileName, out fileExtension);
    }

    public override String[] FileOrder() => ODS1FileOrder;
    #endregion BFileSystem methods

    #region Parser

    private FixedSizeBlocksImageOverSized MyImage => (FixedSizeBlocksImageOverSized)Image;

    /// <summary>
    /// Volume size in blocks: the image, no more than the device's ODS-1 size and what a storage
    /// bitmap can map.
    /// </summary>
    private Int64 VolumeBlocks => Math.Min(Math.Min(MyImage.UsableBlocksCount, fsInfo.BlockCount), 255L * 4096);

    private static Boolean IsHomeBlockValid(Byte[] b)
    {
      // A home block needs nonzero bitmap size, bitmap LBN and max files, an accepted structure
      // level, and both checksums: 29 words at 58 and 255 words at 510.
      UInt16 level = GetWord(b, 12);
      return GetWord(b, 0) != 0 && GetDWord(b, 2) != 0 && GetWord(b, 6) != 0
        && (level == StructureLevel || level == StructureLevel2)
        && GetWord(b, 58) == CheckSum(b, 29) && GetWord(b, 510) == CheckSum(b, 255);
    }

    /// <summary>
    /// Header n: 1..16 follow the index bitmap, later ones are found through the index file.
    /// </summary>
    private ODS1FileHeaderWithRef ReadHeader(UInt16 n, ODS1FileHeaderWithRef indexHeader)
    {
      // Headers 1..16 sit right after the index bitmap. Later ones are mapped through the index
      // file's retrieval pointers at VBN 1+indexBitmapSize+n.
      Int64 lbn;
      if (n <= 16)
        lbn = indexBitmapLBN + indexBitmapSize + n - 1;
      else
      {
        // A VBN outside the index file's pointers makes the header unreadable, and the method
        // returns null.
        try { lbn = indexHeader.VBNtoLBN((UInt32)(1 + indexBitmapSize + n)); }
        catch (ArgumentOutOfRangeException) { return null; }
      }
      if (lbn >= MyImage.BlocksCount)
        return null;
      Byte[] block = MyImage.BlkGetBytes(lbn, BlockSize);
      // The block must pass the header check and carry n as its own file number at offset 2.
      if (!IsHeaderValid(block, 0) || GetWord(block, 2) != n)
        return null;
      return new ODS1FileHeaderWithRef(new SmartArray<Byte>(block), 0);
    }

    /// <summary>Allocated blocks of a file in VBN order.</summary>
    private Byte[] ReadImage(ODS1FileHeader header)
    {
      // The buffer covers the header's allocated length. Blocks that lie past the image end stay
      // zero.
      UInt32 length = header.Length;
      Byte[] result = new Byte[length * BlockSize];
      // The pointers are walked once, in VBN order.
      UInt32 vbn = 0;
      for (UInt16 i = 0; i < header.RPCount; i++)
      {
        (UInt32 lbn, UInt32 count) = header.GetRP(i);
        for (UInt32 j = 0; j < count; j++, vbn++)
        {
          if (lbn + j < MyImage.BlocksCount)
            Array.Copy(MyImage.BlkGetBytes(lbn + j, BlockSize), 0, result, vbn * BlockSize, BlockSize);
        }
      }
      return result;
    }

    /// <summary>The header block(s) of a file, extension headers after the first.</summary>
    private Byte[] ReadHeaderBlocks(UInt16 fnum)
    {
      // Each block's link to the next extension header lies 2 bytes into its map area, which is
      // block[1] words in. The seen set stops a chain that loops, and the walk stops at a number
      // that is not loaded.
      List<Byte> result = new List<Byte>();
      HashSet<UInt16> seen = new HashSet<UInt16>();
      while (fnum != 0 && seen.Add(fnum) && Headers.ContainsKey(fnum))
      {
        // Header positions are computed exactly as in ReadHeader, with header 1 mapping the later
        // ones.
        Int64 lbn = fnum <= 16 ? indexBitmapLBN + indexBitmapSize + fnum - 1 : Headers[1].VBNtoLBN((UInt32)(1 + indexBitmapSize + fnum));
        Byte[] block = MyImage.BlkGetBytes(lbn, BlockSize);
        result.AddRange(block);
        fnum = GetWord(block, block[1] * 2 + 2);
      }
      return result.ToArray();
    }

    private List<(UInt16 fnum, UInt16 fseq, UInt16 rvn, String name, String type, UInt16 version)> ReadDirectory(ODS1FileHeader header)
    {
      Byte[] data = ReadImage(header);
      // Only records up to the end of file are read, so the unused tail of the last block is
      // ignored.
      Int64 length = Math.Min(header.EffectiveLength, data.Length);
      return ParseDirectory(data, length);
    }

    /// <summary>
    /// Makes the file of a directory record, or adds the directory to the file when the header is
    /// listed already.
    /// </summary>
    private ODS1File AddParsedFile(ODS1Ufd dir, (UInt16 fnum, UInt16 fseq, UInt16 rvn, String name, String type, UInt16 version) entry, Dictionary<UInt16, ODS1File> byNumber, Boolean isUserFile)
    {
      // The record must name a loaded header with the same sequence number; otherwise it is
      // dropped with a warning.
      if (!Headers.TryGetValue(entry.fnum, out ODS1FileHeaderWithRef header) || header.H_FSEQ != entry.fseq)
      {
        informator.Warning($"{dir.DirectoryName}{entry.name}.{entry.type}: no header ({entry.fnum},{entry.fseq})");
        return null;
      }
      // Refs collects every directory that lists this header.
      header.Refs.Add(dir);
      // A file listed in a second directory is linked to it and returned, and never added to Files
      // twice.
      if (byNumber.TryGetValue(entry.fnum, out ODS1File file))
      {
        file.Directories.Add(dir);
        dir.Files.Add(file);
        return file;
      }
      // The creation date is the 13 characters at byte 25 of the ident area, the second date copy
      // MakeTemplate writes (byte 71 when the ident area is at 46).
      Byte[] headerBlocks = ReadHeaderBlocks(entry.fnum);
      Byte[] image = ReadImage(header);
      file = new ODS1File(this)
      {
        Header = header,
        Name = entry.name,
        Extension = "." + entry.type,
        Version = entry.version.Octal(1),
        CreationDateTime = TextToDate(headerBlocks, headerBlocks[0] * 2 + 25),
        FileId = entry.fnum,
        FileSeqId = entry.fseq,
        FileThrdId = entry.rvn,
        BlkCount = header.Length,
        IsDirectory = header.IsDirectory,
        IsReadonly = (GetWord(headerBlocks, 10) & 0x0020) != 0,
      };
      // BlkNum is set only for contiguous files, from the start of their first run.
      if (header.IsContiguous && header.RPCount > 0)
        file.BlkNum = header.GetRP(0).StartLBN;
      file.ImageStream = new BFixedBlocksSizeStream { Type = Stream.Image, Data = new FixedSizeBlocksImage(image), IsValid = true, BlkNum = file.BlkNum, BlkCount = file.BlkCount };
      file.HeaderStream = new BFixedBlocksSizeStream { Type = Stream.Header, Data = new FixedSizeBlocksImage(HeaderText(headerBlocks, header)), IsValid = true };
      file.DataStream = new BFixedBlocksSizeStream { Type = Stream.Data, Data = new FixedSizeBlocksImage(DecodeData(headerBlocks, image)), IsValid = true };
      // Checked before the file is linked into the directory.
      BFileSystem.CheckDoubles(dir, file);
      file.Directories.Add(dir);
      dir.Files.Add(file);
      byNumber[entry.fnum] = file;
      if (isUserFile)
        Files.Add(file);
      return file;
    }

    private void MarkFilesAsChanged()
    {
      // A file is changed when any block of its runs is flagged. Without change flags every file
      // counts as unchanged, and the scan of a file stops at its first flagged block.
      for (Int32 i = 0; i < Files.Count; i++)
      {
        ODS1File file = Files[i];
        file.IsChanged = false;
        if (ChangedData.IsNotNull())
        {
          for (UInt16 p = 0; !file.IsChanged && p < file.Header.RPCount; p++)
          {
            (UInt32 lbn, UInt32 count) = file.Header.GetRP(p);
            for (UInt32 j = 0; !file.IsChanged && j < count && lbn + j < MyImage.BlocksCount; j++)
              file.IsChanged |= ChangedData.Get((Int32)(lbn + j));
          }
        }
      }
    }
    #endregion Parser

    #region Files

    /// <summary>
    /// Adds a file to a UFD. With a valid ODS-1 header its attributes and image are kept; else the
    /// data becomes fixed 512-byte records whose end of file is its length.
    /// </summary>
    private StatusCode AddFile(ODS1Ufd ufd, String name, String ext, String version, WDateTime date, Byte[] header, Byte[] data, Byte[] image)
    {
      // Non-octal, empty or zero version text becomes version 1.
      UInt16 ver = VersionNumber(version);
      Byte[] template;
      if (header.IsNotNull())
      {
        // Only the first header block serves as template, because MakeHeader builds any extension
        // headers anew.
        template = header.Take(BlockSize).ToArray();
        // A nonzero version word in the template's ident area wins over the given text.
        if (GetWord(template, template[0] * 2 + 8) != 0)
          ver = GetWord(template, template[0] * 2 + 8);
        // Without an image, the data is encoded by the template's own record attributes, its end
        // of file is set, and it is padded to whole blocks. A given image keeps the template's end
        // of file.
        if (image.IsNull())
        {
          image = EncodeData(template, data);
          SetEndOfFile(template, 14, image.Length);
          image = PadToBlocks(image);
        }
      }
      else
      {
        Byte[] ufat = new Byte[32];
        ufat[0] = (Byte)RecordTypes.R_FIX;
        PutWord(ufat, 2, BlockSize);
        // End of file matches the data length: 1000 bytes gives EFBK 2 and FFBY 488.
        SetEndOfFile(ufat, 0, data.Length);
        // The owner is the UFD's UIC, or [1,1] when the UFD has none.
        UInt16 owner = UfdUic(ufd);
        template = MakeTemplate(owner == 0 ? DefaultOwner : owner, DefaultFileProtection, 0, 0, ufat, name, ext.TrimStart('.'), ver, DateToText(date));
        image = PadToBlocks(data);
      }
      // Files count as duplicates when name and type match without regard to case and the version
      // numbers are equal.
      foreach (BFile f in ufd.Files)
      {
        if (f.Name.IsCIEQ(name) && f.Extension.IsCIEQ(ext) && VersionNumber(f.Version) == ver)
          return informator.Set(StatusCode.FileSystemDuplicate, $"Duplicate filename {ufd.DirectoryName}{name}{ext};{ver.Octal(1)}");
      }
      SetIdent(template, name, ext.TrimStart('.'), ver);
      PutDWord(template, 14 + 4, image.Length / BlockSize);
      // The checksum is redone last, after the ident area and block count have changed.
      PutWord(template, 510, CheckSum(template, 255));

      // No file number is given here; Render assigns numbers to all files at layout time.
      ODS1File file = new ODS1File(this)
      {
        Name = name,
        Extension = ext,
        Version = ver.Octal(1),
        CreationDateTime = TextToDate(template, template[0] * 2 + 25),
        Header = new ODS1FileHeaderWithRef(new SmartArray<Byte>(template), 0),
        BlkCount = (UInt32)(image.Length / BlockSize),
      };
      file.IsDirectory = file.Header.IsDirectory;
      file.Header.Refs.Add(ufd);
      file.HeaderStream = new BFixedBlocksSizeStream { Type = Stream.Header, Data = new FixedSizeBlocksImage(HeaderText(template, file.Header)), IsValid = true };
      file.ImageStream = new BFixedBlocksSizeStream { Type = Stream.Image, Data = new FixedSizeBlocksImage(image), IsValid = true };
      file.DataStream = new BFixedBlocksSizeStream { Type = Stream.Data, Data = new FixedSizeBlocksImage(DecodeData(template, image)), IsValid = true };
      BFileSystem.CheckDoubles(ufd, file);
      file.Directories.Add(ufd);
      ufd.Files.Add(file);
      Files.Add(file);
      return StatusCode.OK;
    }

    /// <summary>
    /// Directories without a UIC count as 0.
    /// </summary>
    private static UInt16 UfdUic(ODS1Ufd ufd) => ufd.UIC.IsNotNull() ? (UInt16)ufd.UIC : (UInt16)0;

    /// <summary>Version text is octal as PIP shows it; anything else counts as 1.</summary>
    private static UInt16 VersionNumber(String version)
    {
      // Leading semicolons are dropped and the rest is read as octal: ";12" gives 10.
      version = (version ?? String.Empty).TrimStart(';');
      return version.Length > 0 && version.IsUInt16Octal() && version.Octal() != 0 ? version.Octal() : (UInt16)1;
    }

    /// <summary>
    /// Reserved files use their own number as sequence, 0 stays 0 for an absent link, and every
    /// other file gets 1.
    /// </summary>
    private static UInt16 FileSequence(UInt16 fnum) => fnum <= 5 ? fnum : (UInt16)(fnum == 0 ? 0 : 1);

    private static Byte[] PadToBlocks(Byte[] data)
    {
      // Rounds the data up to whole blocks with zero bytes: 1000 bytes become 1024, and an empty
      // array stays empty.
      Byte[] result = new Byte[(data.Length + BlockSize - 1) / BlockSize * BlockSize];
      Array.Copy(data, result, data.Length);
      return result;
    }

    /// <summary>Length in bytes of the used records of a directory image.</summary>
    private static Int64 DirectoryLength(Byte[] image)
    {
      // The length ends after the last record with a nonzero file number, so trailing empty
      // records don't count: records 0 and 1 used and 2 empty give 32.
      Int64 length = 0;
      for (Int32 i = 0; i + DirRecordSize <= image.Length; i += DirRecordSize)
      {
        if (GetWord(image, i) != 0)
          length = i + DirRecordSize;
      }
      return length;
    }

    private Byte[] MakeDirectory(IEnumerable<RenderEntry> list)
    {
      List<Byte> result = new List<Byte>();
      // Records are written in list order with volume number 0, then padded to whole blocks.
      foreach (RenderEntry e in list)
        result.AddRange(MakeDirectoryRecord(e.FileNumber, FileSequence(e.FileNumber), 0, e.Name, e.Type, e.Version));
      return PadToBlocks(result.ToArray());
    }

    /// <summary>
    /// Takes the volume name and owner from a volume info meta file put from another volume.
    /// </summary>
    private void ReadVolumeInfoMeta()
    {
      // Only volume_name and volume_owner are read. A named owner is ignored, because only a UIC
      // can be packed into a word.
      MetaFile meta = MyMetaFiles[(Int32)MetaFileTypes.VolumeInfo];
      if (meta.IsNull() || meta.TextStream.IsNull())
        return;
      for (Int32 i = 0; i < meta.TextStream.Data.StringCount; i++)
      {
        String line = meta.TextStream.Data[i];
        if (line.StartsWith("volume_name="))
          volumeName = line.Substring(12).Trim();
        else if (line.StartsWith("volume_owner=") && !UserFilesDirectory.IsNamed(line.Substring(13).Trim()))
          volumeOwner = (UInt16)new UIC(line.Substring(13).Trim());
      }
    }

    private void RenderText(MetaFile outFile, List<String> lines)
    {
      // Each call gives the meta file a new text stream filled with these lines.
      outFile.TextStream = new BTextStream { Type = Stream.Text };
      outFile.TextStream.Data.Add(lines);
      outFile.TextStream.IsValid = true;
    }

    private void RenderVolumeInfo(MetaFile outFile)
    {
      List<String> content = new List<String>();
      content.Add($"# {outFile.FileName} - info about ODS-1 volume on {deviceInfo.DeviceName} device.");
      content.Add("# Produced by ODS1FileSystem");
      content.Add(String.Empty);
      content.Add("# Blocks on device");
      content.Add($"nblockcount={VolumeBlocks}");
      content.Add($"free_blocks={freeBlocks}");
      content.Add(String.Empty);
      content.Add("# Home block");
      // These key=value lines use the names ReadVolumeInfoMeta reads back, so the label and owner
      // survive a copy to another volume.
      content.Add($"volume_name={volumeName}");
      content.Add($"volume_owner={new UIC(volumeOwner).UserIdentificationCode}");
      content.Add($"structure_level={volumeLevel.Octal(1)}");
      content.Add($"home_block={homeBlockLBN}");
      content.Add($"index_bitmap_lbn={indexBitmapLBN}");
      content.Add($"index_bitmap_size={indexBitmapSize}");
      content.Add($"max_files={maxFiles}");
      content.Add($"creation_date={volumeDate}");
      content.Add(String.Empty);
      for (Int32 i = 0; i < Files.Count; i++)
      {
        ODS1File f = Files[i];
        // Each file line shows its index, name and version, file id, decoded data size, block
        // count and record type.
        content.Add($"# File {i,-4} {(f.FullName + ";" + f.Version).PadRight(24)} ({f.FileId},{f.FileSeqId}) Data {f.DataStream.Data.Length,8} bytes, {f.BlkCount} blocks {f.Header.H_DUFAT.SF_RTYP}");
      }
      content.Add(String.Empty);
      // The block map closes the text, with bad blocks included.
      BlockDesc.Render(content, BadBlocks);
      RenderText(outFile, content);
    }
    #endregion Files

    #region Structures (reusable)

    /// <summary>Word at a byte offset, low byte first.</summary>
    protected internal static UInt16 GetWord(Byte[] b, Int32 offset) => (UInt16)(b[offset] | b[offset + 1] << 8);

    /// <summary>Two words, high word first.</summary>
    protected internal static UInt32 GetDWord(Byte[] b, Int32 offset) => (UInt32)(GetWord(b, offset) << 16 | GetWord(b, offset + 2));

    /// <summary>
    /// Only the low 16 bits are stored, low byte first.
    /// </summary>
    protected internal static void PutWord(Byte[] b, Int32 offset, Int32 value)
    {
      b[offset] = (Byte)value;
      b[offset + 1] = (Byte)(value >> 8);
    }

    /// <summary>
    /// High word first, the order GetDWord reads.
    /// </summary>
    protected internal static void PutDWord(Byte[] b, Int32 offset, Int64 value)
    {
      PutWord(b, offset, (Int32)(value >> 16));
      PutWord(b, offset + 2, (Int32)value);
    }

    /// <summary>Additive sum of the first words of a block.</summary>
    protected internal static UInt16 CheckSum(Byte[] b, Int32 words, Int32 offset = 0)
    {
      // The sum wraps at 16 bits: words 0xFFFF and 0x0002 sum to 0x0001.
      Int32 sum = 0;
      for (Int32 i = 0; i < words; i++)
        sum += GetWord(b, offset + i * 2);
      return (UInt16)sum;
    }

    /// <summary>A file header: structure level 0401 and a good checksum.</summary>
    protected internal static Boolean IsHeaderValid(Byte[] b, Int32 offset)
    {
      // It also fails when a full block does not fit after the offset.
      return b.Length >= offset + BlockSize && GetWord(b, offset + 6) == StructureLevel && GetWord(b, offset + 510) == CheckSum(b, 255, offset);
    }

    /// <summary>
    /// The Header stream: the header dump, then the header block(s) as octal words, eight to a
    /// line after the octal byte offset.
    /// </summary>
    protected internal static Byte[] HeaderText(Byte[] raw, ODS1FileHeader header)
    {
      // Each 16-byte group becomes one line, for example "000020:" followed by eight six-digit
      // octal words for offset 16. A trailing group shorter than 16 bytes is skipped.
      StringBuilder sb = new StringBuilder(Encoding.ASCII.GetString(header.DumpHeader()));
      sb.AppendLine();
      for (Int32 i = 0; i + 16 <= raw.Length; i += 16)
      {
        sb.Append(i.Octal(6) + ":");
        for (Int32 j = i; j < i + 16; j += 2)
          sb.Append(" " + GetWord(raw, j).Octal(6));
        sb.AppendLine();
      }
      return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>
    /// The header block(s) of a Header stream: raw blocks as they are, else its octal lines; null
    /// when there is no valid header.
    /// </summary>
    protected internal static Byte[] HeaderBytes(Byte[] text)
    {
      // Raw bytes that already form a valid header are returned whole, extension blocks included.
      if (IsHeaderValid(text, 0))
        return text;
      List<Byte> result = new List<Byte>();
      foreach (String line in Encoding.ASCII.GetString(text).Split('\n'))
      {
        String[] parts = line.Trim().Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
        // Only lines with an octal offset and a colon followed by eight six-digit octal words are
        // read. The dump text before them fails this test and is ignored.
        if (parts.Length != 9 || !line.Trim().StartsWith(parts[0] + ":") || parts.Any(x => x.Length != 6 || !x.IsUInt16Octal()))
          continue;
        Int32 offset = Convert.ToInt32(parts[0], 8);
        // The buffer grows with zeros up to the end of the line's 16 bytes, so lines may come in
        // any order.
        while (result.Count < offset + 16)
          result.Add(0);
        for (Int32 j = 0; j < 8; j++)
        {
          UInt16 w = parts[j + 1].Octal();
          result[offset + j * 2] = (Byte)w;
          result[offset + j * 2 + 1] = (Byte)(w >> 8);
        }
      }
      Byte[] bytes = result.ToArray();
      // Null when the first block rebuilt from the lines is not a valid header.
      return IsHeaderValid(bytes, 0) ? bytes : null;
    }

    /// <summary>Date and time as the ident area holds them: "DDMMMYYHHMMSS".</summary>
    protected internal static String DateToText(WDateTime date)
    {
      // A missing or bad date falls back to the current time, and a missing time becomes zero, so
      // the result is always 13 characters.
      if (date.IsNull() || date.Date.IsNull() || !date.Date.HasDate || !date.Date.IsDateGood)
        date = WDateTime.Convert(DateTime.Now);
      WTime time = date.Time ?? WTime.ZeroTime;
      return $"{date.Date.Day:00}{WDate.Months[date.Date.Month]}{date.Date.Year % 100:00}{time.Hour:00}{time.Minute:00}{time.Second:00}";
    }

    /// <summary>Reads "DDMMMYYHHMMSS"; years below 70 are taken as 20yy.</summary>
    protected internal static WDateTime TextToDate(Byte[] b, Int32 offset)
    {
      WDateTime result = WDateTime.UnknownDate;
      // Always reads 13 bytes at the offset: two day digits, three month letters, then two digits
      // each for year, hour, minute and second.
      String s = Encoding.ASCII.GetString(b, offset, 13);
      Int32 month = Array.IndexOf(WDate.Months, s.Substring(2, 3).ToUpperInvariant());
      if (month >= 0 && UInt32.TryParse(s.Substring(0, 2), out UInt32 day) && UInt32.TryParse(s.Substring(5, 2), out UInt32 year))
      {
        // Year "85" gives 1985 and "07" gives 2007. An unknown month leaves the date unknown.
        result.Date = new WDate { Day = day, Month = (UInt32)month, Year = year + (year < 70 ? 2000U : 1900U) };
        // The time is set only when all three fields parse; otherwise only the date is kept.
        if (UInt32.TryParse(s.Substring(7, 2), out UInt32 hh) && UInt32.TryParse(s.Substring(9, 2), out UInt32 mm) && UInt32.TryParse(s.Substring(11, 2), out UInt32 ss))
          result.Time = new WTime { Hour = hh, Minute = mm, Second = ss };
      }
      return result;
    }

    /// <summary>Sets name, type and version in the ident area of a header.</summary>
    protected internal static void SetIdent(Byte[] header, String name, String type, UInt16 version)
    {
      // The ident area's place is given in words by byte 0.
      Int32 ident = header[0] * 2;
      // The name is cut or padded to nine characters and packed three per Radix-50 word:
      // "LONGFILENAME" is stored as "LONGFILEN".
      String n = (name.ToUpperInvariant() + "         ").Substring(0, 9);
      for (Int32 i = 0; i < 3; i++)
        PutWord(header, ident + i * 2, n.Substring(i * 3, 3).Rad50Encode());
      PutWord(header, ident + 6, (type.ToUpperInvariant() + "   ").Substring(0, 3).Rad50Encode());
      PutWord(header, ident + 8, version);
    }

    /// <summary>
    /// Header and ident areas of a new file; the map area is added by <see cref="MakeHeader"/>.
    /// </summary>
    protected internal static Byte[] MakeTemplate(UInt16 owner, UInt16 protection, Byte ucha, Byte scha, Byte[] ufat, String name, String type, UInt16 version, String dateTime)
    {
      // Builds only the header and ident areas. File number, map area and checksum are added later
      // by MakeHeader.
      Byte[] h = new Byte[BlockSize];
      h[0] = IdentOffset;
      h[1] = MapOffset;
      PutWord(h, 6, StructureLevel);
      PutWord(h, 8, owner);
      PutWord(h, 10, protection);
      h[12] = ucha;
      h[13] = scha;
      // The UFAT, at most 32 bytes of it, goes at offset 14, where DecodeData and SetEndOfFile
      // expect it.
      Array.Copy(ufat, 0, h, 14, Math.Min(32, ufat.Length));
      SetIdent(h, name, type, version);
      Byte[] dt = Encoding.ASCII.GetBytes(dateTime);
      // Both 13-character date copies need dateTime to be at least 13 ASCII characters long, which
      // DateToText always gives.
      Array.Copy(dt, 0, h, 58, 13);
      Array.Copy(dt, 0, h, 71, 13);
      return h;
    }

    /// <summary>
    /// A header from a template's header and ident areas, with format-1 retrieval pointers
    /// runs[first..first+count) and the link to the next extension header.
    /// </summary>
    protected internal static Byte[] MakeHeader(Byte[] template, UInt16 fnum, UInt16 fseq, Byte segment, List<(UInt32 Lbn, UInt32 Count)> runs, Int32 first, Int32 count, UInt16 nextFnum, UInt16 nextFseq)
    {
      Byte[] h = new Byte[BlockSize];
      h[0] = IdentOffset;
      h[1] = MapOffset;
      // Bytes 8..45 carry owner, protection, characteristics and UFAT.
      Array.Copy(template, 8, h, 8, 38);
      // The ident area is copied from wherever the template's byte 0 puts it to the fixed offset
      // 46.
      Array.Copy(template, template[0] * 2, h, IdentOffset * 2, 46);
      PutWord(h, 2, fnum);
      PutWord(h, 4, fseq);
      PutWord(h, 6, StructureLevel);
      Int32 map = MapOffset * 2;
      h[map] = segment;
      PutWord(h, map + 2, nextFnum);
      PutWord(h, map + 4, nextFseq);
      h[map + 6] = 1;
      h[map + 7] = 3;
      // The in-use count is two words per pointer.
      h[map + 8] = (Byte)(count * 2);
      h[map + 9] = MapWords;
      for (Int32 i = 0; i < count; i++)
      {
        (UInt32 lbn, UInt32 blocks) = runs[first + i];
        // Each pointer is 4 bytes: the high LBN byte, the count minus one, then the low LBN word.
        // A run at 0x12345 of 10 blocks is stored as 0x01, 9, 0x2345.
        Int32 p = map + 10 + i * 4;
        h[p] = (Byte)(lbn >> 16);
        h[p + 1] = (Byte)(blocks - 1);
        PutWord(h, p + 2, (Int32)(lbn & 0xFFFF));
      }
      // Checksum last, after every field is in place.
      PutWord(h, 510, CheckSum(h, 255));
      return h;
    }

    /// <summary>
    /// End of file for a length: F.EFBK is the block after the last full one, F.FFBY the bytes
    /// in it.
    /// </summary>
    protected internal static void SetEndOfFile(Byte[] ufat, Int32 offset, Int64 length)
    {
      // The offsets are relative to the UFAT, so inside a header they land at 22 and 26, where
      // DecodeData reads them. A length of 1024 gives EFBK 3 and FFBY 0, and a length of 0 gives 1
      // and 0.
      PutDWord(ufat, offset + 8, length / BlockSize + 1);
      PutWord(ufat, offset + 12, (Int32)(length % BlockSize));
    }

    /// <summary>Home block with both checksums.</summary>
    protected internal static Byte[] MakeHomeBlock(UInt16 ibsz, UInt32 iblb, UInt16 fmax, String volumeName, UInt16 owner, String dateTime)
    {
      Byte[] h = new Byte[BlockSize];
      PutWord(h, 0, ibsz);
      PutDWord(h, 2, iblb);
      PutWord(h, 6, fmax);
      PutWord(h, 8, 1);
      PutWord(h, 12, StructureLevel);
      Byte[] name = Encoding.ASCII.GetBytes((volumeName ?? String.Empty).ToUpperInvariant());
      Array.Copy(name, 0, h, 14, Math.Min(12, name.Length));
      PutWord(h, 30, owner);
      PutWord(h, 36, DefaultFileProtection);
      h[44] = 7;
      h[45] = 5;
      h[46] = 3;
      Encoding.ASCII.GetBytes(dateTime, 0, 7, h, 47);
      // This checksum covers words 0..28, which include the first seven date characters at 47. The
      // full date at 60 lies outside them.
      PutWord(h, 58, CheckSum(h, 29));
      Encoding.ASCII.GetBytes(dateTime, 0, 13, h, 60);
      Encoding.ASCII.GetBytes(((volumeName ?? String.Empty).ToUpperInvariant() + "            ").Substring(0, 12), 0, 12, h, 472);
      // The owner text is "[ggg,mmm]" in three-digit octal, padded to 12 characters.
      Encoding.ASCII.GetBytes($"[{(owner >> 8).Octal(3)},{(owner & 0xFF).Octal(3)}]   ", 0, 12, h, 484);
      Encoding.ASCII.GetBytes("DECFILE11A  ", 0, 12, h, 496);
      // The full checksum must come after every field, the trailing text included.
      PutWord(h, 510, CheckSum(h, 255));
      return h;
    }

    /// <summary>Directory record: file id, name (3 Radix-50 words), type, version.</summary>
    protected internal static Byte[] MakeDirectoryRecord(UInt16 fnum, UInt16 fseq, UInt16 rvn, String name, String type, UInt16 version)
    {
      // The 16-byte record layout is the one ParseDirectory reads: file id, volume number, three
      // name words, type word and version.
      Byte[] r = new Byte[DirRecordSize];
      PutWord(r, 0, fnum);
      PutWord(r, 2, fseq);
      PutWord(r, 4, rvn);
      String n = (name.ToUpperInvariant() + "         ").Substring(0, 9);
      for (Int32 i = 0; i < 3; i++)
        PutWord(r, 6 + i * 2, n.Substring(i * 3, 3).Rad50Encode());
      PutWord(r, 12, (type.ToUpperInvariant() + "   ").Substring(0, 3).Rad50Encode());
      PutWord(r, 14, version);
      return r;
    }

    /// <summary>Used records of a directory file; file number 0 is an empty record.</summary>
    protected internal static List<(UInt16 fnum, UInt16 fseq, UInt16 rvn, String name, String type, UInt16 version)> ParseDirectory(Byte[] data, Int64 length)
    {
      var result = new List<(UInt16, UInt16, UInt16, String, String, UInt16)>();
      // Only whole records within the length are read. Records with file number 0 are free slots
      // and are skipped.
      for (Int32 i = 0; i + DirRecordSize <= length; i += DirRecordSize)
      {
        UInt16 fnum = GetWord(data, i);
        if (fnum == 0)
          continue;
        String name = (GetWord(data, i + 6).Rad50Decode() + GetWord(data, i + 8).Rad50Decode() + GetWord(data, i + 10).Rad50Decode()).Trim();
        result.Add((fnum, GetWord(data, i + 2), GetWord(data, i + 4), name, GetWord(data, i + 12).Rad50Decode().Trim(), GetWord(data, i + 14)));
      }
      return result;
    }

    /// <summary>
    /// A file's data as its record attributes give it (header at offset 0 of the header bytes,
    /// image = the allocated blocks): fixed, variable and sequenced records, with implied carriage
    /// control as CR LF; other files are the bytes up to the end of file.
    /// </summary>
    protected internal static Byte[] DecodeData(Byte[] header, Byte[] image)
    {
      // Record type is the low four bits of byte 14, attributes byte 15, record size word 16. EFBK
      // and FFBY sit at 22 and 26.
      RecordTypes rtyp = (RecordTypes)(header[14] & 0x0F);
      RecordAttributes ratt = (RecordAttributes)header[15];
      Int32 rsiz = GetWord(header, 16);
      UInt32 efbk = GetDWord(header, 22);
      // EFBK 3 with FFBY 100 gives 1124 bytes. EFBK 0 means an empty file, and the result never
      // runs past the image.
      Int64 eof = efbk > 0 ? (efbk - 1) * (Int64)BlockSize + GetWord(header, 26) : 0;
      eof = Math.Min(eof, image.Length);
      Boolean isCC = (ratt & (RecordAttributes.FD_FTN | RecordAttributes.FD_CR | RecordAttributes.FD_PRN)) != 0;
      Boolean isBlk = (ratt & RecordAttributes.FD_BLK) != 0;
      // Fixed records without carriage control, and record types outside fixed, variable and
      // sequenced, come back as raw bytes up to end of file.
      if (rtyp == RecordTypes.R_FIX && !isCC || rtyp != RecordTypes.R_FIX && rtyp != RecordTypes.R_VAR && rtyp != RecordTypes.R_SEQ)
        return image.Take((Int32)eof).ToArray();

      MemoryStream result = new MemoryStream();
      Int64 pos = 0;
      while (pos < eof)
      {
        Int32 count;
        if (rtyp == RecordTypes.R_FIX)
        {
          count = rsiz;
          // A zero record size ends decoding. With FD_BLK a record may not cross a block: with
          // 80-byte records, six fill 480 bytes and the seventh starts at 512.
          if (count == 0 || isBlk && pos % BlockSize + count > BlockSize)
          {
            pos = (pos / BlockSize + 1) * BlockSize;
            if (count == 0)
              break;
            continue;
          }
        }
        else
        {
          if (pos + 2 > eof)
            break;
          count = GetWord(image, (Int32)pos);
          // A 0xFFFF count means the rest of the block holds nothing, so reading moves on to the
          // next block.
          if (count == 0xFFFF)
          {
            pos = (pos / BlockSize + 1) * BlockSize;
            continue;
          }
          pos += 2;
        }
        // The last record is cut at end of file.
        if (pos + count > eof)
          count = (Int32)(eof - pos);
        Int32 start = (Int32)pos;
        Int32 length = count;
        // Records start on even bytes, so an odd count skips one pad byte.
        pos += count + (count & 1);
        if (rtyp == RecordTypes.R_SEQ)
        {
          // The first two bytes of a sequenced record are its sequence number and are dropped.
          start += Math.Min(2, length);
          length -= Math.Min(2, length);
        }
        if ((ratt & RecordAttributes.FD_FTN) != 0 && length > 0)
        {
          // The first byte is Fortran carriage control: '0' adds a line feed before the line, '1'
          // a form feed, and other bytes add nothing. The byte itself is always dropped.
          Byte cc = image[start];
          if (cc == (Byte)'0')
            result.WriteByte(10);
          else if (cc == (Byte)'1')
            result.WriteByte(12);
          start++;
          length--;
        }
        result.Write(image, start, length);
        // Any carriage-control attribute ends each record with CR LF.
        if (isCC)
        {
          result.WriteByte(13);
          result.WriteByte(10);
        }
      }
      return result.ToArray();
    }

    /// <summary>
    /// The reverse of <see cref="DecodeData"/> for variable and sequenced records with implied
    /// carriage control: one record per line. Other files keep their bytes.
    /// </summary>
    protected internal static Byte[] EncodeData(Byte[] header, Byte[] data)
    {
      RecordTypes rtyp = (RecordTypes)(header[14] & 0x0F);
      RecordAttributes ratt = (RecordAttributes)header[15];
      // Only variable and sequenced files with FD_CR are split into records; every other file
      // keeps its bytes.
      if ((rtyp != RecordTypes.R_VAR && rtyp != RecordTypes.R_SEQ) || (ratt & RecordAttributes.FD_CR) == 0)
        return data;
      MemoryStream result = new MemoryStream();
      Int32 start = 0;
      UInt16 seq = 0;
      while (start < data.Length)
      {
        // Lines end at LF, and a CR before the LF is removed. A last line without LF is still one
        // record.
        Int32 end = Array.IndexOf(data, (Byte)10, start);
        Int32 next = end < 0 ? data.Length : end + 1;
        if (end < 0)
          end = data.Length;
        if (end > start && data[end - 1] == 13)
          end--;
        // The count of a sequenced record includes its two sequence bytes.
        Int32 count = end - start + (rtyp == RecordTypes.R_SEQ ? 2 : 0);
        // With FD_BLK a record and its count word must fit in the current block. If not, a 0xFFFF
        // mark is written when two bytes remain, then zeros up to the block end.
        if ((ratt & RecordAttributes.FD_BLK) != 0 && result.Length % BlockSize + 2 + count > BlockSize)
        {
          if (result.Length % BlockSize <= BlockSize - 2)
          {
            result.WriteByte(0xFF);
            result.WriteByte(0xFF);
          }
          while (result.Length % BlockSize != 0)
            result.WriteByte(0);
        }
        result.WriteByte((Byte)count);
        result.WriteByte((Byte)(count >> 8));
        if (rtyp == RecordTypes.R_SEQ)
        {
          seq++;
          result.WriteByte((Byte)seq);
          result.WriteByte((Byte)(seq >> 8));
        }
        result.Write(data, start, end - start);
        // Odd records get a pad byte: "AB\r\nC" as variable records becomes 02 00 'A' 'B' 01 00
        // 'C' 00.
        if ((count & 1) != 0)
          result.WriteByte(0);
        start = next;
      }
      return result.ToArray();
    }
    #endregion Structures (reusable)

    #region Class RenderEntry
    /// <summary>A file or directory as Render lays it out.</summary>
    private class RenderEntry
    {
      public String Name;
      public String Type;
      public UInt16 Version = 1;
      /// <summary>
      /// The header block whose header and ident areas MakeHeader copies. It stays null for
      /// reserved files and UFDs until Render builds one.
      /// </summary>
      public Byte[] Template;
      /// <summary>
      /// Bytes written block by block along Runs; blocks past its end stay zero.
      /// </summary>
      public Byte[] Image;
      public Boolean Contiguous;
      public Boolean IsDirectory;
      public UInt16 Owner;
      public UInt16 Protection;
      /// <summary>
      /// Allocated blocks, which set how many runs and headers the entry needs.
      /// </summary>
      public Int32 Blocks;
      public UInt16 FileNumber;
      /// <summary>
      /// Extension header numbers, taken after all primary numbers.
      /// </summary>
      public List<UInt16> Extensions = new List<UInt16>();
      /// <summary>
      /// Allocated runs in VBN order, each at most 256 blocks.
      /// </summary>
      public List<(UInt32 Lbn, UInt32 Count)> Runs = new List<(UInt32 Lbn, UInt32 Count)>();
    }
    #endregion Class RenderEntry
  }
}
