/*
 * Checks BRU support end to end. One test builds a tape image byte by byte, each record a 4-byte
 * length, the data, a pad byte when the length is odd, and the length again; others pack a fixed
 * file set to tape, TM11 and RL02 images, then list, unpack, repack, convert through ODS-1 and
 * RT-11, and squeeze, comparing bytes at each step. A helper walks raw records to pull file
 * headers out of a tape, and the last tests cover refusals and the tape-record layer itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.DEC.Common.PDP11;
using Ru.RenleRen.Types;
using Xunit;

namespace Ru.RenleRen.Tests
{
    // BRU backup sets on tape (Tape, TM11) and on disk, and the SIMH tape records under them.
    public class BRUTests
    {
        // ---- a BRU tape laid out record by record from the published format ----

        static byte[] Record(byte[] data) =>
            BitConverter.GetBytes(data.Length).Concat(data).Concat(new byte[data.Length & 1]).Concat(BitConverter.GetBytes(data.Length)).ToArray();

        /// <summary>
        /// A tape mark is a zero length word with no data and no trailing length.
        /// </summary>
        static readonly byte[] TapeMark = new byte[4];

        /// <summary>
        /// PadRight fills with blanks up to length but never cuts a longer string.
        /// </summary>
        static byte[] Text(string s, int length = 80) => Encoding.ASCII.GetBytes(s.PadRight(length));

        static void Word(byte[] b, int offset, int value)
        {
            // Little-endian, low byte first; bits above 16 are dropped, which also truncates the
            // checksum sum.
            b[offset] = (byte)value;
            b[offset + 1] = (byte)(value >> 8);
        }

        static byte[] Ufd(int fnum, string name)
        {
            // Same offsets as BRUUfdRecord_S: tag at 0, file number at 4, sequence 1 at 6, name
            // words at 10 and 12 with the third at 14 left zero, type at 16, version at 18.
            var r = new byte[80];
            Encoding.ASCII.GetBytes("UFD").CopyTo(r, 0);
            Word(r, 4, fnum);
            Word(r, 6, 1);
            Word(r, 10, name.Substring(0, 3).Rad50Encode());
            Word(r, 12, name.Substring(3, 3).Rad50Encode());
            Word(r, 16, "DIR".Rad50Encode());
            Word(r, 18, 1);
            return r;
        }

        // File 7,1 "BIG.DAT;3" in [1,1]: fixed 512-byte records, end of file at block 2 byte 100,
        // two blocks at LBN 100; the header names it "OTHER.TMP", the directory "BIG.DAT".
        static byte[] Header()
        {
            var h = new byte[512];
            // h[0] and h[1] are word offsets: 23 words put the name area at byte 46, where the
            // name is written, and 46 words put the map area at byte 92.
            h[0] = 23;
            h[1] = 46;
            Word(h, 2, 7);
            Word(h, 4, 1);
            Word(h, 6, 0x0101);
            // 0x0101 at offset 8 is high byte 1, low byte 1, the [1,1] owner.
            Word(h, 8, 0x0101);
            // Record type at 14, record size 512 at 16, 2 in the low words at 20 and 24, first
            // free byte 100 at 26: the end falls 100 bytes into block 2, so 512 + 100 = 612 bytes
            // are data.
            h[14] = 1;
            Word(h, 16, 512);
            Word(h, 20, 2);
            Word(h, 24, 2);
            Word(h, 26, 100);
            Word(h, 46, "OTH".Rad50Encode());
            Word(h, 48, "ER".Rad50Encode());
            Word(h, 52, "TMP".Rad50Encode());
            Word(h, 54, 3);
            Encoding.ASCII.GetBytes("01JAN99120000").CopyTo(h, 58);
            Encoding.ASCII.GetBytes("01JAN99120000").CopyTo(h, 71);
            // From 92 + 6: pointer format 1 and 3, 2 pointer words in use, 204 available, which
            // spans 102 to 510 exactly.
            h[98] = 1;
            h[99] = 3;
            h[100] = 2;
            h[101] = 204;
            // One pointer: high LBN byte 0 at 102, count 1 at 103 for two blocks, low LBN 100 at
            // 104.
            h[103] = 1;
            Word(h, 104, 100);
            // Sum of the first 255 words, stored as the last word.
            int sum = 0;
            for (int i = 0; i < 510; i += 2)
                sum += h[i] | h[i + 1] << 8;
            Word(h, 510, sum);
            return h;
        }

        static byte[] Data(int vbn, byte[] blocks)
        {
            // The 48-byte BRUDataPrefix_S: file 7 sequence 1 at 0 and 2, the block number in the
            // low VBN word at 6, the 512-byte block count at 8.
            var prefix = new byte[48];
            Word(prefix, 0, 7);
            Word(prefix, 2, 1);
            Word(prefix, 6, vbn);
            Word(prefix, 8, blocks.Length / 512);
            return prefix.Concat(blocks).ToArray();
        }

        static byte[] HandMadeTape(byte[] content)
        {
            // One 16-byte directory entry: file id 7,1 at 0 and 2, name BIG at 6, type DAT at 12,
            // version 3 at 14; the rest stays zero.
            var directory = new byte[512];
            Word(directory, 0, 7);
            Word(directory, 2, 1);
            Word(directory, 6, "BIG".Rad50Encode());
            Word(directory, 12, "DAT".Rad50Encode());
            Word(directory, 14, 3);
            // 80 bytes: set name in 12, volume name in 12, a 13-character time field, then 43
            // zeros.
            var backup = Text("MYSET", 12).Concat(Text("MYVOL", 12)).Concat(Text("01JAN99120000", 13)).Concat(new byte[43]).ToArray();
            // Order: volume and file labels, a tape mark, the set's header, the 000000 and 001001
            // UFDs with [1,1]'s directory block, the HEAD section with the file header, the DATA
            // section with its blocks, then closing labels between tape marks.
            var records = new List<byte[]>
            {
                Record(Text("VOL1TAPE01")), Record(new byte[512]),
                Record(Text("HDR1MYSET")), Record(Text("HDR2U0414404144")), TapeMark,
                Record(backup), Record(new byte[512]), Record(new byte[512]),
                Record(Ufd(4, "000000")), Record(Ufd(6, "001001")), Record(directory),
                Record(Text(string.Concat(Enumerable.Repeat("HEAD", 20)))), Record(Ufd(6, "001001")), Record(Header()),
                Record(Text(string.Concat(Enumerable.Repeat("DATA", 20)))),
                // The second block comes first: the prefix places it.
                Record(Data(2, content.Skip(512).Take(512).ToArray())), Record(Data(1, content.Take(512).ToArray())),
                TapeMark, Record(Text("EOF1MYSET")), Record(Text("EOF2U0414404144")), TapeMark, TapeMark
            };
            return records.SelectMany(r => r).ToArray();
        }

        // The program writes listings and messages to its log files (UTF-16).
        static string Log(Run r, string name) => File.ReadAllText(r.Path(name), Encoding.Unicode);

        [Fact]
        public void HandMadeBRUTapeIsRead()
        {
            using var r = new Run();
            // 1024 bytes fill the two blocks; only the first 612 come back, as the header's end of
            // file sets.
            var content = Enumerable.Range(0, 1024).Select(i => (byte)(i * 7)).ToArray();
            r.Write("set.tap", HandMadeTape(content));

            r.Exec("-directory", "set.tap", "tape", "bru1");
            var dir = Log(r, "set.tap.Dir.MyLog.txt");
            Assert.Contains("MYSET", dir);
            Assert.Contains("MYVOL", dir);
            Assert.Contains("BIG.DAT;3", dir);

            r.Exec("-unpack", "set.tap", "out", "tape", "bru1");
            // Single() fails unless exactly one BIG.DAT comes out; the directory's name is used,
            // not the header's.
            var big = Directory.GetFiles(r.Path("out"), "BIG.DAT", SearchOption.AllDirectories).Single();
            Assert.Contains("1,1", big);
            Assert.Equal(content.Take(612).ToArray(), File.ReadAllBytes(big));

            // Packed again from the folder, the file keeps the version of its header.
            r.Exec("-pack", "out", "again.tap", "tape", "bru1");
            Assert.Contains("BIG.DAT;3", Log(r, "again.tap.Pack.MyLog.txt"));
        }

        // ---- the jobs, through the program ----

        static readonly (string Path, byte[] Data)[] Input =
        {
            ("[1,1]/LOGIN.CMD", Encoding.ASCII.GetBytes("SET /UIC=[200,200]\r\nRUN $PIP\r\n")),
            ("[1,1]/EMPTY.DAT", new byte[0]),
            ("[200,200]/PROG.TSK", Enumerable.Range(0, 5000).Select(i => (byte)(i * 13 + 1)).ToArray()),
            ("[200,200]/LONGNAME9.MAC", Encoding.ASCII.GetBytes(new string('A', 700))),
        };

        /// <summary>
        /// Input holds an empty file and a nine-character name, the most three Radix-50 words
        /// carry.
        /// </summary>
        static void WriteInput(Run r, string dir)
        {
            foreach (var (path, data) in Input)
                r.Write(Path.Combine(dir, path), data);
        }

        // Data files of a folder by directory and name; meta files ($...) are left out.
        static Dictionary<string, byte[]> Files(Run r, string dir) =>
            Directory.GetFiles(r.Path(dir), "*", SearchOption.AllDirectories)
                     .Where(f => !Path.GetFileName(f).StartsWith("$"))
                     .ToDictionary(f => Path.GetRelativePath(r.Path(dir), f).Replace('\\', '/'), File.ReadAllBytes);

        static void AssertInput(Run r, string dir)
        {
            var files = Files(r, dir);
            foreach (var (path, data) in Input)
            {
                // Found by file name suffix; the folder's UIC, e.g. [200,200] trimmed to 200,200,
                // must appear in the key.
                var key = files.Keys.Single(k => k.EndsWith(Path.GetFileName(path)));
                Assert.Contains(path.Split('/')[0].Trim('[', ']'), key);
                Assert.Equal(data, files[key]);
            }
        }

        [Theory]
        [InlineData("set.tap", "tape")]
        [InlineData("set.tap", "tm11")]
        [InlineData("set.dsk", "rl02")]
        public void PackListUnpackRepack(string image, string device)
        {
            using var r = new Run();
            WriteInput(r, "in");
            r.Exec("-pack", "in", image, device, "bru1");

            r.Exec("-directory", image, device, "bru1");
            var dir = Log(r, image + ".Dir.MyLog.txt");
            Assert.Contains("[200,200]", dir);
            Assert.Contains("PROG.TSK;1", dir);
            Assert.Contains("LONGNAME9.MAC;1", dir);

            r.Exec("-unpack", image, "out", device, "bru1");
            AssertInput(r, "out");
            // Unpacking also writes at least one $ meta file, which Files() leaves out of the
            // comparisons.
            Assert.Contains(Directory.GetFiles(r.Path("out"), "*", SearchOption.AllDirectories), f => Path.GetFileName(f).StartsWith("$"));

            // A second pack and unpack must give the same data files, key for key and byte for
            // byte.
            r.Exec("-pack", "out", "again" + Path.GetExtension(image), device, "bru1");
            r.Exec("-unpack", "again" + Path.GetExtension(image), "out2", device, "bru1");
            var first = Files(r, "out");
            var second = Files(r, "out2");
            Assert.Equal(first.Keys.OrderBy(k => k), second.Keys.OrderBy(k => k));
            foreach (var key in first.Keys)
                Assert.Equal(first[key], second[key]);
        }

        // BRU set -> ODS-1 -> BRU tape, BRU set -> RT-11, and a squeezed tape keep the data.
        [Fact]
        public void FromToAndSqueeze()
        {
            using var r = new Run();
            WriteInput(r, "in");
            r.Exec("-pack", "in", "set.dsk", "rl02", "bru1");

            r.Exec("-from", "set.dsk", "rl02", "bru1", "-to", "ods.dsk", "rl02", "ods1");
            r.Exec("-unpack", "ods.dsk", "ods", "rl02", "ods1");
            AssertInput(r, "ods");

            r.Exec("-from", "ods.dsk", "rl02", "ods1", "-to", "back.tap", "tape", "bru1");
            r.Exec("-unpack", "back.tap", "back", "tape", "bru1");
            AssertInput(r, "back");

            r.Exec("-from", "set.dsk", "rl02", "bru1", "-to", "rt.dsk", "rl02", "rt11");
            r.Exec("-unpack", "rt.dsk", "rt", "rl02", "rt11");
            var rt = Files(r, "rt");
            // The empty file is skipped; RT-11 keeps six name characters and files may come back
            // longer, so only the leading data.Length bytes are compared.
            foreach (var (path, data) in Input.Where(i => i.Data.Length > 0))
                Assert.Equal(data, rt.Single(k => k.Key.EndsWith(Path.GetFileName(path).Replace("LONGNAME9", "LONGNA"))).Value.Take(data.Length));

            r.Exec("-squeeze", "back.tap", "tape", "bru1");
            r.Exec("-unpack", "back.tap", "sq", "tape", "bru1");
            AssertInput(r, "sq");
        }

        // The 512-byte file headers of the records between HEAD and DATA, by file number.
        static Dictionary<int, byte[]> TapeHeaders(byte[] tape)
        {
            var res = new Dictionary<int, byte[]>();
            bool isHeaders = false;
            // Steps 4 bytes past a tape mark, else 8 + len plus a pad byte for odd len, mirroring
            // Record().
            for (int pos = 0, len; pos + 4 <= tape.Length; pos += len == 0 ? 4 : 8 + len + (len & 1))
            {
                len = BitConverter.ToInt32(tape, pos);
                string tag = Encoding.ASCII.GetString(tape, pos + 4, Math.Min(len, 4));
                // An 80-byte HEAD record switches collection on and DATA switches it off; 80-byte
                // UFD records match neither tag and are not multiples of 512, so they are passed
                // over.
                if (len == 80 && (tag == "HEAD" || tag == "DATA"))
                    isHeaders = tag == "HEAD";
                else if (isHeaders && len % 512 == 0)
                    for (int i = pos + 4; i < pos + 4 + len; i += 512)
                        res[BitConverter.ToUInt16(tape, i + 2)] = tape[i..(i + 512)];
            }
            return res;
        }

        // A file of more pointers than one header holds goes on in an extension header on tape.
        [Fact]
        public void LargeFileGoesOnInAnExtensionHeader()
        {
            using var r = new Run();
            r.Write("in/[1,1]/HUGE.BIN", ODS1Tests.Huge);
            r.Exec("-pack", "in", "set.tap", "tape", "bru1");
            r.Exec("-unpack", "set.tap", "out", "tape", "bru1");

            Assert.Contains("HUGE.BIN;1        26113./26113.", Log(r, "set.tap.Pack.MyLog.txt"));
            Assert.True(ODS1Tests.Huge.AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(r.Path("out"), "[1,1]", "HUGE.BIN"))));
            var headers = TapeHeaders(File.ReadAllBytes(r.Path("set.tap")));
            // The HUG header whose map area, at byte 92 as in Header(), starts with zero; Single()
            // requires exactly one.
            int huge = headers.Keys.Single(n => BitConverter.ToUInt16(headers[n], 46) == "HUG".Rad50Encode() && headers[n][92] == 0);
            Assert.Equal((2, 26113), ODS1Tests.Chain(n => headers[n], huge));
        }

        // ---- refusals ----

        [Theory]
        [InlineData("notbru.tap", "tape", "Not a BRU tape")]
        [InlineData("small.dsk", "tu58", "does not fit")]
        public void Refusals(string image, string device, string message)
        {
            using var r = new Run();
            if (device == "tape")
            {
                // One 80-byte text record that is no label, then two tape marks.
                r.Write(image, Record(Text("HELLO")).Concat(TapeMark).Concat(TapeMark).ToArray());
                r.Exec("-directory", image, device, "bru1");
            }
            else
            {
                // 300 KiB of zeros for the TU58 image, which the program reports as not fitting.
                r.Write("in/[1,1]/HUGE.DAT", new byte[300 * 1024]);
                r.Exec("-pack", "in", image, device, "bru1");
            }
            Assert.Contains(message, Log(r, "!Log.txt"));
        }

        // ---- SIMH records: markers and odd lengths ----

        [Fact]
        public void OddRecordsArePaddedAndMarkersHaveNoData()
        {
            // Two data records, a tape mark, then raw length words 0xFFFFFFFE and 0xFFFFFFFF with
            // no data: 12 + 10 + 4 + 4 + 4 = 34 bytes.
            var image = Record(new byte[] { 1, 2, 3 }).Concat(Record(new byte[] { 4, 5 })).Concat(TapeMark)
                        .Concat(BitConverter.GetBytes(0xFFFFFFFE)).Concat(BitConverter.GetBytes(0xFFFFFFFF)).ToArray();
            // Three bytes: 4 + 3 + 1 pad + 4 = 12.
            Assert.Equal(12, Record(new byte[] { 1, 2, 3 }).Length);

            var tape = new TAPe(new SmartArray<byte>(image));

            Assert.Equal(5, tape.Tape.Length);
            Assert.Equal(new byte[] { 1, 2, 3 }, tape.Tape[0].Data.ToArray());
            Assert.Equal(new byte[] { 4, 5 }, tape.Tape[1].Data.ToArray());
            Assert.True(tape.Tape[2].IsTapeMark);
            Assert.True(tape.Tape[3].IsReservedMarker && tape.Tape[4].IsReservedMarker);
            Assert.False(tape.Tape[3].IsTapeDescriptionData || tape.Tape[3].IsTapeMark);
            // Writing each entry back, pad byte included, rebuilds the image exactly.
            Assert.Equal(image, tape.Tape.SelectMany(t => t.ToArray()).ToArray());
            Assert.Equal(image.Length, tape.TapeSize);
        }

        // A loaded tape saved as it is keeps its record lengths and tape marks, and a shorter tape
        // saved over a longer file leaves nothing of it behind.
        [Fact]
        public void LoadedTapeIsSavedAsLoaded()
        {
            using var r = new Run();
            // 12 + 4 + 88 + 4 = 108 bytes, saved over a 1000-byte b.tap; the equality below holds
            // only if the file is cut to 108.
            var image = Record(new byte[] { 1, 2, 3 }).Concat(TapeMark).Concat(Record(new byte[80])).Concat(TapeMark).ToArray();
            r.Write("a.tap", image);
            r.Write("b.tap", new byte[1000]);

            var tape = new VariableSizeBlocksImage(image);
            tape.Save(r.Path("b.tap"), 0);

            Assert.Equal(image, File.ReadAllBytes(r.Path("b.tap")));
        }
    }
}
