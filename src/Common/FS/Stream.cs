using System;
using Ru.RenleRen.Attributes.CommonAttributes;

namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// Kinds of file streams. A file system reports the kinds it supports as a combination of flags.
  /// The external name is the text the messages print and the suffix of the host file that holds a
  /// stream other than Data.
  /// </summary>
  [Flags]
  public enum Stream {
    [ExternalName("Data")]
    Data = 1,
    [ExternalName("Text")]
    Text = 2,
    [ExternalName("Header")]
    Header = 4,
    [ExternalName("Fixed")]
    Fixed = 8,
    [ExternalName("Image")]
    Image = 16,
    [ExternalName("Binary")]
    Binary = 32
  }
}
