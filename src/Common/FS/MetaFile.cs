namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// A file that carries information about the file system rather than a file of it: a text (the
  /// file list, the order of files, the volume info) or a fixed area (boot block, monitor).
  /// </summary>
  public class MetaFile : BFile {
    public MetaFile(BFileSystem fs, MetaFileTypes type) : base(fs) {
      Type = type;
    }

    public MetaFileTypes Type { get; set; }

    public BTextStream TextStream {
      get { return (BTextStream)Streams.GetStream(Stream.Text); }
      set { Streams.AddStream(value); }
    }

    public BFixedBlocksSizeStream FixedDataStream {
      get { return (BFixedBlocksSizeStream)Streams.GetStream(Stream.Fixed); }
      set { Streams.AddStream(value); }
    }
  }
}
