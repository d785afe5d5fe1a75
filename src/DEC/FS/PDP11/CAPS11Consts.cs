using Ru.RenleRen.Common.FS;

namespace Ru.RenleRen.DEC.FS.PDP11
{
    /// <summary>
    /// Постоянные, зависимые от PDP11 и относящиеся к CAPS11 файл-системе.
    /// </summary>
    public static class CAPS11Consts
    {
        /// <summary>
        /// Размер блока по умолчанию.
        /// </summary>
        public const int DefaultBlockSize = 128;

        /// <summary>
        /// CAPS11FileSystem file ordering.
        /// </summary>
        public static readonly string[] CAPS11FileOrder = { MetaFiles.Get(MetaFileTypes.VolumeInfo).RegExpressionName };
    }
}
