using System;
using Ru.RenleRen.Support.Interfaces;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC
{
  /// <summary>
  /// ODS-1 protection word: four nibbles for system, owner, group and world (bits 0-3 up to
  /// 12-15); a set bit denies read (1), write (2), extend (4) or delete (8).
  /// </summary>
  [Serializable]
  public class FileProtection
  {
    /// <summary>
    /// Access text indexed by the granted bits, the inverted nibble: 0 = none, 15 = "RWED".
    /// </summary>
    public static readonly String[] Accesses = BuildAccesses();

    private readonly UInt16 value;

    public FileProtection(IArray<UInt16> value, Int32 offset)
    {
      this.value = value[offset];
    }

    /// <summary>
    /// "[S,O,G,W]", e.g. 0160000 gives "[RWED,RWED,RWED,R]".
    /// </summary>
    public String Protection => value.ProtectionDecode(Accesses);

    public override String ToString() => Protection;

    private static String[] BuildAccesses()
    {
      var res = new String[16];
      for (Int32 k = 0; k < res.Length; k++)
        res[k] = ((k & 1) != 0 ? "R" : "") + ((k & 2) != 0 ? "W" : "") + ((k & 4) != 0 ? "E" : "") + ((k & 8) != 0 ? "D" : "");
      return res;
    }
  }
}
