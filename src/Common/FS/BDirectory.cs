using System;
using System.Collections.Generic;
using System.Reflection;
using Ru.RenleRen.Helpers;

namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// A directory of a file system. The name may carry brackets ("[1,1]"); SimpleDirectoryName is
  /// the name without them. Two special directories hold the meta files and the lost files.
  /// </summary>
  public class BDirectory {
    public const string MetaDirectoryName = "@MetaFiles@";
    public const string LostAndFoundDirectoryName = "@LostAndFound@";

    private string directoryName;

    public BDirectory(BFileSystem parent) {
      Parent = parent;
      Files = new List<BFile>();
      Directories = new List<BDirectory>();
      directoryName = string.Empty;
    }

    public BDirectory(BFileSystem parent, string directoryName) : this(parent) {
      this.directoryName = directoryName;
    }

    public BFileSystem Parent { get; private set; }

    public List<BFile> Files { get; private set; }

    public List<BDirectory> Directories { get; private set; }

    public virtual string DirectoryName {
      get { return directoryName; }
      set { directoryName = value; }
    }

    public virtual string SimpleDirectoryName => directoryName.TrimStart('[').TrimEnd(']');

    /// <summary>
    /// Host sub-folders of the directory: one part holding its name, or one empty part for the
    /// root.
    /// </summary>
    public virtual string[] DirectoryParts => new string[] { SimpleDirectoryName.IsNullOrEmpty() ? string.Empty : DirectoryName };

    public bool IsMetaDirectory => SimpleDirectoryName.IsCSEQ(MetaDirectoryName);
    public bool IsLostAndFoundDirectory => SimpleDirectoryName.IsCSEQ(LostAndFoundDirectoryName);
    public bool IsSpecialDirectory => IsMetaDirectory || IsLostAndFoundDirectory;

    /// <summary>
    /// Finds the sub-directory of that name (brackets and case ignored) or adds a new one of this
    /// directory's own type, made through its (BFileSystem, string) constructor. An empty name
    /// gives this directory.
    /// </summary>
    public BDirectory SearchOrAddDirectory(BFileSystem fs, string name) {
      string simpleName = name.TrimStart('[').TrimEnd(']');
      if (simpleName.IsNullOrEmpty()) {
        return this;
      }
      foreach (BDirectory dir in Directories) {
        if (dir.SimpleDirectoryName.IsCIEQ(simpleName)) {
          return dir;
        }
      }
      BDirectory result = (BDirectory)Activator.CreateInstance(GetType(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { fs, name }, null);
      Directories.Add(result);
      return result;
    }
  }
}
