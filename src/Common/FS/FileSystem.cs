using Ru.RenleRen.Attributes.CommonAttributes;

namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// File systems the program knows. The command line names them by the member name in any case
  /// ("rt11", "DOS11"); the Name attribute is the text the messages print. Tape variants (DOS-11
  /// and BRU magtapes) report the value of their disk file system.
  /// </summary>
  public enum FileSystem {
    [Name("NONE")]
    NONE = 0,
    [Name("RT-11")]
    RT11,
    [Name("DOS-11")]
    DOS11,
    [Name("XXDP")]
    XXDP,
    [Name("ODS-1")]
    ODS1,
    [Name("BRU")]
    BRU1,
    [Name("CAPS-11")]
    CAPS11,
    [Name("CP/M")]
    CPM,
    [Name("WinFS")]
    WinFS
  }
}
