using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Types;
using Ru.RenleRen.Types.MappedArrays.Attributes;
using System;
using System.Collections.Generic;
using System.Text;

namespace Ru.RenleRen.Common.Devices
{
    /// <summary>
    /// http://simh.trailing-edge.com/docs/simh_magtape.pdf
    /// 
    /// Records on magnetic tape consist of a 4 byte prologue, data of the individual record, and a 4 byte epilogue. The prologue of a
    /// record consists of a 32b byte count of the data of the record, 4 bits depending on the format size. For formats supporting a 28
    /// bit byte count, 0000 is used for normal records. An epilogue always includes a normal byte count. The special byte counts shown
    /// below have the following meanings:
    /// 
    /// Prologue           Epilogue 
    ///     0                8 bit Tape Mark 
    ///     ffffffff         32 bit Tape Mark 
    ///     other 0xffffffff Bad Record 
    ///     odd              unused 
    /// </summary>
    public class TAPRecord
    {
        /// <summary>
        /// The stored class keeps the high nibble of the header byte, so 0 marks normal data and a
        /// zero length marks a tape mark.
        /// </summary>
        public bool IsTapeMark => BeforeClass == 0x00 && BeforeLength == 0;
        public bool IsGoodData => BeforeClass == 0x00 && BeforeLength > 0;
        public bool IsPrivateData => 0x01 <= BeforeClass && BeforeClass <= 0x06;
        public bool IsPrivateMarker => BeforeClass == 0x07;
        public bool IsBadData => BeforeClass == 0x08;
        public bool IsReservedData => 0x09 <= BeforeClass && BeforeClass <= 0x0d;
        public bool IsTapeDescriptionData => BeforeClass == 0x0e;
        /// <summary>
        /// Class 0x0f: end of medium, erase gaps and the markers reserved for the future.
        /// </summary>
        public bool IsReservedMarker => BeforeClass == 0x0f;
        /// <summary>
        /// A four byte value indicating the number of bytes of data in the record that follows. If this value is zero, the record is a tape mark.
        /// Also called 'Record length before'
        /// After BClass set, should be set BLength (because BLength &&= 0x0fffffff)
        /// </summary>
        [Map("BLength: .BLKB 4", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public int BeforeLength
        {
            get => beforeLength;
            // Only the low 28 bits are kept; the top four bits of the word hold the class. A marker
            // (class 7 or 0x0f) is a single word with no data and no trailer, so its length is 0 and
            // its value is kept apart for ToArray.
            set
            {
                var cls = (value >> 28) & 0x0f;
                marker = cls == 0x07 || cls == 0x0f ? value & 0x0fffffff : 0;
                beforeLength = cls == 0x07 || cls == 0x0f ? 0 : value & 0x0fffffff;
            }
        }
        /// <summary>
        /// four bit value that, depending on the media format, identifies special record types. The only two defined values are for normal data records
        ///  (which have a value of 0) and tape marks (which have the value of 0xf). Records with a value of 0x0e are reserved by Digital Equipment Corporation, 
        /// and are as yet undefined.
        /// Also called 'Record describer before'
        /// Need before BLength
        /// </summary>
        [Set(".=.-1")]
        [Map("BClass: .BLKB 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public byte BeforeClass
        {
            get => beforeClass;
            // Dividing by 16 keeps the high nibble of the fourth header byte, which is read back
            // over it by the ".=.-1" step.
            set => beforeClass = (byte)(value / 16);
        }
        /// <summary>
        /// An odd-length record is followed by one pad byte, so the next record starts on an even
        /// offset.
        /// </summary>
        [Round(2)]
        [Map(".BLKB ?BLength", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public SmartArray<byte> Data { get; set; }
        /// <summary>
        /// Also called 'Record length after'
        /// Set if BLength > 0
        /// </summary>
        [OnlyIfGT("BLength", 0)]
        [Map("ALength: .BLKB 4", PDP11Type.ByDescription, ByteOrder.LittleByteEndianNoWordAlignment)]
        public int AfterLength
        {
            get => afterLength;
            set => afterLength = value & 0x0fffffff;
        }
        /// <summary>
        /// Also called 'Record describer after'
        /// Need after ALength
        /// Set if BLength > 0
        /// </summary>
        [Set(".=.-1")]
        [OnlyIfGT("BLength", 0)]
        [Map("AClass: .BLKB 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public byte AfterClass
        {
            get => afterClass;
            set => afterClass = (byte)(value / 16);
        }

        private int beforeLength;
        private int marker;
        private byte beforeClass;
        private int afterLength;
        private byte afterClass;
        /// <summary>
        /// The mapped size of the record, which is the byte count ToArray allocates.
        /// </summary>
        public long FullLength => MapperHelpers.GetOffsetByMemberName(this);
        /// <summary>
        /// Prepares the mapping metadata once, before any instance is used.
        /// </summary>
        static TAPRecord() => MapperHelpers.StaticFieldsValueUpdater<TAPRecord>();

        /// <summary>
        /// A null or empty array gives a zero-length record with no Data, that is, a tape mark.
        /// </summary>
        public TAPRecord(byte[] data)
        {
            var dataLength = data.IsNotNull() ? data.Length : 0;
            beforeLength = dataLength;
            beforeClass = 0;
            afterLength = dataLength;
            afterClass = 0;
            if (data.IsNotNull())
            {
                if (data.Length > 0)
                    Data = new SmartArray<byte>(data);
            }
        }

        public TAPRecord(SmartArray<byte> data)
        {
            // Length fields are 32 bits wide, so longer data cannot be stored.
            if (data.IsNotNull() && data.Length > int.MaxValue)
            {
                throw new InvalidCastException();
            }
            var dataLength = data.IsNotNull() ? data.Length : 0;
            beforeLength = (int) dataLength;
            beforeClass = 0;
            afterLength = (int) dataLength;
            afterClass = 0;
            if (data.IsNotNull())
                 {
                if (data.Length > 0)
                    Data = new SmartArray<byte>((IArray<byte>) data);
            }
        }

        // ReSharper disable once MethodOverloadWithOptionalParameter
        public TAPRecord(IArray<byte> data, long baseOffset = 0) =>
            MapperHelpers.OneWayMapper(this, data, baseOffset);

        public byte[] ToArray()
        {
            var res = new byte[this.FullLength];
            var bef = BitConverter.GetBytes(BeforeLength | marker);
            // Puts the class back into the high nibble of the last little-endian length byte,
            // keeping its low nibble.
            bef[3] = (byte) ((BeforeClass * 16) + bef[3] % 16);
            res[0] = bef[0];
            res[1] = bef[1];
            res[2] = bef[2];
            res[3] = bef[3];
            if (Data.IsNotNull())
            {
                for (int i = 0; i < Data.Length; i++)
                {
                    res[4 + i] = Data[i];
                }
            }

            // The trailer occupies the last four bytes; tape marks and markers have none.
            if (BeforeLength == 0)
                return res;
            var aft = BitConverter.GetBytes(AfterLength);
            aft[3] = (byte)((AfterClass * 16) + aft[3] % 16);
            res[res.Length - 4] = aft[0];
            res[res.Length - 3] = aft[1];
            res[res.Length - 2] = aft[2];
            res[res.Length - 1] = aft[3];
            return res;
        }
    }
    /// <summary>
    /// http://simh.trailing-edge.com/docs/simh_magtape.pdf
    /// </summary>
    public class TAPe
    {
        [Map(".BLKC ?", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public TAPRecord[] Tape { get; set; }

        public long TapeSize
        {
            get
            {
                long res = 0;
                foreach (var record in Tape)
                {
                    res += record.FullLength;
                }
                return res;
            }
        }
        static TAPe() => MapperHelpers.StaticFieldsValueUpdater<TAPe>();

        // ReSharper disable once MethodOverloadWithOptionalParameter
        public TAPe(IArray<byte> data, long baseOffset = 0) => MapperHelpers.OneWayMapper(this, data, baseOffset);
    }
    /// <summary>
    /// A tape assembled in memory record by record, as opposed to TAPe, which is mapped from bytes.
    /// </summary>
    public class TAPe_S
    {
        public List<TAPRecord> Tape { get; private set; }
        /// <summary>
        /// Sums the encoded size of every record.
        /// </summary>
        public long TapeSize
        {
            get
            {
                long res = 0;
                foreach (var record in Tape)
                {
                    res += record.FullLength;
                }
                return res;
            }
        }

        public TAPe_S() =>
            Tape = new List<TAPRecord>();
    }
}
