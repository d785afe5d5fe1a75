using Ru.RenleRen.Common.FS;
using Ru.RenleRen.DEC.OS.PDP11;
using Ru.RenleRen.DEC.OS.PDP11.RSXMPl;
using Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC;

namespace Ru.RenleRen.DEC.FS.PDP11 {
/// <summary>
    /// Represents a file (maybe linked) stored inside the FS (BRU#1)
    /// </summary>
    public class MTBRU1File : BFile {
        public bool IsDirectory;
        public MTBRU1FileHeaderWithRef Header;
        public ushort FileId;
        public ushort FileSeqId;
        public ushort FileThrdId;
        public ushort status;
        public uint BlkNum;
        public uint BlkCount;

        public MTBRU1File(BFileSystem parent) : base(parent) {
            // Every file starts with version 1, whatever the header holds.
            this.Version = "1";
            this.BlkNum = 0;
            this.BlkCount = 0;
        }

        public string FileOwner => this.Header.H_FOWN.UserIdentificationCode;
        public string FileProtection => this.Header.H_FPRO.Protection;
        public byte[] FileAttributes => this.Header.H_UFAT;
        /// <summary>
        /// Format codes above 6 are reported as undefined instead of passing an unknown enum value
        /// on.
        /// </summary>
        public RecordTypes FileRecordType => ((byte)this.Header.H_DUFAT.Format <= 6) ? this.Header.H_DUFAT.Format : RecordTypes.R_UND;
        /// <summary>
        /// Record attributes keep their five defined bits (FD_FTN to FD_MSBRCW).
        /// </summary>
        public RecordAttributes FileRecordAttributes => (RecordAttributes)((byte)this.Header.H_DUFAT.F_RATT & 0x1F);
        public ushort RecordSize => this.Header.H_DUFAT.F_RSIZ;
        /// <summary>
        /// A zero highest block falls back to the header length, so an unset field still gives a
        /// usable size.
        /// </summary>
        public uint HighestBlockNo => (this.Header.H_DUFAT.F_HIBK == 0) ? this.Header.Length : this.Header.H_DUFAT.F_HIBK;
        /// <summary>
        /// F_EFBK of zero means an empty file, as EffectiveLength reads it.
        /// </summary>
        public uint EOFBlockNo => this.Header.H_DUFAT.F_EFBK;
        public ushort FirstFreeByte => this.Header.H_DUFAT.F_FFBY;
        public long EffectiveLength => this.Header.EffectiveLength;
        public ushort RevisionNo => this.Header.I_RVNO;
        public ODS1DateTime RevisionDate => this.Header.I_RVDTTI;
        public ODS1DateTime ExpirationDate => this.Header.I_EXDT;
        /// <summary>
        /// Getters cast to the fixed-block stream type, so any stream stored under these kinds must
        /// be of that type.
        /// </summary>
        public BFixedBlocksSizeStream DataStream { get => (BFixedBlocksSizeStream)this.Streams.GetStream(Stream.Data);
            set => this.Streams.AddStream(value); /* Stream with Record Attributes processed info */
        }
        public BFixedBlocksSizeStream HeaderStream { get => (BFixedBlocksSizeStream)this.Streams.GetStream(Stream.Header);
            set => this.Streams.AddStream(value); /* Header info */
        }
        public BFixedBlocksSizeStream ImageStream { get => (BFixedBlocksSizeStream)this.Streams.GetStream(Stream.Image);
            set => this.Streams.AddStream(value); /* Raw data */
        }
        /// <summary>
        /// Note: If exists
        /// </summary>
        public BFixedBlocksSizeStream BinaryStream { get => (BFixedBlocksSizeStream)this.Streams.GetStream(Stream.Binary);
            set => this.Streams.AddStream(value); /* RAW Data with metadata info (lenght of block and checksum value for an every block) */
        }
    }
}
