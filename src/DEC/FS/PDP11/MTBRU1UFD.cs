/*
 * A directory of a BRU#1 volume, built from its file system and an optional UIC or name.
 */
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.DEC.OS.PDP11;
using Ru.RenleRen.Helpers;

namespace Ru.RenleRen.DEC.FS.PDP11 {
    public class MTBRU1Ufd : UserFilesDirectory {
        public MTBRU1Ufd(BFileSystem parent) : base(parent) { }
        public MTBRU1Ufd(BFileSystem parent, UIC uic) : base(parent, uic) { }
        public MTBRU1Ufd(BFileSystem parent, string directoryName) : base(parent, directoryName) {
            // A name that IsNamed rejects is parsed as UIC text.
            if (!IsNamed(directoryName)) this.UIC = new(directoryName);
        }
    }
}
