namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// Kinds of meta files. The value is the slot in a file system's MyMetaFiles and, negated, the
  /// index that Get serves it at; None is never a meta file.
  /// </summary>
  public enum MetaFileTypes {
    None = 0,
    MetaInfo = 1,
    OrderInfo = 2,
    VolumeInfo = 3,
    BootBlock = 4,
    Monitor = 5
  }
}
