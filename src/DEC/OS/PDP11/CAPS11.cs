/*
 * Describes the header record of a CAPS11 file as a byte layout and fills it from a byte array.
 * Each field's Map attribute gives its place as MACRO-11 block directives plus a byte order, and
 * MapperHelpers.OneWayMapper fills the fields from the data starting at baseOffset. The LSerialize
 * marks let LightSerialization write the header as name='value' lines and rebuild it through the
 * parameterless constructor.
 */
using System;
using Ru.RenleRen.Types.MappedArrays;
using Ru.RenleRen.Types.MappedArrays.Attributes;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;

namespace Ru.RenleRen.DEC.OS.PDP11
{
    [Macro(".CPHDR")]
    [Serializable]
    public class CAPS11FileHeader
    {
        [LSerialize()]
        [Map(".SENT:  .BLKB 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
        public byte SentinelFileFlag;

        /// <summary>
        /// In MACRO-11 terms .=.-1 moves the location back one byte, placing FileName over the
        /// SentinelFileFlag byte, so a zero first name byte is what IsSentinelFile tests.
        /// </summary>
        [Set(".=.-1")]
        [LSerialize()]
        [Map(".FNAM1: .BLKB 6", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]   /** 6-char filename **/
        public string FileName;

        [LSerialize()]
        [Map(".FEXT:  .BLKB 3", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]   /** 3-char file extension **/
        public string FileExt;

        [LSerialize()]
        [Map(".FTYPE: .BLKB 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]   /** File type definition **/
        public CAPS11FileTypes FileType;

        /// <summary>
        /// Mapped with BigByteEndian order, unlike every other field of this header.
        /// </summary>
        [LSerialize()]
        [Map(".FRLEN: .BLKW 1", PDP11Type.ByDescription, ByteOrder.BigByteEndian)]
        public ushort RecordLength;
        
        [LSerialize()]
        [Map(".FSQNM: .BLKB 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]   /** File sequence number **/
        public byte FileSequenceNumber;
        
        [LSerialize()]
        [Map(".FHQLN: .BLKB 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]   /** Length of HEADER continuation **/
        public byte HeaderContinuationLength;
        
        [LSerialize()]
        [Map(".FCDAT: .BLKB 6", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]   /** 6-byte file creation date **/
        public CAPS11.CAPS11Date FileCreationDate;
        
        [LSerialize()]
        [Map(".FUNUS: .BLKB 14", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]  /** unused **/
        public byte[] UnUsedTrailer;

        public bool IsSentinelFile => SentinelFileFlag is 0;


        /// <summary>
        /// Runs once before the type is first used, so the mapper's static update is done before
        /// any header is built.
        /// </summary>
        static CAPS11FileHeader()
        {
            MapperHelpers.StaticFieldsValueUpdater<CAPS11FileHeader>();
        }
        public CAPS11FileHeader(IArray<byte> data, long baseOffset = 0)
        {
            MapperHelpers.OneWayMapper(this, data, baseOffset);
        }
        /// <summary>
        /// Needed by LightSerialization.Deserialize, which builds objects only through a public
        /// parameterless constructor.
        /// </summary>
        public CAPS11FileHeader() { }
    }

    [Serializable]
    public class CAPS11Date_S : BaseMappedClass
    {
    }
}
