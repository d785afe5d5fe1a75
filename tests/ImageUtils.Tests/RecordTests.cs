/*
 * Builds on-media records by hand or through the writer classes, then checks that the reader
 * classes decode every field at its offset and that dates and tape labels survive a write and a
 * read. Ods1Header is the one hand-made record: it fills a 512-byte ODS-1 file header field by
 * field and seals it with a checksum. Rad50 and Word let expected values be written as text and
 * little-endian words rather than raw bytes. The last tests go through a whole tape image instead:
 * a file is put on it, listed, rendered, saved, read back from disk and parsed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Ru.RenleRen.DEC.OS.PDP11;
using Ru.RenleRen.DEC.OS.PDP11.CAPS11;
using Ru.RenleRen.DEC.OS.PDP11.DOS11;
using Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC;
using Ru.RenleRen.DEC.OS.PDP11.RT11;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Std;
using Ru.RenleRen.Support.SupportLibs;
using Ru.RenleRen.Types;
using Xunit;

namespace Ru.RenleRen.Tests
{
    // On-media records read and written through the program's record classes, checked against the published format.
    public class RecordTests
    {
        const string Rad50Chars = " ABCDEFGHIJKLMNOPQRSTUVWXYZ$.%0123456789";

        /// <summary>
        /// Packs up to three characters into one word, in base 40, by their index in Rad50Chars;
        /// "ME" becomes "ME " and gives (13 * 40 + 5) * 40 + 0 = 20999.
        /// </summary>
        static ushort Rad50(string s)
        {
            // Padding with spaces makes a short name fill its unused places with index 0, the same
            // as a blank.
            s = s.PadRight(3);
            return (ushort)((Rad50Chars.IndexOf(s[0]) * 40 + Rad50Chars.IndexOf(s[1])) * 40 + Rad50Chars.IndexOf(s[2]));
        }

        /// <summary>
        /// Stores only the low 16 bits, low byte first, so a larger int such as the running
        /// checksum is cut to a word here.
        /// </summary>
        static void Word(byte[] b, int at, int w) { b[at] = (byte)w; b[at + 1] = (byte)(w >> 8); }

        // A file header laid out as the ODS-1 specification places its fields.
        static byte[] Ods1Header()
        {
            var b = new byte[512];
            // Both offsets count words, not bytes: 23 words puts the ident area at byte 46 and 46
            // words puts the map area at byte 92, where the name and the retrieval pointer below
            // are placed.
            b[0] = 23; b[1] = 46;                              // H.IDOF, H.MPOF in words
            Word(b, 2, 7); Word(b, 4, 1); Word(b, 6, 0x101);   // file number, sequence, level 0401
            b[8] = 0x81; b[9] = 0x80;                          // H.PROG 201, H.PROJ 200 (octal)
            Word(b, 10, 0xE000);                               // [RWED,RWED,RWED,R]
            b[12] = 0x80;                                      // UC.CON
            b[14] = 2; b[15] = 2;                              // F.RTYP R.VAR, F.RATT FD.CR
            Word(b, 16, 80);                                   // F.RSIZ
            // With the high word first, 0 and 3 make block 3. The end-of-file block 3 and first
            // free byte 100 give the 2 * 512 + 100 = 1124 bytes expected from EffectiveLength.
            Word(b, 18, 0); Word(b, 20, 3);                    // F.HIBK, high word first
            Word(b, 22, 0); Word(b, 24, 3);                    // F.EFBK
            Word(b, 26, 100);                                  // F.FFBY
            Word(b, 46, Rad50("LON")); Word(b, 48, Rad50("GNA")); Word(b, 50, Rad50("ME"));
            Word(b, 52, Rad50("TXT")); Word(b, 54, 3);         // I.FTYP, I.FVER
            Encoding.ASCII.GetBytes("05JAN83143000").CopyTo(b, 58);  // I.RVDT + I.RVTI
            // ':' is the ASCII character after '9', so it stands for a tens digit of 10, which the
            // reader places in 2003.
            Encoding.ASCII.GetBytes("04JAN:3120000").CopyTo(b, 71);  // I.CRDT + I.CRTI, year 2003
            // I.EXDT at 84 stays zero: no expiration date.
            b[98] = 1; b[99] = 3; b[100] = 2; b[101] = 204;    // M.CTSZ, M.LBSZ, M.USE, M.MAX
            // The high byte 1 and the low word 100 make LBN 0x10064. The stored count is 2, yet
            // GetRP(0) is expected to give 3 blocks.
            b[102] = 1; b[103] = 2; Word(b, 104, 100);         // LBN 0200144, 3 blocks
            // The checksum is the sum of the first 255 little-endian words; Word keeps its low 16
            // bits at offset 510.
            int sum = 0;
            for (int i = 0; i < 510; i += 2) sum += b[i] | b[i + 1] << 8;
            Word(b, 510, sum);
            return b;
        }

        [Fact]
        public void Ods1FileHeaderReadsFieldsAtTheirOffsets()
        {
            var h = new ODS1FileHeader(new SmartArray<byte>(Ods1Header()));

            Assert.Equal("LONGNAME.TXT;3", h.I_FileName);
            // The code is built from the project byte 0x80 and the programmer byte 0x81, shown in
            // octal with the project first.
            Assert.Equal("[200,201]", h.H_FOWN.UserIdentificationCode);
            Assert.Equal((byte)0x80, h.H_PROJ);
            Assert.Equal("[RWED,RWED,RWED,R]", h.H_FPRO.Protection);
            Assert.True(h.IsContiguous);
            Assert.False(h.IsDirectory);
            Assert.Equal(RecordTypes.R_VAR, h.H_DUFAT.Format);
            Assert.Equal(RecordAttributes.FD_CR, h.H_DUFAT.F_RATT);
            Assert.Equal(80, h.H_DUFAT.F_RSIZ);
            Assert.Equal(2 * 512 + 100, h.EffectiveLength);
            Assert.Equal(((uint)0x10064, 3u), h.GetRP(0));
            Assert.Equal("05-JAN-1983 14:30", h.I_RVDTTI.Date + " " + h.I_RVDTTI.HourMin);
            Assert.Equal("04-JAN-2003", h.I_CRDTTI.Date);
            Assert.False(h.errI_EXDT);
            Assert.Equal(string.Empty, h.I_EXDT.Date);
            Assert.True(h.IsValid);

            // Changing one byte after the checksum was written makes the sum disagree, so the same
            // fields must now fail IsValid.
            var bad = Ods1Header();
            bad[300] = 1;
            Assert.False(new ODS1FileHeader(new SmartArray<byte>(bad)).IsValid);
        }

        [Theory]
        [InlineData(0x0DED, 1985, 3, 15)]   // 006755
        [InlineData(0x33FB, 1999, 12, 31)]  // 031773
        [InlineData(0x4420, 2004, 1, 1)]    // 042040, age 1
        [InlineData(0x8420, 2036, 1, 1)]    // 102040, age 2
        [InlineData(0xF3FF, 2099, 12, 31)]  // 171777, age 3
        public void Rt11DateBothWays(int word, int year, int month, int day)
        {
            var d = RT11Date.Decode(null, (ushort)word);
            // Month is zero-based in the decoded date, hence month - 1, while day and year are
            // compared as given.
            Assert.Equal(((uint)year, (uint)month - 1, (uint)day), (d.Year, d.Month, d.Day));
            // Encoding the decoded date must give back the exact word, so decode and encode are
            // checked as inverses for each age.
            Assert.Equal(word, RT11Date.Encode(d));
        }

        [Fact]
        public void Rt11DateZeroIsNoDate()
        {
            // A zero word decodes to a date with no value, and the unknown date encodes back to
            // zero.
            Assert.False(RT11Date.Decode(null, 0).HasDate);
            Assert.Equal(0, RT11Date.Encode(WDate.UnknownDate));
        }

        [Theory]
        [InlineData(15074, 1985, 3, 15)]
        [InlineData(14060, 1984, 2, 29)]
        [InlineData(29365, 1999, 12, 31)]
        public void Dos11DateBothWays(int word, int year, int month, int day)
        {
            var d = DOS11Date.Decode((ushort)word);
            Assert.Equal(((uint)year, (uint)month - 1, (uint)day), (d.Year, d.Month, d.Day));
            Assert.Equal(word, DOS11Date.Encode(d));
            // Bit 15 is the contiguous flag of a tape label, not part of the date.
            Assert.Equal(word, DOS11Date.Encode(DOS11Date.Decode((ushort)(word | 0x8000))));
        }

        // An ODS-1 date's year: two digits, below 70 the 2000s as the file system writes them,
        // or a tens character past '9'.
        [Theory]
        [InlineData("05JAN83", 1983)]
        [InlineData("14DEC26", 2026)]
        [InlineData("04JAN:3", 2003)]
        public void Ods1DateYears(string text, int year)
        {
            Assert.Equal((uint)year, Ru.RenleRen.DEC.OS.PDP11.RSXMPl.ODS1DateTime.Decode(text).Date.Year);
        }

        // The cassette date is six ASCII digits DDMMYY at offset 14; a date outside 1900-1999 is written as zeros.
        [Theory]
        [InlineData(1985, 2, 15, "150385")]
        [InlineData(2015, 2, 15, "\0\0\0\0\0\0")]
        public void Caps11DateInTheHeader(int year, int month0, int day, string text)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Month here is zero-based: month0 2 is written as "03" in "150385". A year of 2015 is
            // outside 1900-1999, so six zero bytes are expected instead.
            var w = new CAPS11FileHeader_S { FileName = "A", FileExt = "B", FileCreationDate = new CAPS11Date(new WDate { Year = (uint)year, Month = (uint)month0, Day = (uint)day }) };
            var bytes = w.ToArray().ToArray();
            // Bytes 14 to 19 of the written header hold the date digits.
            Assert.Equal(text, Encoding.ASCII.GetString(bytes, 14, 6));

            var date = new CAPS11FileHeader(new SmartArray<byte>(bytes)).FileCreationDate.Date;
            // A header of zero digits reads back as no date; otherwise the date must match all
            // three parts.
            Assert.Equal(text != "\0\0\0\0\0\0", date.HasDate);
            if (date.HasDate) Assert.Equal(((uint)year, (uint)month0, (uint)day), (date.Year, date.Month, date.Day));
        }

        [Theory]
        [InlineData("ABCDEFGHI", true)]
        [InlineData("ABC", false)]
        public void MagtapeLabelWrittenAndReadBack(string name, bool extended)
        {
            // A nine-character name is longer than the two name words hold, so the writer puts
            // "GHI" in the last word and the reader sets IsExtendedName.
            var w = new MTFileHeader_S { FileName = name, FileExt = "DAT", Owner = new("1,2"), ProtectionCode = 0x9B, Unused1 = 0, CreationDate = new DOS11Date(15074) };
            var bytes = w.ToArray();
            Assert.Equal(14, bytes.Length);
            Assert.Equal(Rad50("ABC"), bytes[0] | bytes[1] << 8);
            Assert.Equal(Rad50("DAT"), bytes[4] | bytes[5] << 8);
            // Owner "1,2" is stored as one word with the first number in the high byte, which the
            // reader shows as "[1,2]".
            Assert.Equal(0x0102, bytes[6] | bytes[7] << 8);
            Assert.Equal(15074, bytes[10] | bytes[11] << 8);
            // A three-character name leaves the last word at zero, and the label reads back as not
            // extended.
            Assert.Equal(extended ? Rad50("GHI") : 0, bytes[12] | bytes[13] << 8);

            var r = new MTFileHeader(bytes, 0);
            Assert.Equal((name, "DAT", "[1,2]", (byte)0x9B, extended), (r.FileName, r.FileExt, r.Owner.UserIdentificationCode, r.ProtectionCode, r.IsExtendedName));
            Assert.Equal(15074, DOS11Date.Encode(r.CreationDate.Date));
        }

        // A host file put on a cassette or a magtape by name is in the volume's directory, so it is
        // listed and rendered, and is split into the tape's records.
        [Theory]
        [InlineData(Device.TU60, FileSystem.CAPS11, 128, "A     .DAT    11")]
        [InlineData(Device.Tape, FileSystem.DOS11, 512, "A     .DAT     3")]
        public void HostFilePutOnATapeIsListedAndSplitIntoRecords(Device device, FileSystem fileSystem, int record, string line)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using var r = new Run();
            var info = DevicesDescription.DevicesInfo.First(d => d.Device == device);
            var informator = new ErrorInfo(new Logger(r.Dir, "!Log.txt"));
            var image = new VariableSizeBlocksImage();
            var tape = FSUtils.CreateFS(informator, "t.tap", info, fileSystem, image, false, null, null, false);
            // 1300 bytes fill 11 records of 128 on the cassette (10 full plus 116 bytes) and 3
            // blocks of 512 on the DOS-11 tape, the counts in the expected listing lines.
            Assert.Equal(StatusCode.OK, tape.Put("A.DAT", new DateTime(1990, 5, 6), false, new byte[1300]));
            var listing = new StringWriter();
            tape.Dir(listing);
            Assert.Contains(line, listing.ToString());

            Assert.Equal(StatusCode.OK, tape.Render());
            // The image is saved and read again from the file's bytes, so the record split is
            // checked on what reached the disk, not on objects in memory.
            image.Save(r.Path("t.tap"), 0);
            var read = FSUtils.CreateFS(informator, "t.tap", info, fileSystem, new VariableSizeBlocksImage(File.ReadAllBytes(r.Path("t.tap"))), true, null, null, false);
            Assert.Equal(StatusCode.OK, read.Parse());
            // The length of the first record of the file's data stream must equal the record size
            // of the format.
            Assert.Equal(record, ((SimpleBlocksImage)read.Get(0).GetStream(Ru.RenleRen.Common.FS.Stream.Data).Data)[0].Length);
        }

        [Fact]
        public void XxdpMagtapeLabelKeepsASixCharacterName()
        {
            // A label from a real XXDP tape: contiguous flag + date 1, 16 blocks in the last word.
            var r = new MTFileHeader(new SmartArray<byte>(new byte[] { 0x15, 0x34, 0xFE, 0x51, 0xFE, 0x76, 1, 1, 0, 0, 1, 0x80, 0x10, 0 }), 0);
            // The six-character name "HMMMD0" must not be flagged as extended.
            Assert.Equal(("HMMMD0", "SAV", "[1,1]", false), (r.FileName, r.FileExt, r.Owner.UserIdentificationCode, r.IsExtendedName));
            Assert.Equal("01-JAN-1970", r.CreationDate.Date.DisplayDate);
        }
    }
}
