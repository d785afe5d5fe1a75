/*
 * Models a tape image of variable-length records as a fixed part, parsed by TAPe from a buffer or
 * file, followed by a variable part of TAPRecord records added by writes. Block numbers run
 * through the counted fixed records first and then the variable ones. Rewind, Read, Write and
 * WriteEndOfFile move a cursor over those numbers through the block indexer, which adds each
 * touched record's full length to a running byte offset. Writing at a number inside the fixed part
 * shortens it there, so that record and all later ones come from the variable part.
 */
using System;
using System.IO;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Types;
using Ru.RenleRen.Helpers;

namespace Ru.RenleRen.Common.FS
{
    public class VariableSizeBlocksImage : BlocksImage
    {
        TAPe fixedPart = null;
        /// <summary>
        /// Fixed records still counted; a write at a block number inside the fixed part lowers it
        /// to that number, hiding the later fixed records.
        /// </summary>
        long fixedPartCount = 0;

        TAPe_S variablePart = null;
        /// <summary>
        /// Counted variable records; overwriting an earlier record sets it to that index plus one,
        /// so records after it stay in the list but drop out of BlocksCount, ToArray and Save.
        /// </summary>
        long variablePartCount = 0;

        /// <summary>
        /// Number of the next block to read or write; CurrentBlockNum reports one less, the block
        /// last handled.
        /// </summary>
        long currentBlockNum = 0;
        long currentOffset = 0;
        /// <summary>
        /// Running sum of FullLength of every record passed through the indexer since Rewind;
        /// currentOffset is taken from it.
        /// </summary>
        long offset = 0;

        public VariableSizeBlocksImage(byte[] buf)
        {
            InitFixed(new SmartArray<byte>(buf));
            Init();
        }

        public VariableSizeBlocksImage()
        {
            InitFixed();
            Init();
        }

        /// <summary>
        /// A null buffer leaves no fixed part; Length checks fixedPart for null, and loops over the
        /// fixed part run zero times because the count is 0.
        /// </summary>
        void InitFixed(SmartArray<byte> data = null)
        {
            if (data.IsNotNull())
            {
                fixedPart = new TAPe(data, 0);
                fixedPartCount = fixedPart.Tape.Length;
            }
            else
            {
                fixedPart = null;
                fixedPartCount = 0;
            }
        }

        void Init()
        {
            variablePart = new TAPe_S();
            variablePartCount = 0;
            Rewind();
        }

        #region BlocksImage members

        public override long BlocksCount
        {
            get { return fixedPartCount + variablePartCount; }
        }

        public override long Length
        {
            get { return (fixedPart.IsNotNull() ? fixedPart.TapeSize : 0) + variablePart.TapeSize; }
        }

        #endregion

        #region BlocksImage logic

        public long CurrentBlockNum
        {
            get { return currentBlockNum - 1; }
        }

        public long Offset
        {
            get { return currentOffset; }
        }

        public void Rewind()
        {
            IsError = false;
            currentBlockNum = 0;
            CurrentBlock = null;
            currentOffset = -1;
            offset = 0;
        }

        /// <summary>
        /// Trace with 2 blocks after Rewind: the first two calls return blocks 0 and 1; the third
        /// finds currentBlockNum 2 not below BlocksCount, returns null and leaves CurrentBlockNum
        /// at 2, so IsEndOfTape and IsError become true; further calls keep returning null and
        /// clear IsEndOfFile.
        /// </summary>
        public void Read()
        {
            if (!IsEndOfTape)
            {
                if (currentBlockNum < BlocksCount)
                {
                    // Taken before the indexer adds this record's length, so Offset is where the
                    // record starts.
                    currentOffset = offset;
                    CurrentBlock = this[currentBlockNum];
                }
                else
                    CurrentBlock = null;
                currentBlockNum++;
            }
            else
            {
                CurrentBlock = null;
                IsEndOfFile = false;
            }
            IsError = IsEndOfTape;
        }

        public void Write(SmartArray<byte> newBlock)
        {
            this[currentBlockNum] = newBlock;
            currentBlockNum++;
            // Taken after the indexer added the new record's length, so Offset here is where the
            // written record ends.
            currentOffset = offset;
        }

        public void WriteEndOfFile()
        {
            this[currentBlockNum] = null;
            currentBlockNum++;
            currentOffset = offset;
        }

        public SmartArray<byte> CurrentBlock { get; private set; }

        public bool IsBeginOfTape
        {
            get { return currentBlockNum == 0; }
        }

        public bool IsEndOfTape
        {
            get { return CurrentBlockNum >= BlocksCount; }
        }

        public bool IsEndOfFile { get; private set; }

        public bool IsError { get; private set; }

        public SmartArray<byte> this[long blkN]
        {
            get
            {
                // A read sets IsEndOfFile from the record's tape mark and advances the running
                // offset by the record's full length.
                if (blkN < fixedPartCount)
                {
                    IsEndOfFile = fixedPart.Tape[blkN].IsTapeMark;
                    offset += fixedPart.Tape[blkN].FullLength;
                    return fixedPart.Tape[blkN].Data;
                }
                else
                {
                    var variableIndex = blkN - fixedPartCount;
                    IsEndOfFile = variablePart.Tape[(int)variableIndex].IsTapeMark;
                    offset += variablePart.Tape[(int)variableIndex].FullLength;
                    return variablePart.Tape[(int)variableIndex].Data;
                }
            }
            set
            {
                // Example: with 5 fixed records and an empty variable part, writing block 2 cuts
                // the fixed part to 2, puts the record at variable index 0 and makes BlocksCount
                // 3.
                if (blkN < fixedPartCount)
                {
                    fixedPartCount = blkN;
                }
                var variableIndex = blkN - fixedPartCount;
                // Inside the existing list the record replaces the old one; past it, a record is
                // appended only when the index equals the counted total, and a larger index throws
                // ArgumentException.
                if (variableIndex < variablePart.Tape.Count)
                {
                    variablePart.Tape[(int)variableIndex] = new TAPRecord(value);
                    variablePartCount = variableIndex + 1;
                }
                else
                {
                    if (variableIndex > variablePartCount)
                        throw new ArgumentException(string.Format("write attempt past end of tape: {0} vs {1}", blkN, BlocksCount));

                    variablePart.Tape.Add(new TAPRecord(value));
                    variablePartCount++;
                }
                // Adds the length of the record just stored, which is the last counted one.
                offset += variablePart.Tape[(int)(variablePartCount - 1)].FullLength;
            }
        }
        #endregion

        #region BI Members

        /// <summary>
        /// Concatenates only the Data of counted records, with no record framing, after a first
        /// pass sizes the buffer; Save writes each record through TAPRecord.ToArray instead.
        /// </summary>
        public override byte[] ToArray()
        {
            long count = 0;
            for (int i = 0; i < fixedPartCount; i++)
                count += fixedPart.Tape[i].Data.Length;
            for (int i = 0; i < variablePartCount; i++)
                count += variablePart.Tape[i].Data.Length;

            byte[] buffer = new byte[count];
            long pos = 0;
            
            for (int i = 0; i < fixedPartCount; i++)
            {
                long blkEnd = fixedPart.Tape[i].Data.Length;
                for (int j = 0; j < blkEnd; j++)
                    buffer[pos +  j] = fixedPart.Tape[i].Data[j];
                pos += blkEnd;
            }
            for (int i = 0; i < variablePartCount; i++)
            {
                long blkEnd = variablePart.Tape[i].Data.Length;
                for (int j = 0; j < blkEnd; j++)
                    buffer[pos + j] = variablePart.Tape[i].Data[j];
                pos += blkEnd;
            }
            return buffer;
        }

        public override LongArray<byte> ToLongArray()
        {
            long count = 0;
            for (int i = 0; i < fixedPartCount; i++)
                count += fixedPart.Tape[i].Data.Length;
            for (int i = 0; i < variablePartCount; i++)
                count += variablePart.Tape[i].Data.Length;

            var buffer = new LongArray<byte>(count);
            long pos = 0;

            for (int i = 0; i < fixedPartCount; i++)
            {
                long blkEnd = fixedPart.Tape[i].Data.Length;
                for (int j = 0; j < blkEnd; j++)
                    buffer[pos + j] = fixedPart.Tape[i].Data[j];
                pos += blkEnd;
            }
            for (int i = 0; i < variablePartCount; i++)
            {
                long blkEnd = variablePart.Tape[i].Data.Length;
                for (int j = 0; j < blkEnd; j++)
                    buffer[pos + j] = variablePart.Tape[i].Data[j];
                pos += blkEnd;
            }
            return buffer;
        }

        public override long Load(string path, long offset = 0, long length = 0)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                if (reader.BaseStream.Length < offset + length)
                    length = reader.BaseStream.Length - offset;

                reader.BaseStream.Seek(offset, SeekOrigin.Begin);
                // Zero length means the rest of the file from offset.
                if (length == 0)
                    length = reader.BaseStream.Length - offset;

                var block = new LongArray<byte>(length);
                // Read from the reader's place, offset; LongArrayReadWrite.Read would seek back to
                // the block's own offset 0.
                long read = 0;
                foreach (var (array, at, count) in block.GetBase())
                    read += reader.Read(array, at, count);
                // A short read throws IOException before anything is loaded.
                if (read != length)
                    throw new IOException("'" + path + "' read error");

                // Only the fixed part is replaced; the variable part and the cursor are left as
                // they were.
                InitFixed(new SmartArray<byte>(block));

                // Returns the file's whole length, not the number of bytes read.
                return reader.BaseStream.Length;
            }
        }

        public override void Save(string path, long fileOffset, long offset = 0, long length = 0)
        {
            // FileMode.Create starts the file empty, replacing any earlier content.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (BinaryWriter writer = new BinaryWriter(fs))
            {
                // The whole tape is written from file position 0 whatever fileOffset, offset and
                // length are given; every record, loaded or written, through TAPRecord.ToArray.
                writer.Seek(0, SeekOrigin.Begin);
                if (fixedPartCount > 0)
                {
                    for (int i = 0; i < fixedPartCount; i++)
                    {
                        writer.Write(fixedPart.Tape[i].ToArray());
                    }
                }
                if (variablePartCount > 0)
                {
                    for (int i = 0; i < variablePartCount; i++)
                    {
                        writer.Write(variablePart.Tape[i].ToArray());
                    }
                }

                writer.Close();
                fs.Close();
            }
        }

        public override void SaveAllBytes(string fname)
        {
            throw new NotImplementedException("VariableSizeBlocksImage.SaveAllBytes");
        }
        #endregion
    }
}
