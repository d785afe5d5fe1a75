using System;
using System.IO;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.Std;

namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// Root of all file systems. Get serves meta files at negative indices (-1 .. MetaFiles.FirstMetaFileIndex)
  /// and files at 0 .. FilesCount-1; Put takes files from another file system.
  /// The constructor does not call Init: a subclass calls it once its own fields are set.
  /// </summary>
  public abstract class BFileSystem {
    protected IInformator informator;

    /// <summary>
    /// Meta files put into this file system, by MetaFileTypes value.
    /// </summary>
    protected MetaFile[] MyMetaFiles;

    protected BFileSystem(IInformator pInformator) {
      informator = pInformator;
      MyMetaFiles = new MetaFile[MetaFiles.MetaFileSlotsCount];
    }

    public abstract FileSystem FileSystem { get; }
    public abstract Stream Streams { get; }
    public abstract int FilesCount { get; }

    public abstract void Init();
    public abstract void Destroy();
    public abstract StatusCode Parse();

    /// <summary>
    /// Makes the file system empty; not supported unless a file system overrides it.
    /// </summary>
    public virtual StatusCode Zero() {
      return informator.Set(StatusCode.FileSystemNotSupportedFeature, GetType().Name + ".Zero");
    }

    public abstract BFile Get(int fileIdx);
    public abstract StatusCode Put(string hostFileName, DateTime hostFileDate, bool isReadonly, byte[] data);
    public abstract StatusCode Put(BFile file);
    public abstract void SortFiles();
    public abstract StatusCode Render();
    public abstract StatusCode Patch();
    public abstract StatusCode UnPatch();

    public abstract bool IsWideListingNeeded { get; }
    public abstract void DiagDir(TextWriter stream);
    public abstract void Dir(TextWriter stream);

    public abstract string ToHostFileName(BFile file, string streamName);
    public abstract string FromHostFileName(string hostFileName, out string fileName, out string fileExtension);
    public abstract string[] FileOrder();

    /// <summary>
    /// Called before the file is added to the directory: DoubleCount becomes the number of files
    /// already there with the same name and extension (ignoring case), so the first one gets 0.
    /// </summary>
    public static void CheckDoubles(BDirectory dir, BFile file) {
      int count = 0;
      foreach (BFile other in dir.Files) {
        if (other.Name.IsCIEQ(file.Name) && other.Extension.IsCIEQ(file.Extension)) {
          count++;
        }
      }
      file.DoubleCount = count;
    }
  }
}
