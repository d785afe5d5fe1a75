using System.Collections.Generic;
using System.IO;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Types;

namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// A list of byte blocks of any length, such as tape records without their framing. As bytes,
  /// the blocks follow one another.
  /// </summary>
  public class SimpleBlocksImage : BlocksImage {
    private readonly List<SmartArray<byte>> blocks = new List<SmartArray<byte>>();

    public void Add(SmartArray<byte> block) {
      blocks.Add(block);
    }

    public SmartArray<byte> this[long blkN] => blocks[(int)blkN];

    public override long BlocksCount => blocks.Count;

    public override long Length {
      get {
        long length = 0;
        foreach (SmartArray<byte> block in blocks) {
          length += block.Length;
        }
        return length;
      }
    }

    public override byte[] ToArray() {
      byte[] result = new byte[Length];
      long pos = 0;
      foreach (SmartArray<byte> block in blocks) {
        for (long i = 0; i < block.Length; i++) {
          result[pos + i] = block[i];
        }
        pos += block.Length;
      }
      return result;
    }

    public override LongArray<byte> ToLongArray() {
      return new LongArray<byte>(ToArray());
    }

    /// <summary>
    /// Replaces the blocks with one block of the file's bytes from offset (to the end when length
    /// is 0); returns the number of bytes read.
    /// </summary>
    public override long Load(string path, long offset = 0, long length = 0) {
      byte[] bytes = File.ReadAllBytes(path);
      if (length == 0) {
        length = bytes.Length - offset;
      }
      blocks.Clear();
      blocks.Add(new SmartArray<byte>(bytes)[new MyRange(offset, offset + length)]);
      return length;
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
