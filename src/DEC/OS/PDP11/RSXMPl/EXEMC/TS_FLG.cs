using System;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.EXEMC {
    /// <summary>
    /// Task flags word of the label block (L$BFLG), values in octal as the task builder defines
    /// them.
    /// </summary>
    [Flags]
    public enum TS_FLG : UInt16 {
        TS_NXH = 0x0001,    // 000001 no external header
        TS_XHR = 0x0004,    // 000004 external header
        TS_IOP = 0x0010,    // 000020 privileged task does not map the I/O page
        TS_CHK = 0x0040,    // 000100 checkpoint flag
        TS_CMP = 0x0080,    // 000200 compatibility mode
        TS_PRV = 0x0100,    // 000400 privileged
        TS_NSD = 0x0400,    // 002000 no send
        TS_SLV = 0x0800,    // 004000 slave
        TS_PMD = 0x1000,    // 010000 post-mortem dump
        TS_ACP = 0x2000,    // 020000 ancillary control processor
        TS_NHD = 0x4000,    // 040000 no header
        TS_PIC = 0x8000     // 100000 position independent code
    }
}
