using System;
using Ru.RenleRen.Common.FS;
using Stream = Ru.RenleRen.Common.FS.Stream;

namespace Ru.RenleRen.DEC.FS.PDP11
{
    /// <summary>
    /// A permanent file of an RT-11 volume: one contiguous run of blocks.
    /// </summary>
    public class RT11File : BFile
    {
        /// <summary>
        /// The file runs past the end of the volume; only the blocks inside it are read.
        /// </summary>
        public bool IsTruncated;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="parent">File system that owns the file.</param>
        public RT11File(BFileSystem parent)
            : base(parent)
        {
        }

        /// <summary>
        /// Data stream; BlkNum and BlkCount are the start block and the length from the directory.
        /// </summary>
        public BFixedBlocksSizeStream DataStream
        {
            get { return (BFixedBlocksSizeStream)Streams.GetStream(Stream.Data); }
            set { Streams.AddStream(value); }
        }
    }
}
