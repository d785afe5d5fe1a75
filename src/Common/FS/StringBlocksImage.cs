using System.Collections.Generic;
using System.IO;
using System.Text;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Types;

namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// Text kept as lines; each line is one block. As bytes, the lines are UTF-8 text with the host's
  /// line ends.
  /// </summary>
  public class StringBlocksImage : BlocksImage {
    public static readonly Encoding TextEncoding = new UTF8Encoding(false);

    private readonly List<string> lines = new List<string>();

    public void Add(IEnumerable<string> strings) {
      lines.AddRange(strings);
    }

    public int StringCount => lines.Count;

    public string this[int idx] => lines[idx];

    public string[] ToStrings() {
      return lines.ToArray();
    }

    public override long Length => ToArray().LongLength;

    public override long BlocksCount => lines.Count;

    public override byte[] ToArray() {
      StringBuilder text = new StringBuilder();
      foreach (string line in lines) {
        text.Append(line).Append(System.Environment.NewLine);
      }
      return TextEncoding.GetBytes(text.ToString());
    }

    public override LongArray<byte> ToLongArray() {
      return new LongArray<byte>(ToArray());
    }

    /// <summary>
    /// Replaces the lines with those of the whole host file; offset and length are not used.
    /// </summary>
    public override long Load(string path, long offset = 0, long length = 0) {
      lines.Clear();
      lines.AddRange(File.ReadAllLines(path, TextEncoding));
      return new FileInfo(path).Length;
    }

    public override void Save(string path, long fileOffset, long offset = 0, long length = 0) {
      byte[] bytes = ToArray();
      if (length == 0) {
        length = bytes.Length - offset;
      }
      using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read)) {
        fs.Seek(fileOffset, SeekOrigin.Begin);
        fs.Write(bytes, (int)offset, (int)length);
      }
    }

    public override void SaveAllBytes(string fname) {
      File.WriteAllBytes(fname, ToArray());
    }
  }
}
