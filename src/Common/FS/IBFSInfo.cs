namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// Description of a file system that lives in an image: its layout constants and the creator of
  /// the file-system object. The device table sets BlockSize and BlockCount; BlockCount of -1 or
  /// 0xFFFFFFFF means no fixed limit.
  /// </summary>
  public abstract class IBFSInfo : FSInfo {
    public abstract IBFSCreator FSCreator { get; }

    public int BlockSize { get; set; }

    public long BlockCount { get; set; }
  }
}
