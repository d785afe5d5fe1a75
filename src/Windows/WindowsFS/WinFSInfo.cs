using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Support.Interfaces;

namespace Ru.RenleRen.Windows.WindowsFS
{
	/// <summary>
	/// The host folder file system of the Path device.
	/// </summary>
	public class WinFSInfo : FSInfo
	{
		public WinFSInfo(Device parentDevice)
		{
		}

		public override FileSystem FileSystem => FileSystem.WinFS;

		public WinFileSystem Creator(IInformator pInformator, string path, bool isReadonly)
		{
			return new WinFileSystem(pInformator, path, isReadonly);
		}
	}
}
