using System.Linq;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Types;

namespace Ru.RenleRen.Common.FS.Images
{
    /// <summary>
    /// Common surface for disk and tape images: sizes, whole-image copies and file load/save.
    /// </summary>
    public abstract class BlocksImage
    {
        public abstract long Length { get; }
        /// <summary>
        /// Unit of BlocksCount depends on the image kind: fixed-size blocks or tape records.
        /// </summary>
        public abstract long BlocksCount { get; }

        public abstract byte[] ToArray();
        public abstract LongArray<byte> ToLongArray();

        /// <summary>
        /// Loads the device image from a file.
        /// </summary>
        /// <param name="path">path to file</param>
        /// <param name="offset">offset from the start of the file in bytes</param>
        /// <param name="length">length of block read from file in bytes</param>
        /// <returns>length of data read actually from file in bytes</returns>
        public abstract long Load(string path, long offset = 0, long length = 0);


        /// <summary>
        /// Saves all device image bytes in file.
        /// </summary>
        /// <param name="path">path to file</param>
        /// <param name="fileOffset">offset from the start of the file in bytes</param>
        /// <param name="offset">offset from the start of the data buffer in bytes</param>
        /// <param name="length">length of data in buffer in bytes - if 0 only length of device data</param>
        public abstract void Save(string path, long fileOffset, long offset = 0, long length = 0);

        public abstract void SaveAllBytes(string fname);
    }
}
