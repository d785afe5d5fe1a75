using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Ru.RenleRen.Common.FS.Images;

namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// The meta files every file system serves: Get(-k) describes the meta file of type k, so the
  /// converters copy files from FirstMetaFileIndex (meta files first) up to FilesCount.
  /// </summary>
  public static class MetaFiles {
    private static readonly MetaFileDescription[] descriptions = {
      null,
      new MetaFileDescription(MetaFileTypes.MetaInfo, "$META", ".INF"),
      new MetaFileDescription(MetaFileTypes.OrderInfo, "$ORDER", ".INF"),
      new MetaFileDescription(MetaFileTypes.VolumeInfo, "$VOLUME", ".INF"),
      new MetaFileDescription(MetaFileTypes.BootBlock, "$BOOT", ".BLK"),
      new MetaFileDescription(MetaFileTypes.Monitor, "$MONITOR", ".SYS")
    };

    /// <summary>
    /// Size of a MyMetaFiles array: one slot per MetaFileTypes value.
    /// </summary>
    public static int MetaFileSlotsCount => descriptions.Length;

    /// <summary>
    /// The lowest index Get serves a meta file at.
    /// </summary>
    public static int FirstMetaFileIndex => 1 - descriptions.Length;

    /// <summary>
    /// Description of the meta file served at a negative index, or null.
    /// </summary>
    public static MetaFileDescription Get(int idx) {
      return (idx < 0 && -idx < descriptions.Length) ? descriptions[-idx] : null;
    }

    public static MetaFileDescription Get(MetaFileTypes type) {
      return descriptions[(int)type];
    }

    /// <summary>
    /// If the host file name is that of a meta file, makes the meta file with the data (lines of
    /// text, or a fixed area for the boot block and monitor) and returns its type as a positive
    /// number; otherwise returns 0 and no file.
    /// </summary>
    public static int CheckAndCreate(string hostFileName, BFileSystem fs, byte[] data, out MetaFile file) {
      string name = Path.GetFileName(hostFileName);
      for (int i = 1; i < descriptions.Length; i++) {
        MetaFileDescription desc = descriptions[i];
        if (Regex.IsMatch(name, desc.RegExpressionName, RegexOptions.IgnoreCase)) {
          file = new MetaFile(fs, desc.Type) { Name = desc.FileName, Extension = desc.ExtensionName };
          if (desc.Type == MetaFileTypes.BootBlock || desc.Type == MetaFileTypes.Monitor) {
            file.FixedDataStream = new BFixedBlocksSizeStream { Type = Stream.Fixed, IsValid = true, Data = new FixedSizeBlocksImage(data) };
          }
          else {
            List<string> lines = new List<string>();
            using (StringReader reader = new StringReader(StringBlocksImage.TextEncoding.GetString(data))) {
              for (string line = reader.ReadLine(); line != null; line = reader.ReadLine()) {
                lines.Add(line);
              }
            }
            file.TextStream = new BTextStream { Type = Stream.Text, IsValid = true };
            file.TextStream.Data.Add(lines);
          }
          return (int)desc.Type;
        }
      }
      file = null;
      return 0;
    }
  }
}
