using System;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.EXEMC {
    /// <summary>
    /// Second task flags word of the label block (L$BFL2); no bit of it is used yet.
    /// </summary>
    [Flags]
    public enum TS_FLG2 : UInt16 {
    }
}
