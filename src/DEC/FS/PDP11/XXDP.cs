/*
 * Adds XXDP as a variant of the DOS-11 file system. XXDPFSInfo reports the XXDP kind and provides
 * a creator delegate that builds an XXDPFileSystem over a block image, passing itself as the file
 * system info. XXDPFileSystem takes its structures from DOS11FileSystem and changes only the
 * reported kind, the directory listing and the file order.
 */
using System;
using System.IO;

using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Support.Interfaces;

using Ru.RenleRen.DEC.Common.PDP11;

using Ru.RenleRen.Helpers;

using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Support.SupportLibs;

namespace Ru.RenleRen.DEC.FS.PDP11 {

  public class XXDPFSInfo: DOS11FSInfo {

    override public FileSystem FileSystem => FileSystem.XXDP;

    override public IBFSCreator FSCreator => fsCreator;

    public XXDPFSInfo(Device parentDevice): base(parentDevice) {
      fsCreator = new IBFSCreator(Creator);
    }

    public XXDPFileSystem Creator(IInformator pInformator, bool isReadonly, BlocksImage data, BoolArray changedBlocksFlags, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched) {
      return new XXDPFileSystem(pInformator, this, isReadonly, data, changedBlocksFlags, badBlocks, pIsDDMayBePatched);
    }
  }
}
namespace Ru.RenleRen.DEC.FS.PDP11 {

  public static class XXDPConsts {

    /// <summary>
    /// Regular expressions in display order, starting with the meta files' names. Used as groups
    /// for FileSort.SortFileNames, a name takes the first pattern it matches, so the specific
    /// monitor names must stay before the catch-all .*\.SYS.
    /// </summary>
    public static readonly string[] XXDPFileOrder = {
      MetaFiles.Get(MetaFileTypes.VolumeInfo).RegExpressionName,
      MetaFiles.Get(MetaFileTypes.BootBlock).RegExpressionName,
      MetaFiles.Get(MetaFileTypes.Monitor).RegExpressionName,
      @"XXDPSM\.SYS",
      @"XXDPXM\.SYS",
      @"DRSSM\.SYS",
      @"DRSXM\.SYS",
      @".*\.SYS",
      @"START\..*",
      @"HELP\..*",
      @".*\.CCC",
      @".*\.BIC",
      @".*\.BIN"
    };
  }
  
  public class XXDPFileSystem : DOS11FileSystem {

    public XXDPFileSystem(IInformator pInformator, DOS11FSInfo pFSInfo, bool pIsReadonly, BlocksImage pImage_data, BoolArray pChangedblocks, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched) : base(pInformator, pFSInfo, pIsReadonly, pImage_data, pChangedblocks, badBlocks, pIsDDMayBePatched) {
    }

    override public FileSystem FileSystem => FileSystem.XXDP;

    public override void Dir(TextWriter stream) {
      DiagDir(stream);
      stream.WriteLine();
      // Meta directories are skipped, and so are unnamed directories with no files.
      foreach (DOSUfd df in MFD.Directories.MyCast<DOSUfd>()) {
        if (!df.IsMetaDirectory) {
          if (df.SimpleDirectoryName.IsNotNullOrEmpty() || df.Files.Count > 0) {
            stream.WriteLine();
            stream.WriteLine(df.DirectoryName);
            stream.WriteLine();
            stream.WriteLine("ENTRY# FILNAM.EXT        DATE          LENGTH  START   VERSION");
            stream.WriteLine();
            for (int i = 0; i < df.Files.Count; i++) {
              // Entry numbers are shown 1-based.
              stream.WriteLine(DirectoryEntryAsText(i, df.Files[i] as DOS11File) ?? "");
            }
          }
        }
      }
      stream.WriteLine();
      // Free space is the volume's block count minus the blocks marked used in the bitmap, not the
      // sum of file lengths.
      stream.WriteLine(String.Format("FREE BLOCKS: {0}", VolumeBlocksCount - BitmapUsedBlocksCount()));
    }

    public override string[] FileOrder()
      => XXDPConsts.XXDPFileOrder;

    /// <summary>
    /// Columns are entry number, name, extension, date, length and start, with the start printed as
    /// six octal digits. Non-contiguous files take the length from the block list count and the
    /// start from its first block, so they need at least one block. Contiguous files are marked C
    /// and use the data stream's start block and count.
    /// </summary>
    private static string DirectoryEntryAsText(int fileidx, DOS11File f) {
      if (!f.IsContiguous) {
        return String.Format("{0,5}  {1,-6}{2,-3}{3,15}{4,11}    {5}", fileidx + 1, f.Name, f.Extension, f.CreationDateTime.Date.DisplayDate, f.BlockList.Count, OctalConverters.Octal(f.BlockList.BlockNums[0], 6));
      }
      else {
        return String.Format("{0,5}  {1,-6}{2,-3}{3,15}{4,11}C   {5}", fileidx + 1, f.Name, f.Extension, f.CreationDateTime.Date.DisplayDate, f.DataStream.BlkCount, OctalConverters.Octal(f.DataStream.BlkNum, 6));
      }
    }
  }
}
