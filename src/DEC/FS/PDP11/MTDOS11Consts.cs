/*
 * Holds the 512-byte tape record size and a file order list that names only the volume info
 * metafile.
 */
using Ru.RenleRen.Common.FS;

namespace Ru.RenleRen.DEC.FS.PDP11
{
    public static class MTDOS11Consts
    {
        public const int DefaultBlockSize = 512;

        public static readonly string[] MTDOS11FileOrder =
        {
            MetaFiles.Get(MetaFileTypes.VolumeInfo).RegExpressionName
        };
    }
}
