/*
 * PDP-11 constants: the 512-byte block size and the bounds of the vector area and the I/O page,
 * written as octal text and converted by OctalConverters.Octal.
 */
using Ru.RenleRen.Support.Converters;

namespace Ru.RenleRen.DEC.Common.PDP11 {
    public static class Consts {
    public const ushort BlockSize = 512;

    public static readonly ushort VectorsLowAddress = OctalConverters.Octal("000000");
    public static readonly ushort VectorsHighAddress = OctalConverters.Octal("000777");
    public static readonly ushort IOPageLowAddress = OctalConverters.Octal("160000");
    public static readonly ushort IOPageHighAddress = OctalConverters.Octal("177777");
  }
}
