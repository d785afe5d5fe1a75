using System;

namespace Ru.RenleRen.Support.Std
{
  /// <summary>
  /// Result of an operation; OK is the default value, so a fresh status means no error.
  /// </summary>
  public enum StatusCode
  {
    OK = 0,
    HostFileError,
    FileSystemFormatError,
    FileSystemOverflow,
    FileSystemDuplicate,
    FileSystemNotSupportedFeature,
  }
}
