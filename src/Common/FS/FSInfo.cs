namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// Description of a file system that a device can hold; FSUtils.CreateFS picks it by FileSystem.
  /// </summary>
  public abstract class FSInfo {
    public abstract FileSystem FileSystem { get; }
  }
}
