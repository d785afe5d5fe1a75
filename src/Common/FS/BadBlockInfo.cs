namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// One bad block read from an error log. TrackN is -1 when the log gives only block numbers.
  /// </summary>
  public class BadBlockInfo {
    public long BlockN { get; set; }
    public int TrackN { get; set; }
    public int HeadN { get; set; }
    public int SectorN { get; set; }
  }
}
