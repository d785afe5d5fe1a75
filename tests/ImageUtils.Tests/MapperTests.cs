/*
 * Checks that classes described by assembler-style Map strings (".BLKB", ".BLKW", labels and "."
 * settings) meet the right bytes. Plain classes are filled from their data by OneWayMapper. _S
 * classes read and write through GetValue and SetValue over a MappedToByteArray at a base offset,
 * and a parameterless _S constructor maps through TwoWayMapper. Further tests cover tape images,
 * Radix-50 words, the zero date, light serialization, reflection SetValue and the ASCII helper.
 */
using System;
using System.Linq;
using System.Text;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.DEC.Common.PDP11;
using Ru.RenleRen.DEC.OS.PDP11;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Types;
using Ru.RenleRen.Types.MappedArrays;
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
            // Registers code-page encodings before any header is built, so that encodings outside
            // the built-in set can be resolved; AsciiOfARange does the same.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var written = new CAPS11FileHeader_S
            {
                FileName = "ABC", FileExt = "MA", FileType = (CAPS11FileTypes)2,
                RecordLength = 128, FileSequenceNumber = 3, HeaderContinuationLength = 1
            };
            // ToArray gives the whole header image, 32 bytes, of which 14 fixed fields and a
            // 12-byte trailer are checked.
            SmartArray<byte> bytes = written.ToArray();
            Assert.Equal(32, bytes.Length);
            // The name is padded with spaces to six bytes and the extension to three, followed by
            // the type, length, sequence and continuation bytes.
            Assert.Equal(new byte[] { (byte)'A', (byte)'B', (byte)'C', (byte)' ', (byte)' ', (byte)' ', (byte)'M', (byte)'A', (byte)' ', 2, 0, 128, 3, 1 },
                         bytes.ToArray().Take(14).ToArray());
            Assert.Equal(12, written.UnUsedTrailer.Length);

            // 32 zero bytes follow the header. A field sized by whatever remains would take them,
            // so the trailer length is checked again at 12.
            var data = new SmartArray<byte>(bytes.ToArray().Concat(new byte[32]).ToArray());
            var read = new CAPS11FileHeader(data);
            // Reading keeps the padding, so the names come back with their trailing spaces.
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
            // Record(text) gives length, data, length, with each length a 32-bit int from
            // BitConverter in machine byte order; "HELLO!" gives 4 + 6 + 4 = 14 bytes.
            byte[] Record(string text) => BitConverter.GetBytes(text.Length).Concat(Encoding.ASCII.GetBytes(text)).Concat(BitConverter.GetBytes(text.Length)).ToArray();
            // The four zero bytes at the end form the tape mark.
            var image = Record("HELLO!").Concat(Record("ABCD")).Concat(new byte[4]).ToArray();

            var tape = new TAPe(new SmartArray<byte>(image));

            // Two data records plus the mark make three entries.
            Assert.Equal(3, tape.Tape.Length);
            Assert.Equal("HELLO!", Encoding.ASCII.GetString(tape.Tape[0].Data.ToArray()));
            Assert.Equal("ABCD", Encoding.ASCII.GetString(tape.Tape[1].Data.ToArray()));
            Assert.True(tape.Tape[0].IsGoodData && tape.Tape[1].IsGoodData);
            // AfterLength is the trailing length copy: 6 for "HELLO!".
            Assert.Equal(6, tape.Tape[0].AfterLength);
            Assert.True(tape.Tape[2].IsTapeMark);
            // TapeSize counts every byte read: 14 + 12 + 4 = 30.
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
            // Lower case still counts as Radix-50; among these cases only the string holding '_'
            // is refused.
            Assert.Equal(!text.Contains('_'), text.IsRadix50());
        }

        [Fact]
        public void Radix50WordsInOrderAndReversed()
        {
            IArray<ushort> words = new SmartArray<ushort>(new ushort[] { "SYS".Rad50Encode(), "DIR".Rad50Encode() });
            // Radix50 joins each word's three characters in array order; InvertRadix50 starts from
            // the last word.
            Assert.Equal("SYSDIR", words.Radix50());
            Assert.Equal("DIRSYS", words.InvertRadix50());
        }

        // Like ODS1FileHeader's H.UFAT / H.DUFAT: a fixed .BLKB array, a label after it, and a member
        // laid over the array with ".=.-4".
        public class Overlay
        {
            /// <summary>
            /// Count is byte 0 and Attributes bytes 1–4. The label S.HEAD takes location 5 without
            /// using bytes, and ".=.-4" moves back to 1, so Type lies over Attributes[0].
            /// </summary>
            [Map("T.CNT: .BLKB 1")]
            public byte Count;
            [Map("T.ATT: .BLKB 4")]
            public byte[] Attributes;
            [Map("S.HEAD:")]
            public static readonly ushort S_HEAD;
            [Set(".=.-4")]
            [Map("T.TYP: .BLKB 1")]
            public byte Type;
            /// <summary>
            /// The static constructor sets static label fields such as S_HEAD once, before any
            /// instance is mapped.
            /// </summary>
            static Overlay() => MapperHelpers.StaticFieldsValueUpdater<Overlay>();
            /// <summary>
            /// OneWayMapper fills the fields from data at construction.
            /// </summary>
            public Overlay(IArray<byte> data) => MapperHelpers.OneWayMapper(this, data);
        }

        [Fact]
        public void FixedBlkbArrayAndStaticLabelKeepTheirPlace()
        {
            var data = Enumerable.Range(0, 16).Select(i => (byte)(100 + i)).ToArray();
            var overlay = new Overlay(new SmartArray<byte>(data));

            Assert.Equal(new byte[] { 101, 102, 103, 104 }, overlay.Attributes);
            // 101 is data[1], the same byte as Attributes[0].
            Assert.Equal(101, overlay.Type);
            // S.HEAD follows 1 + 4 bytes, so it is 5.
            Assert.Equal(5, Overlay.S_HEAD);
        }

        // ---- Helpers: mapper, serializer, reflection, strings, dates ----

        // A byte array laid over its data from a base offset, as MappedArray subclasses are.
        public class BytesFrom : MappedArray<byte>
        {
            /// <summary>
            /// Element i is byte baseOffset + i of the wrapped array, so writes land in that array.
            /// </summary>
            public BytesFrom(MappedToByteArray data, long baseOffset) : base(data, baseOffset) { }
        }

        // A _S-style class: properties read and write their bytes through the mapper.
        public class Word_S : BaseMappedClass
        {
            /// <summary>
            /// Word_S covers four bytes: A at offset 0 and S at offset 2.
            /// </summary>
            [Map("W.A: .BLKW 1")]
            public UInt16 A { get { return (UInt16)MapperHelpers.GetValue(this, "A"); } set { MapperHelpers.SetValue(this, "A", value); } }
            [Map("W.S: .BLKW 1")]
            public short S { set { MapperHelpers.SetValue(this, "S", value); } }
            public Word_S(MappedToByteArray data, long baseOffset) : base(data, baseOffset) { }
            /// <summary>
            /// The parameterless form maps through TwoWayMapper and still keeps A, as the write
            /// into Holder_S shows.
            /// </summary>
            public Word_S() { MapperHelpers.TwoWayMapper(this); }
        }

        public class Holder_S : BaseMappedClass
        {
            [Map("H.X: .BLKW 1")]
            public UInt16 X { get { return (UInt16)MapperHelpers.GetValue(this, "X"); } set { MapperHelpers.SetValue(this, "X", value); } }
            /// <summary>
            /// P is ".BLKW 2", four bytes, the same size as Word_S's two words; setting it writes
            /// the whole object there.
            /// </summary>
            [Map("H.P: .BLKW 2")]
            public Word_S P { set { MapperHelpers.SetValue(this, "P", value); } }
            public Holder_S(MappedToByteArray data, long baseOffset) : base(data, baseOffset) { }
        }

        // Two words and their sum, like the checksum word of an ODS-1 header.
        public class Summed_S : BaseMappedClass
        {
            [Map("S.A: .BLKW 1")]
            public UInt16 A { get { return (UInt16)MapperHelpers.GetValue(this, "A"); } set { MapperHelpers.SetValue(this, "A", value); } }
            [Map("S.B: .BLKW 1")]
            public UInt16 B { get { return (UInt16)MapperHelpers.GetValue(this, "B"); } set { MapperHelpers.SetValue(this, "B", value); } }
            [CheckSumm]
            public bool IsSummed { get; set; }
            [Map("S.CK: .BLKW 1")]
            public UInt16 Sum { get { return (UInt16)MapperHelpers.GetValue(this, "Sum"); } set { MapperHelpers.SetValue(this, "Sum", value); } }
            public Summed_S(MappedToByteArray data, long baseOffset) : base(data, baseOffset) { }
        }

        [Fact]
        public void MappedDataAtABaseOffsetIsWrittenInPlace()
        {
            var bytes = new SmartArray<byte>(12);
            var array = new BytesFrom(new MappedToByteArray(bytes), 2);
            array[1] = 0x55;                                   // element 1 is byte 2 + 1
            Assert.Equal(0x55, bytes[3]);
            Assert.Equal(0x55, array[1]);

            bytes = new SmartArray<byte>(12);
            var holder = new Holder_S(new MappedToByteArray(bytes), 2);
            var pair = new Word_S { A = 0x1234 };
            holder.X = 7;
            holder.P = pair;                                   // H.P is at 2 + 2
            // Bytes 0–1 below the base stay zero. X = 7 is at 2–3, and P is at 4–7 with A
            // little-endian as 34 12 and S zero.
            Assert.Equal(new byte[] { 0, 0, 7, 0, 0x34, 0x12, 0, 0, 0, 0, 0, 0 }, bytes.ToArray());

            bytes = new SmartArray<byte>(new byte[] { 9, 9, 1, 0, 2, 0, 5, 5, 0, 0 });
            var summed = new Summed_S(new MappedToByteArray(bytes), 2);
            // The sum counts the words from the base up to the checksum: A 1 + B 2 = 3 replaces 05
            // 05 at bytes 6–7. Counting the 9 9 before the base would give 0x090C instead.
            summed.UpdateCheckSumms();
            Assert.Equal(3, summed.Sum);
            Assert.True(summed.IsSummed);
        }

        // An ODS-1 file header lying at 512 in its data: the fields after ".=??H.IDOF" and the
        // checksum after ".=510." are found from the header's own start.
        [Fact]
        public void Ods1HeaderAtABaseOffsetIsReadWithItsChecksum()
        {
            var b = new byte[1024];
            // Noise in bytes 0–511 makes any read that ignores the base offset return wrong
            // fields.
            for (int i = 0; i < 512; i++) b[i] = (byte)(i * 7 + 1);
            // Offsets are in words: the identification area starts at header byte 46 and the map
            // area at byte 92.
            b[512] = 23; b[513] = 46;                          // H.IDOF, H.MPOF in words
            // The first file-name word sits at the start of the identification area.
            b[512 + 46] = (byte)"ABC".Rad50Encode(); b[512 + 47] = (byte)("ABC".Rad50Encode() >> 8);
            int sum = 0;
            // The checksum is the 16-bit sum of the header's first 255 words, kept in its last
            // word at 1022 (header offset 510); the int is cut to 16 bits when stored.
            for (int i = 512; i < 1022; i += 2) sum += b[i] | b[i + 1] << 8;
            b[1022] = (byte)sum; b[1023] = (byte)(sum >> 8);

            var h = new Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC.ODS1FileHeader(new SmartArray<byte>(b), 512);

            Assert.Equal("ABC", h.I_FNAM);
            Assert.Equal((ushort)sum, h.H_CKSM);
            Assert.True(h.IsCheckSumValid);
        }

        // A tape read from a base offset starts its records there.
        [Fact]
        public void TapeFromABaseOffsetStartsThere()
        {
            // Four zero bytes, then one two-byte record, then a tape mark.
            var image = new byte[4].Concat(BitConverter.GetBytes(2)).Concat(new byte[] { 1, 2 }).Concat(BitConverter.GetBytes(2)).Concat(new byte[4]).ToArray();

            // Base 4 skips the leading zeros, which would read as a tape mark if reading started
            // at 0.
            var tape = new TAPe(new SmartArray<byte>(image), 4);

            Assert.Equal(2, tape.Tape.Length);
            Assert.Equal(new byte[] { 1, 2 }, tape.Tape[0].Data.ToArray());
            Assert.True(tape.Tape[1].IsTapeMark);
        }

        // "?HDR/SUB/LEN" takes its size from a member two levels down; an enum property gets its value.
        public class Sub
        {
            [Map("LEN: .BLKB 1")]
            public byte Len;
            [Map("PAD: .BLKB 1")]
            public byte Pad;
            public Sub(IArray<byte> data) => MapperHelpers.OneWayMapper(this, data);
        }
        public class Hdr
        {
            /// <summary>
            /// SUB fills both bytes of Hdr.
            /// </summary>
            [Map("SUB: .BLKB 2")]
            public Sub Inner;
            public Hdr(IArray<byte> data) => MapperHelpers.OneWayMapper(this, data);
        }
        public class Outer
        {
            [Map("HDR: .BLKB 2")]
            public Hdr Header { get; set; }
            /// <summary>
            /// "?HDR/SUB/LEN" follows map labels, not C# member names: Header.Inner.Len, here 3.
            /// </summary>
            [Map("DAT: .BLKB ?HDR/SUB/LEN")]
            public byte[] Data { get; set; }
            [Map("KND: .BLKB 1")]
            public CAPS11FileTypes Kind { get; set; }
            public Outer(IArray<byte> data) => MapperHelpers.OneWayMapper(this, data);
        }

        [Fact]
        public void LengthFromAPathAndAnEnumProperty()
        {
            // HDR is bytes 0–1 (LEN 3, PAD 0), DAT is bytes 2–4 and KND is byte 5; the 99 lies
            // past every field.
            var outer = new Outer(new SmartArray<byte>(new byte[] { 3, 0, 10, 11, 12, 1, 99 }));

            Assert.Equal(new byte[] { 10, 11, 12 }, outer.Data);
            Assert.Equal((CAPS11FileTypes)1, outer.Kind);
        }

        [Fact]
        public void TwoByteMemberTakesAShort()
        {
            var bytes = new SmartArray<byte>(4);
            // -2 is 0xFFFE, written low byte first at S's offset 2; A's bytes stay zero.
            new Word_S(new MappedToByteArray(bytes), 0) { S = -2 };
            Assert.Equal(new byte[] { 0, 0, 0xFE, 0xFF }, bytes.ToArray());
        }

        [Fact]
        public void ZeroDateIsNoDate()
        {
            // The zero date has no date and shows as empty text.
            Assert.False(WDate.ZeroDate.HasDate);
            Assert.Equal(string.Empty, WDate.ZeroDate.DisplayDate);
            Assert.Equal(0, Ru.RenleRen.DEC.OS.PDP11.RT11.RT11Date.Encode(WDate.ZeroDate));  // RT-11 writes no date for it
        }

        public class Aliased
        {
            /// <summary>
            /// Name is serialized under the key ALIAS, and Text under its own name.
            /// </summary>
            [LSerialize("ALIAS")]
            public string Name;
            [LSerialize]
            public string Text;
            public Aliased() { }
        }

        [Fact]
        public void LightSerializationRoundTrips()
        {
            // Round trip: Serialize to text, then Deserialize into a new Aliased.
            var back = new Aliased { Name = "X", Text = "A=B" }.Serialize().Deserialize<Aliased>();
            Assert.Equal("X", back.Name);                      // found by its mapped name
            Assert.Equal("A=B", back.Text);                    // a value holding '='

        }

        [Fact]
        public void ReflectionSetValueTakesNullAndDerivedValues()
        {
            var section = new SectionDescription(0, "S", default);
            // Null is accepted for a reference-type field.
            section.SetValue(typeof(SectionDescription).GetField("Name"), null);
            Assert.Null(section.Name);

            var image = new Ru.RenleRen.Common.FS.Images.FixedSizeBlocksImage(512);
            // Data takes an object of a derived type and then holds the same reference.
            section.SetValue(typeof(SectionDescription).GetField("Data"), image);
            Assert.Same(image, section.Data);
        }

        [Fact]
        public void AsciiOfARange()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Start 1 and count 2 of "ABCD" give "BC".
            Assert.Equal("BC", StringHelpers.ToASCII(new SmartArray<byte>(Encoding.ASCII.GetBytes("ABCD")), 1, 2));
        }
    }
}
