using System;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC
{
  /// <summary>
  /// RMS file organization, the high nibble of F.RTYP.
  /// </summary>
  public enum RecordOrganizations : Byte
  {
    R_RMS_SEQ = 0x00,  // sequential
    R_RMS_REL = 0x10,  // relative
    R_RMS_IDX = 0x20,  // indexed
    R_RMS_DIR = 0x30   // direct (hashed)
  }
}
