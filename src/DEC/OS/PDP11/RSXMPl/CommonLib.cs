using System;

using Ru.RenleRen.Helpers;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl
{
  /// <summary>
  /// Common translation subroutines for Mini-Partition Util for RSX.
  /// </summary>
  public static class CommonLib
  {
    /// <summary>
    /// Decodes a 16-bit mask with one nibble per class into "[system,owner,group,world]"; desc
    /// needs at least 16 entries, indexed by the inverted nibble value (0 to 15).
    /// </summary>
    public static string ProtectionDecode(this UInt16 prot, String[] desc) {
      // Stored bits are inverted before lookup, so a nibble of 0 reads as desc[15] and 15 reads as
      // desc[0]; e.g. 0xF0F0 gives owner desc[0], system desc[15].
      Byte world  = (Byte)(15 - ((prot >> 12) & 0x000F));
      Byte group  = (Byte)(15 - ((prot >>  8) & 0x000F));
      Byte owner  = (Byte)(15 - ((prot >>  4) & 0x000F));
      Byte system = (Byte)(15 - ((prot      ) & 0x000F));
      return "[" + desc[system] + "," + desc[owner] + "," + desc[group] + "," + desc[world] + "]";
    }

    /// <summary>
    /// Inverse of ProtectionDecode: field i of the comma list lands in nibble i, so text order is
    /// system, owner, group, world. Throws on an empty string or a name not in desc.
    /// </summary>
    public static UInt16 ProtectionEncode(this String prot, String[] desc) {
      UInt16 retval = 0;
      if (prot[0] == '[') prot = prot.Substring(1, prot.Length - 1);
      if (prot[prot.Length - 1] == ']') prot = prot.Substring(0, prot.Length - 1);
      var sp = prot.Split(',');
      for (Int32 i = 0; i < 4; i++) {
        // A missing field defaults to nibble 15, which ProtectionDecode reads back as desc[0].
        UInt32 v = 15;
        if (i < sp.Length) {
          v = 0;
          while (v < desc.Length && !StringHelpers.IsCIEQ(sp[i], desc[v]))
            v++;
          // An unmatched name leaves v equal to desc.Length and is refused, as it would spill
          // into the next nibble.
          if (v < desc.Length) v = 15 - v;
          else throw new ArgumentException("Unknown protection '" + sp[i] + "'", nameof(prot));
        }
        retval += (UInt16)(v << (i * 4));
      }
      return retval;
    }
  }
}
