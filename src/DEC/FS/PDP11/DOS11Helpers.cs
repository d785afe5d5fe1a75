using System;
using System.Linq;

namespace Ru.RenleRen.DEC.FS.PDP11 {
    public static class DOS11Helpers {
        /// <summary>
        /// Converts DOS/BATCH-11 and RSX-11M/-11MPlus block numbers for volume with Reverse IO
        /// </summary>
        /// <param name="blockNum">UInt16 block number (16-bit 2's complement value)</param>
        /// <param name="hasReverseIO">Indicates to convert or not (need to be read from Home Words)</param>
        /// <returns>True if the block number was converted. If blockNum > 0x8000 then blockNum := 0x10000 - blockNum</returns>
        public static bool ConvertReverseBlockNum(this ref ushort blockNum, bool hasReverseIO) {
            // 0x8000 itself is left unchanged; only values strictly above it are negated, e.g.
            // 0xFFFE becomes 2 and 0x8001 becomes 0x7FFF.
            bool res = hasReverseIO && (blockNum > 0x8000);
            // The subtraction is done in int and cast back, so the result always fits in 16 bits.
            if (res) blockNum = (ushort)(0x10000 - blockNum);
            return res;
        }
    }
}
