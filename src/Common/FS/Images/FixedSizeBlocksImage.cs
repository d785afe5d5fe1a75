/*
 * Keeps a block device image in one byte array, addressed in logical blocks for content access and
 * in physical blocks for raw transfers, both 512 bytes until SetBlockSize changes them on a parent
 * image. Public constructors make parents; the block-number and block-range indexers return views
 * built from the matching slice of the parent's bytes and numbered from 0, and assigning to those
 * indexers writes the given image's bytes back. Load, Save and SaveAllBytes hand InterlaceOffset
 * to LongArrayReadWrite so offsets can be remapped by physical block.
 */
using System.Text;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Types;
using System;
using Ru.RenleRen.Support.Interfaces;

namespace Ru.RenleRen.Common.FS.Images
{
    public class FixedSizeBlocksImage : BlocksImage
    {
        /// <summary>
        /// Maps a physical block number, given the total physical block count, to the block used in
        /// the file; null means offsets pass through unchanged.
        /// </summary>
        protected MakeInterlace interlacer = null;

        readonly SmartArray<byte> data;
        readonly WordMappedSmartArray wdata;

        long logicalBlockSize = 0;
        long physicalBlockSize = 0;

        readonly FixedSizeBlocksImage Parent = null;
        /// <summary>
        /// True only for images from the public constructors.
        /// </summary>
        readonly bool isParent = false;
        /// <summary>
        /// For a view, the block range it covers in its parent; parents store 0 through their byte
        /// length here.
        /// </summary>
        readonly MyRange myRange;
        readonly MyRange offRange;

        #region BI constructors

        /// <summary>
        /// Every public constructor makes a parent image with 512-byte logical and physical blocks
        /// and no interlacer.
        /// </summary>
        public FixedSizeBlocksImage(byte[] buf)
        {
            data = new SmartArray<byte>(buf);

            logicalBlockSize = 512;
            physicalBlockSize = 512;
            isParent = true;
            myRange = new MyRange(0, buf.Length);

            wdata = new WordMappedSmartArray(data);
        }

        public FixedSizeBlocksImage(LongArray<byte> buf)
        {
            data = new SmartArray<byte>(buf);

            logicalBlockSize = 512;
            physicalBlockSize = 512;
            isParent = true;
            myRange = new MyRange(0, buf.Length);

            wdata = new WordMappedSmartArray(data);
        }

        /// <summary>
        /// Uses the given array object itself, so writes through this image show in the caller's
        /// array.
        /// </summary>
        public FixedSizeBlocksImage(SmartArray<byte> buf)
        {
            data = buf;

            logicalBlockSize = 512;
            physicalBlockSize = 512;
            isParent = true;
            myRange = new MyRange(0, buf.Length);

            wdata = new WordMappedSmartArray(data);
        }

        public FixedSizeBlocksImage(long size)
        {
            data = new SmartArray<byte>(size);

            logicalBlockSize = 512;
            physicalBlockSize = 512;
            isParent = true;
            myRange = new MyRange(0, size);

            wdata = new WordMappedSmartArray(data);
        }
        #endregion
        #region BlocksImage members

        /// <summary>
        /// Устанавливет размер и формат записи образа для данного устройства.
        /// </summary>
        /// <param name="physicalBlockSize">Длина физического блока в образе</param>
        /// <param name="interlacer">Преобразователь последовательного доступа в случайный для данного устройства</param>
        public void SetBlockSize(long physicalBlockSize, MakeInterlace interlacer)
        {
            // Has effect only on a parent, since views copied both sizes when made;
            // physicalBlockSize drives PhysicalBlocksCount, InterlaceOffset and the physical block
            // accessors, not the logical ones.
            if (isParent)
            {
                this.physicalBlockSize = physicalBlockSize;
                this.interlacer = interlacer;
            }
        }

        /// <summary>
        /// Устанавливет размер и формат записи образа для данного устройства.
        /// </summary>
        public void SetBlockSize(long logicalBlockSize)
        {
            // The logical size drives block numbering for the indexers, the logical block
            // accessors, SetBlk and BlocksCount; views made before this call keep the old size.
            if (isParent)
            {
                this.logicalBlockSize = logicalBlockSize;
            }
        }

        public bool IsInterlaced { get { return interlacer.IsNotNull(); } }

        /// <summary>
        /// Example: with 256-byte physical blocks, offset 600 splits into block 2 and offset 88; if
        /// the interlacer maps block 2 to block 5, the result is 5*256+88 = 1368.
        /// </summary>
        public long InterlaceOffset(long offset)
        {
            long off = offset;
            if (interlacer.IsNotNull())
            {
                // split physical and offset on block
                long blkNo = offset / physicalBlockSize; offset = offset % physicalBlockSize;

                blkNo = interlacer(blkNo, PhysicalBlocksCount);

                // recompose offset from block number
                off = blkNo * physicalBlockSize + offset;
            }
            return off;
        }

        public override long Length { get { return data.Length; } }
        /// <summary>
        /// Rounds up, so a partly filled last block counts: 1000 bytes in 512-byte blocks give 2.
        /// </summary>
        public override long BlocksCount { get { return (Length + LogicalBlockSize - 1) / LogicalBlockSize; } }

        public long PhysicalBlocksCount { get { return (Length + PhysicalBlockSize - 1) / PhysicalBlockSize; } }

        public long LogicalBlockSize { get { return logicalBlockSize; } }
        public long PhysicalBlockSize { get { return physicalBlockSize; } }

        public long NeededBlocks(long byteCount)
        {
            return (byteCount + LogicalBlockSize - 1) / LogicalBlockSize;
        }

        /// <summary>
        /// Counts blocks as if each held LogicalBlockSize - 2 bytes, rounding up: with 512-byte
        /// blocks, 1020 bytes need 2 and 1021 need 3.
        /// </summary>
        public long NeededLinkedBlocks(long byteCount)
        {
            return (byteCount + LogicalBlockSize - 2 - 1) / (LogicalBlockSize - 2);
        }

        public FixedSizeBlocksImage this[long blkN]
        {
            // Block numbers count from this image's own start, in the getter and the setter alike.
            get { return this[new MyRange(blkN, blkN + 1)]; }
            set { this[new MyRange(blkN, blkN + 1)] = value; }
        }

        // Работает медленно, нужен только для внешних алгоритмов
        public byte this[long blkN, long offset]
        {
            // GetOffset adds offset to the block start with no check against the block size, so an
            // offset past LogicalBlockSize reaches into the following blocks.
            get { return Bytes[GetOffset(blkN, offset)]; }
            set { Bytes[GetOffset(blkN, offset)] = value; }
        }

        /// <summary>
        /// Block ranges become byte ranges through GetOffset; for example blocks 2 to 4 at 512
        /// bytes map to bytes 1024 to 2048.
        /// </summary>
        public FixedSizeBlocksImage this[MyRange blks]
        {
            get { return new FixedSizeBlocksImage(this, blks); }
            set { Bytes[GetSmartArrayRange(blks)] = value.Bytes; }
        }

        #region Доступ к байтам образа

        /// <summary>
        /// byteCount is in bytes, not blocks, so the result may start in one block and run through
        /// several.
        /// </summary>
        public byte[] BlkGetBytes(long startBlock, long byteCount)
        {
            return data.ToArray(startBlock * LogicalBlockSize, byteCount);
        }

        public LongArray<byte> BlkGetLongBytes(long startBlock, long byteCount)
        {
            return data.ToLongArray(startBlock * LogicalBlockSize, byteCount);
        }


        public byte[] BlkGetBytes(long startBlock, long offset, long byteCount)
        {
            return data.ToArray(startBlock * LogicalBlockSize + offset, byteCount);
        }

        public LongArray<byte> BlkGetLongBytes(long startBlock, long offset, long byteCount)
        {
            return data.ToLongArray(startBlock * LogicalBlockSize + offset, byteCount);
        }

        public void BlkPutBytes(long startBlock, long offset, byte[] pData)
        {
            data.Put(startBlock*LogicalBlockSize+offset, pData);
        }

        public void BlkPutBytes(long startBlock, long offset, LongArray<byte> pData)
        {
            data.Put(startBlock * LogicalBlockSize + offset, pData);
        }

        public void BlkPutBytes(long startBlock, long offset, IArray<byte> pData)
        {
            data.Put(startBlock * LogicalBlockSize + offset, pData);
        }
        #endregion

        #region Доступ к словам образа
        /// <summary>
        /// Little-endian: the byte at offset is the low half and the next byte the high half, so
        /// 0x34 then 0x12 read as 0x1234; offset need not be even.
        /// </summary>
        public UInt16 BlkGetWordByByteOffset(long blk, long offset)
        {
            return (UInt16)(Bytes[GetOffset(blk, offset + 1)] << 8 | Bytes[GetOffset(blk, offset)]);
        }

        public void BlkPutWordByByteOffset(long blk, long offset, UInt16 value)
        {
            Bytes[GetOffset(blk, offset)] = (byte)(value & 0xff);
            Bytes[GetOffset(blk, offset + 1)] = (byte)(value >> 8);
        }

        public UInt16 BlkGetWordByWordOffset(long blk, long offset)
        {
            return BlkGetWordByByteOffset(blk, offset * 2);
        }

        public void BlkPutWordByWordOffset(long blk, long offset, UInt16 value)
        {
            BlkPutWordByByteOffset(blk, offset * 2, value);
        }

        /// <summary>
        /// Reads two little-endian words with the higher-order word first: bytes 0x22, 0x11, 0x44,
        /// 0x33 give 0x11223344.
        /// </summary>
        public UInt32 BlkGetBDWord(long blk, long offset)
        {
            return (UInt32)(Bytes[GetOffset(blk, offset + 1)] << 24 | Bytes[GetOffset(blk, offset)] << 16 |
                Bytes[GetOffset(blk, offset + 3)] << 8 | Bytes[GetOffset(blk, offset + 2)]);
        }

        #endregion

        /// <summary>
        /// Fills whole logical blocks with val: start 2, count 3 at 512 bytes covers bytes 1024 to
        /// 2559.
        /// </summary>
        public void SetBlk(byte val, long startBlock, long blockCount = 1)
        {
            data.Set(startBlock * logicalBlockSize, blockCount * logicalBlockSize, val);
        }

        public byte[] BlkGetBlocks(long startBlock, long blockCount = 1)
        {
            return BlkGetBlocks(startBlock, 0, blockCount);
        }

        public LongArray<byte> BlkGetLongBlocks(long startBlock, long blockCount = 1)
        {
            return BlkGetLongBlocks(startBlock, 0, blockCount);
        }

        /// <summary>
        /// Reads from offset inside startBlock to the end of the last block: start 3, offset 10,
        /// count 2 at 512 bytes reads 1014 bytes from byte 1546, ending where block 5 begins; a
        /// count of 0 or less gives an empty array.
        /// </summary>
        public byte[] BlkGetBlocks(long startBlock, long offset, long blockCount)
        {
            if (blockCount <= 0)
                return Array.Empty<byte>();

            return data.ToArray(startBlock * LogicalBlockSize + offset, blockCount * LogicalBlockSize - offset);
        }

        public LongArray<byte> BlkGetLongBlocks(long startBlock, long offset, long blockCount)
        {
            if (blockCount <= 0)
                return new LongArray<byte>(0);

            return data.ToLongArray(startBlock * LogicalBlockSize + offset, blockCount * LogicalBlockSize - offset);
        }

        public byte[] BlkGetPhysicalBlocks(long startBlock, long blockCount = 1)
        {
            return data.ToArray(startBlock * PhysicalBlockSize, blockCount * PhysicalBlockSize);
        }

        public LongArray<byte> BlkGetLongPhysicalBlocks(long startBlock, long blockCount = 1)
        {
            // A last block that the image holds only in part is read up to the image's end.
            return data.ToLongArray(startBlock * PhysicalBlockSize, Math.Min(blockCount * PhysicalBlockSize, Length - startBlock * PhysicalBlockSize));
        }

        public void BlkPutPhysicalBlocks(byte[] source, long startBlock, long len = 0)
        {
            data.Put(startBlock * PhysicalBlockSize, source);
        }

        public void BlkPutLongPhysicalBlocks(LongArray<byte> source, long startBlock, long len = 0)
        {
            data.Put(startBlock * PhysicalBlockSize, source);
        }

        /// <summary>
        /// Returns the image's own byte array, so writes through it change the image; Words views
        /// the same bytes.
        /// </summary>
        public SmartArray<byte> Bytes
        {
            get { return data; }
        }

        public WordMappedSmartArray Words
        {
            get { return wdata; }
        }

        /// <summary>
        /// Dumps every logical block, including a partly filled last one, as rows covering 16 bytes
        /// each, with the row offset and eight Words values formatted by OctalConverters.Octal; a
        /// 512-byte block gives 32 rows. Each printed value builds a fresh one-block view through
        /// this[j].
        /// </summary>
        public string ShowContent()
        {
            StringBuilder sb = new StringBuilder();
            var ln = (Length + logicalBlockSize - 1) / logicalBlockSize;

            for (long j = 0; j < ln; j++)
            {
                sb.AppendLine(string.Format("Block {0}", j));
                sb.AppendLine();
                for (int i = 0; i < logicalBlockSize / 16; i++)
                {
                    sb.Append(OctalConverters.Octal(i * 16, 8));
                    sb.Append(": ");
                    for (long k = 0; k < 16; k+=2)
                    {
                        sb.Append(' ');
                        sb.Append(OctalConverters.Octal(this[j].Words[i * 16 + k], 6));
                    }
                    sb.AppendLine();
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        public override byte[] ToArray()
        {
            return data.ToArray();
        }

        public override LongArray<byte> ToLongArray()
        {
            return data.ToLongArray();
        }

        /// <summary>
        /// Zero length reads the whole buffer. A read that returns exactly the requested count is
        /// reported as data.Length, a shorter read reports the count actually read, and a negative
        /// length skips reading and also reports data.Length.
        /// </summary>
        public override long Load(string path, long offset = 0, long length = 0)
        {
            if (length == 0)
                length = data.Length;

            long ln = length;
            if (length > 0)
                ln = LongArrayReadWrite.Read(path, data.GetBaseArray(), offset, length, IsInterlaced, InterlaceOffset);

            if (ln == length)
                ln = data.Length;

            return ln;
        }

        public override void Save(string path, long fileOffset, long offset = 0, long length = 0)
        {
            // Zero length saves the whole buffer; a negative length writes nothing.
            if (length == 0)
                length = data.Length;
            if (length > 0)
                LongArrayReadWrite.Write(path, fileOffset, data.GetBaseArray(), offset, length, IsInterlaced, InterlaceOffset);
        }

        public override void SaveAllBytes(string fname)
        {
            // Copies the whole buffer out and writes it from file position 0, with the same
            // interlace mapping as Save.
            LongArray<byte> buf = data.ToLongArray();
            LongArrayReadWrite.Write(fname, 0, buf, 0, buf.Length, IsInterlaced, InterlaceOffset);
        }

        public static long NeededBlocks(long byteCount, long blockSize)
        {
            // A zero block size returns 0 instead of dividing by zero.
            if (blockSize == 0)
                return 0;
            return (byteCount + blockSize - 1) / blockSize;
        }
        #endregion
        #region Private methods

        /// <summary>
        /// View over blocks pRange of the parent, counted from the parent's own start; its data is
        /// that slice, so its own block numbers count from 0.
        /// </summary>
        private FixedSizeBlocksImage(FixedSizeBlocksImage pParent, MyRange pRange)
        {
            Parent = pParent;
            // Must run before the slice below is taken, since GetOffset on this new view
            // multiplies by this field; left at 0 it would map every block to byte 0.
            logicalBlockSize = pParent.logicalBlockSize;
            physicalBlockSize = pParent.physicalBlockSize;
            data = new SmartArray<byte>(
                pParent.Bytes[new MyRange(GetOffset(pRange.Start.Value, 0), GetOffset(pRange.End.Value, 0))]);
            myRange = pRange;
            // Length of the view in blocks: a parent range 4 to 7 gives 0 to 3.
            offRange = new MyRange(0, myRange.End.Value - myRange.Start.Value);

            isParent = false;
            wdata = new WordMappedSmartArray(data);
        }

        MyRange GetSmartArrayRange(MyRange blks)
        {
            return new MyRange(GetOffset(blks.Start.Value, 0), GetOffset(blks.End.Value, 0));
        }

        private long GetOffset(long blk, long offset = 0)
        {
            // Block numbers are relative to this image's own data, which a view already holds
            // sliced at its range.
            return blk * logicalBlockSize + offset;
        }
        #endregion
    }
}
