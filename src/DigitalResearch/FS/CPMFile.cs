using System.Collections.Generic;

using Ru.RenleRen.Common.FS;

using Stream = Ru.RenleRen.Common.FS.Stream;

namespace Ru.RenleRen.DigitalResearch.FS {
    /// <summary>
    /// A file of a CP/M volume.
    /// </summary>
    public class CPMFile : BFile {
        // Number of 128-byte records of the file.
        public int SectorsCount;
        // Length of the file in bytes, a whole number of records.
        public long Length;
        // Allocation blocks of the file in extent order.
        public List<ushort> Clusters;
        // Some of the file's records lie past the end of the disk.
        public bool IsTruncated;
        // False when none of the file's records could be read.
        public bool IsGoodFile;

        public CPMFile(BFileSystem parent)
            : base(parent) {
            SectorsCount = 0;
            Clusters = new List<ushort>();
            IsTruncated = false;
            IsGoodFile = true;
        }

        public BFixedBlocksSizeStream DataStream {
            get {
                return (BFixedBlocksSizeStream)Streams.GetStream(Stream.Data);
            }
            set {
                Streams.AddStream(value);
            }
        }

        public override void Destroy() {
            base.Destroy();
            Clusters = null;
        }
    }
}
