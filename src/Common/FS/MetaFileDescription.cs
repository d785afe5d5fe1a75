using System.IO;
using System.Text.RegularExpressions;

namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// Name of a meta file, the directory it is listed in, and the pattern its host file name
  /// matches.
  /// </summary>
  public class MetaFileDescription {
    public MetaFileDescription(MetaFileTypes type, string fileName, string extensionName) {
      Type = type;
      FileName = fileName;
      ExtensionName = extensionName;
      DirectoryName = BDirectory.MetaDirectoryName;
      FullName = Path.Combine(DirectoryName, FileName + ExtensionName);
      RegExpressionName = "^" + Regex.Escape(FileName + ExtensionName) + "$";
    }

    public MetaFileTypes Type { get; private set; }
    public string FileName { get; private set; }

    /// <summary>
    /// The extension with its leading '.'.
    /// </summary>
    public string ExtensionName { get; private set; }

    public string DirectoryName { get; private set; }
    public string FullName { get; private set; }
    public string RegExpressionName { get; private set; }
  }
}
