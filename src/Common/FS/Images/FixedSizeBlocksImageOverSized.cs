/*
 * Block image whose buffer may be larger than the part in use: usableLength records the bytes in
 * use, set at construction or by SetUsableLength, while the inherited Length and BlocksCount still
 * cover the whole buffer.
 */
using Ru.RenleRen.Types;
using Ru.RenleRen.Helpers;

namespace Ru.RenleRen.Common.FS.Images
{
    public class FixedSizeBlocksImageOverSized : FixedSizeBlocksImage
    {
        long usableLength;

        public FixedSizeBlocksImageOverSized(byte[] buf)
            : base(buf)
        {
            usableLength = buf.Length;
        }

        public FixedSizeBlocksImageOverSized(LongArray<byte> buf)
            : base(buf)
        {
            usableLength = buf.Length;
        }

        public FixedSizeBlocksImageOverSized(SmartArray<byte> buf)
            : base(buf)
        {
            usableLength = buf.Length;
        }

        public FixedSizeBlocksImageOverSized(SmartArray<byte> buf, long pUsableLength)
            : base(buf)
        {
            usableLength = pUsableLength;
        }

        public FixedSizeBlocksImageOverSized(long size)
            : base(size)
        {
            usableLength = size;
        }

        /// <summary>
        /// The buffer gets the larger of size and maxSize while only size counts as usable: size
        /// 1000 with maxSize 4096 gives a 4096-byte buffer with 1000 usable.
        /// </summary>
        public FixedSizeBlocksImageOverSized(long size, long maxSize)
            : base(size > maxSize ? size : maxSize)
        {
            usableLength = size;
        }

        public void SetUsableLength(long pUsableLength)
        {
            usableLength = pUsableLength;
        }

        public long UsableLength
        {
            get { return usableLength; }
        }

        public long UsableBlocksCount
        {
            // Rounds up in logical blocks: 1000 usable bytes at 512 give 2.
            get { return (usableLength + LogicalBlockSize - 1) / LogicalBlockSize; }
        }
    }
}
