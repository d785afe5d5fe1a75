using Ru.RenleRen.Common.FS;

namespace Ru.RenleRen.DigitalResearch.FS {
    /// <summary>
    /// The single directory of a CP/M volume, or a meta directory under it.
    /// </summary>
    public class CPMFilesDirectory : BDirectory {
        public CPMFilesDirectory(BFileSystem parent, string directoryName)
            : base(parent) {
            DirectoryName = directoryName;
        }
    }
}
