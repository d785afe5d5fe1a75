using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;

namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// File system over the data of an image section. ChangedData and BadBlocks may be null.
  /// </summary>
  public abstract class ImageBasedFileSystem : BFileSystem {
    protected BlocksImage Image { get; private set; }
    protected BoolArray ChangedData { get; private set; }
    protected BadBlockInfo[] BadBlocks { get; private set; }
    protected bool IsReadonly { get; private set; }

    protected ImageBasedFileSystem(IInformator pInformator, BlocksImage pImageData, BoolArray pChangedBlocks, bool pIsReadonly, BadBlockInfo[] badBlocks)
      : base(pInformator) {
      Image = pImageData;
      ChangedData = pChangedBlocks;
      IsReadonly = pIsReadonly;
      BadBlocks = badBlocks;
    }
  }
}
