using System;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC
{
  /// <summary>
  /// Record attribute bits of F.RATT.
  /// </summary>
  [Flags]
  public enum RecordAttributes : Byte
  {
    FD_FTN = 0x01,     // first byte of a record is FORTRAN carriage control
    FD_CR = 0x02,      // implied LF before and CR after each record
    FD_PRN = 0x04,     // sequence word is print control
    FD_BLK = 0x08,     // records do not cross block boundaries
    FD_MSBRCW = 0x10,  // RMS-11 record-length word in MSB order
    FD_UND = 0x80      // no such bit on disk: stands for values outside the known set
  }
}
