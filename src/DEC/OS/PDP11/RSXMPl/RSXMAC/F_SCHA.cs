using System;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC
{
  /// <summary>
  /// System characteristics of a file header (H.SCHA).
  /// </summary>
  [Flags]
  public enum F_SCHA : Byte
  {
    SC_CHK = 0x04,  // no header checksum
    SC_ACL = 0x08,  // access control list
    SC_SPL = 0x10,  // intermediate spooling file
    SC_DIR = 0x20,  // directory
    SC_BAD = 0x40,  // contains a bad block
    SC_MDL = 0x80   // marked for delete
  }
}
