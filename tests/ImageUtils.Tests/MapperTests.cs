using System;
using System.Linq;
using System.Text;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.DEC.Common.PDP11;
using Ru.RenleRen.DEC.OS.PDP11;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Types;
using Ru.RenleRen.Types.MappedArrays.Attributes;
using Xunit;

namespace Ru.RenleRen.Tests
{
    // The mapping framework (MapperHelpers with its attributes) and Radix-50.
    public class MapperTests
    {
        // A header written through the properties of the _S class reads back through the plain class,
        // also when more data follows it: the fixed ".FUNUS: .BLKB 14" takes 12 bytes, not the rest.
        [Fact]
        public void CAPS11HeaderWrittenIsReadBack()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var written = new CAPS11FileHeader_S
            {
                FileName = "ABC", FileExt = "MA", FileType = (CAPS11FileTypes)2,
                RecordLength = 128, FileSequenceNumber = 3, HeaderContinuationLength = 1
            };
            SmartArray<byte> bytes = written.ToArray();
            Assert.Equal(32, bytes.Length);
            Assert.Equal(new byte[] { (byte)'A', (byte)'B', (byte)'C', (byte)' ', (byte)' ', (byte)' ', (byte)'M', (byte)'A', (byte)' ', 2, 0, 128, 3, 1 },
                         bytes.ToArray().Take(14).ToArray());
            Assert.Equal(12, written.UnUsedTrailer.Length);

            var data = new SmartArray<byte>(bytes.ToArray().Concat(new byte[32]).ToArray());
            var read = new CAPS11FileHeader(data);
            Assert.Equal("ABC   ", read.FileName);
            Assert.Equal("MA ", read.FileExt);
            Assert.Equal((CAPS11FileTypes)2, read.FileType);
            Assert.Equal(128, read.RecordLength);
            Assert.Equal(3, read.FileSequenceNumber);
            Assert.Equal(1, read.HeaderContinuationLength);
            Assert.Equal(12, read.UnUsedTrailer.Length);
            Assert.False(read.IsSentinelFile);
        }

        // SIMH tape: each record is its length (32 bits), the data and the length again; a zero length is a tape mark.
        [Fact]
        public void TapeOfTwoRecordsAndATapeMarkIsRead()
        {
            byte[] Record(string text) => BitConverter.GetBytes(text.Length).Concat(Encoding.ASCII.GetBytes(text)).Concat(BitConverter.GetBytes(text.Length)).ToArray();
            var image = Record("HELLO!").Concat(Record("ABCD")).Concat(new byte[4]).ToArray();

            var tape = new TAPe(new SmartArray<byte>(image));

            Assert.Equal(3, tape.Tape.Length);
            Assert.Equal("HELLO!", Encoding.ASCII.GetString(tape.Tape[0].Data.ToArray()));
            Assert.Equal("ABCD", Encoding.ASCII.GetString(tape.Tape[1].Data.ToArray()));
            Assert.True(tape.Tape[0].IsGoodData && tape.Tape[1].IsGoodData);
            Assert.Equal(6, tape.Tape[0].AfterLength);
            Assert.True(tape.Tape[2].IsTapeMark);
            Assert.Equal(image.Length, tape.TapeSize);
        }

        [Theory]
        [InlineData("ABC", 1683, "ABC")]
        [InlineData("sys", 31419, "SYS")]      // 075273: lower case is folded
        [InlineData("V3A", 36521, "V3A")]
        [InlineData("A", 1600, "A  ")]         // padded with spaces
        [InlineData("999", 63999, "999")]
        [InlineData("A_B", 2762, "A%B")]       // outside the set: code 29, shown as '%'
        public void Radix50BothWays(string text, int word, string decoded)
        {
            Assert.Equal((ushort)word, text.Rad50Encode());
            Assert.Equal(decoded, ((ushort)word).Rad50Decode());
            Assert.Equal(!text.Contains('_'), text.IsRadix50());
        }

        [Fact]
        public void Radix50WordsInOrderAndReversed()
        {
            IArray<ushort> words = new SmartArray<ushort>(new ushort[] { "SYS".Rad50Encode(), "DIR".Rad50Encode() });
            Assert.Equal("SYSDIR", words.Radix50());
            Assert.Equal("DIRSYS", words.InvertRadix50());
        }

        // Like ODS1FileHeader's H.UFAT / H.DUFAT: a fixed .BLKB array, a label after it, and a member
        // laid over the array with ".=.-4".
        public class Overlay
        {
            [Map("T.CNT: .BLKB 1")]
            public byte Count;
            [Map("T.ATT: .BLKB 4")]
            public byte[] Attributes;
            [Map("S.HEAD:")]
            public static readonly ushort S_HEAD;
            [Set(".=.-4")]
            [Map("T.TYP: .BLKB 1")]
            public byte Type;
            static Overlay() => MapperHelpers.StaticFieldsValueUpdater<Overlay>();
            public Overlay(IArray<byte> data) => MapperHelpers.OneWayMapper(this, data);
        }

        [Fact]
        public void FixedBlkbArrayAndStaticLabelKeepTheirPlace()
        {
            var data = Enumerable.Range(0, 16).Select(i => (byte)(100 + i)).ToArray();
            var overlay = new Overlay(new SmartArray<byte>(data));

            Assert.Equal(new byte[] { 101, 102, 103, 104 }, overlay.Attributes);
            Assert.Equal(101, overlay.Type);
            Assert.Equal(5, Overlay.S_HEAD);
        }
    }
}
