using System.Collections.Generic;
using Ru.RenleRen.DEC.OS.PDP11;
using Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;

namespace Ru.RenleRen.DEC.FS.PDP11 {
    /// <summary>
    /// File structure information entry with references
    /// </summary>
    public class MTBRU1FileHeaderWithRef : ODS1FileHeader {
        /// <summary>
        /// Contains references to Directory entries (in tabular form: [UFD#ID] [UFD File name]) 
        /// where a given file is located. If no references, the file has no Name (in the FS) and no Type.
        /// </summary>
        public List<MTBRU1Ufd> Refs = new();
        /// <summary>
        /// MTB BRU#1 File Header with References
        /// </summary>
        /// <param name="data">Binary plain data buffer</param>
        /// <param name="baseOffset">Block number of the first block of the data buffer</param>
        public MTBRU1FileHeaderWithRef(IArray<byte> data, int baseOffset = 0) : base(data, baseOffset) { }
    }
}
