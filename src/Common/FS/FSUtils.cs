using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Windows.WindowsFS;

namespace Ru.RenleRen.Common.FS {
  public static class FSUtils {
    /// <summary>
    /// Creates the file system of the device's FSInfo whose FileSystem is exactly the one asked
    /// for: a host folder file system on fileName, or an image file system over data. A file
    /// system the device does not hold is fatal.
    /// </summary>
    public static BFileSystem CreateFS(IInformator informator, string fileName, DeviceInfo deviceInfo, FileSystem fileSystem, BlocksImage data, bool isReadonly, BoolArray changedBlocks, BadBlockInfo[] badBlocks, bool isDDMayBePatched) {
      FSInfo fsInfo = null;
      if (deviceInfo.FSInfos.IsNotNull()) {
        foreach (FSInfo info in deviceInfo.FSInfos) {
          if (info.FileSystem == fileSystem) {
            fsInfo = info;
            break;
          }
        }
      }
      BFileSystem result = null;
      if (fsInfo is WinFSInfo winFSInfo) {
        result = winFSInfo.Creator(informator, fileName, isReadonly);
      }
      else if (fsInfo is IBFSInfo ibfsInfo && ibfsInfo.FSCreator.IsNotNull()) {
        result = ibfsInfo.FSCreator(informator, isReadonly, data, changedBlocks, badBlocks, isDDMayBePatched);
      }
      else {
        informator.Fatal($"File system {fileSystem.GetName()} is not supported on device {deviceInfo.DeviceName}");
      }
      return result;
    }
  }
}
