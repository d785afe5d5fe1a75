using System;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC
{
  /// <summary>
  /// User characteristics of a file header (H.UCHA).
  /// </summary>
  [Flags]
  public enum F_UCHA : Byte
  {
    UC_RES = 0x01,  // file was and should be contiguous
    UC_NBC = 0x02,  // no incremental backup
    UC_WBC = 0x04,  // write-back cached
    UC_RCK = 0x08,  // read-check
    UC_WCK = 0x10,  // write-check
    UC_CNB = 0x20,  // contiguous best effort
    UC_DLK = 0x40,  // deaccess-locked (not closed properly)
    UC_CON = 0x80   // contiguous
  }
}
