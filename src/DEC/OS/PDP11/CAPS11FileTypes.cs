using System;

namespace Ru.RenleRen.DEC.OS.PDP11
{
    /// <summary>
    /// File type byte of a cassette file header (.FTYPE). Only the ordinary type is named; any
    /// other code is kept as its number.
    /// </summary>
    public enum CAPS11FileTypes : byte
    {
        Normal = 0
    }
}
