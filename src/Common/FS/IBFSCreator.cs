using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;

namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// Creates the file-system object of an IBFSInfo over the data of an image section.
  /// </summary>
  public delegate ImageBasedFileSystem IBFSCreator(IInformator pInformator, bool isReadonly, BlocksImage data, BoolArray changedBlocksFlags, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched);
}
