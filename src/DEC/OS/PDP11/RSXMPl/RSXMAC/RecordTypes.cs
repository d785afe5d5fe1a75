using System;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC
{
  /// <summary>
  /// Record format, the low nibble of F.RTYP.
  /// </summary>
  public enum RecordTypes : Byte
  {
    R_UND = 0,    // undefined
    R_FIX = 1,    // fixed length
    R_VAR = 2,    // variable length
    R_SEQ = 3,    // variable with sequence word (VFC)
    R_STM = 4,    // stream
    R_STMLF = 5,  // stream, LF delimited
    R_STMCR = 6   // stream, CR delimited
  }
}
