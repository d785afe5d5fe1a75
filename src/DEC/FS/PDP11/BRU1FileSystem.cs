using System;
using System.Collections.Generic;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.Std;
using Ru.RenleRen.Support.SupportLibs;
using Ru.RenleRen.Types;

namespace Ru.RenleRen.DEC.FS.PDP11 {
    /// <summary>
    /// A BRU backup set on a disk. The disk holds the set's tape records as a SIMH tape image from
    /// block 0 (the program's own representation), so a BRU tape copied to a disk reads the same.
    /// </summary>
    public class BRU1FileSystem : MTBRU1FileSystem {
        /// <summary>
        /// The tape read from the disk, or the one Render writes before it goes to the disk.
        /// </summary>
        private VariableSizeBlocksImage tape = new();

        protected override VariableSizeBlocksImage MyImage => tape;

        private FixedSizeBlocksImageOverSized MyDisk => (FixedSizeBlocksImageOverSized)Image;

        public BRU1FileSystem(IInformator pInformator, BRU1FSInfo pFSInfo, bool pIsReadonly, BlocksImage pImageData, BoolArray pChangedBlocks, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched)
            : base(pInformator, pFSInfo.Parent, pIsReadonly, pImageData, pChangedBlocks, badBlocks) {
            MyDisk.SetBlockSize(pFSInfo.BlockSize);
        }

        public override StatusCode Parse() {
            tape = new VariableSizeBlocksImage(TapeOf(MyDisk.BlkGetBytes(0, MyDisk.UsableLength)));
            return base.Parse();
        }

        /// <summary>
        /// Renders the set on a tape in memory and copies that tape, with its record lengths and
        /// tape marks, to the disk from block 0; the rest of the disk is zeroed.
        /// </summary>
        public override StatusCode Render() {
            tape = new VariableSizeBlocksImage();
            var result = base.Render();
            if (result != StatusCode.OK)
                return result;
            var bytes = new List<byte>();
            tape.Rewind();
            tape.Read();
            while (!tape.IsEndOfTape) {
                bytes.AddRange(new TAPRecord(tape.CurrentBlock).ToArray());
                tape.Read();
            }
            if (bytes.Count > MyDisk.UsableLength)
                return informator.Set(StatusCode.FileSystemOverflow, $"Backup set of {bytes.Count} bytes does not fit the disk of {MyDisk.UsableLength} bytes");
            var disk = new byte[MyDisk.UsableLength];
            bytes.CopyTo(disk);
            MyDisk.BlkPutBytes(0, 0, disk);
            return StatusCode.OK;
        }

        /// <summary>
        /// The tape part of the disk: records up to two tape marks in a row, an end-of-medium
        /// marker, or a record that runs past the disk.
        /// </summary>
        private static byte[] TapeOf(byte[] disk) {
            long pos = 0;
            bool isMark = false;
            while (pos + 4 <= disk.Length) {
                uint word = BitConverter.ToUInt32(disk, (int)pos);
                uint cls = word >> 28;
                if (word == 0xFFFFFFFF)
                    break;
                if (word == 0 || cls == 0x07 || cls == 0x0F) {
                    pos += 4;
                    if (word == 0 && isMark)
                        break;
                    isMark = word == 0;
                    continue;
                }
                isMark = false;
                long length = word & 0x0FFFFFFF;
                if (pos + 8 + length + (length & 1) > disk.Length)
                    break;
                pos += 8 + length + (length & 1);
            }
            var res = new byte[pos];
            Array.Copy(disk, res, pos);
            return res;
        }
    }
}
