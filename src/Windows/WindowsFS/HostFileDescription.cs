using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;

namespace Ru.RenleRen.Windows.WindowsFS
{
	/// <summary>
	/// A host file or folder named on the command line, with the device, section schema and file
	/// system it is read as. FileName is a field so the command-line parser can fill it by ref.
	/// </summary>
	public class HostFileDescription
	{
		public string FileName;

		public DeviceInfo DeviceInfo { get; set; }
		public SectionSchemas Schema { get; set; }
		public FileSystem DefaultFileSystem { get; set; }

		/// <summary>
		/// Size of the host file; 0 until an image is opened.
		/// </summary>
		public long FileSize { get; set; }

		/// <summary>
		/// Size asked for the image to be written (-size); 0 when not given.
		/// </summary>
		public long ForcedDataSize { get; set; }

		public HostFileDescription(string fileName, DeviceInfo deviceInfo, SectionSchemas schema, FileSystem defaultFileSystem = FileSystem.NONE)
		{
			FileName = fileName;
			DeviceInfo = deviceInfo;
			Schema = schema;
			DefaultFileSystem = defaultFileSystem;
		}

		public HostFileDescription CloneHostFileDescription() => (HostFileDescription)MemberwiseClone();

		/// <summary>
		/// Forgets the file; the device stays, as every command sets it again.
		/// </summary>
		public void Clear()
		{
			FileName = string.Empty;
			Schema = SectionSchemas.None;
			DefaultFileSystem = FileSystem.NONE;
			FileSize = 0;
			ForcedDataSize = 0;
		}
	}
}
