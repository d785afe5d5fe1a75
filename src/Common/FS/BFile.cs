using System.Collections.Generic;
using Ru.RenleRen.Helpers;

namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// A file of a file system: its name, the directories it is listed in and its streams. Parent is
  /// the file system that owns it, whose ToHostFileName gives its host name.
  /// </summary>
  public class BFile {
    /// <summary>
    /// Put between the full name and the DoubleCount of a file that repeats an earlier name, in
    /// FullNameWithDoubleCount and in host file names.
    /// </summary>
    public const char DoubleCountSeparator = '#';

    public BFile(BFileSystem parent) {
      Parent = parent;
      Name = string.Empty;
      Extension = string.Empty;
      Version = string.Empty;
      Directories = new List<BDirectory>();
      Streams = new BFileStreams();
      CreationDateTime = WDateTime.ZeroDate;
    }

    public BFileSystem Parent { get; private set; }

    public string Name { get; set; }

    /// <summary>
    /// The extension with its leading '.'.
    /// </summary>
    public string Extension { get; set; }

    public string Version { get; set; }

    public string FileName => Name + Extension;

    public string OnlyExtension => Extension.StartsWith(".") ? Extension.Substring(1) : Extension;

    /// <summary>
    /// Name of the first directory (e.g. "[1,1]", empty for the root) followed by the file name.
    /// </summary>
    public string FullName => (Directories.Count > 0 ? Directories[0].DirectoryName : string.Empty) + FileName;

    public string FullNameWithDoubleCount => DoubleCount > 0 ? FullName + DoubleCountSeparator + DoubleCount : FullName;

    public List<BDirectory> Directories { get; private set; }

    public BFileStreams Streams { get; private set; }

    public WDateTime CreationDateTime { get; set; }

    public bool IsChanged { get; set; }
    public bool IsFixed { get; set; }
    public bool IsPermanent { get; set; }
    public bool IsReadonly { get; set; }
    public bool IsWideName { get; set; }

    /// <summary>
    /// How many files of the same name come before this one in its directory.
    /// </summary>
    public int DoubleCount { get; set; }

    public BFileStream GetStream(Stream type) {
      return Streams.GetStream(type);
    }

    public void AddStream(BFileStream stream) {
      Streams.AddStream(stream);
    }

    public virtual void Destroy() {
      Streams.Clear();
      Directories.Clear();
    }
  }
}
