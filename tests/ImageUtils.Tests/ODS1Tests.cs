/*
 * Drives the tool end to end through Run. The tests write input folders or hand-built images, call
 * Exec with command words (-pack, -unpack, -directory, -squeeze, -from/-to), then compare the
 * unpacked files and the text logs. Other tests read a packed image directly at ODS-1 offsets, or
 * build volumes byte by byte with MakeHeader, DirRecord, SmallVolume and FragmentedVolume, so the
 * reader is checked against data the tool did not write. Word, PutWord, Sum and the two Rad50
 * helpers are the shared little-endian, checksum and Radix-50 primitives, and Chain follows
 * extension headers. Two tests call ODS1FileHeader and ProtectionEncode directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Ru.RenleRen.DEC.OS.PDP11.RSXMPl;
using Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC;
using Ru.RenleRen.Types;
using Xunit;

namespace Ru.RenleRen.Tests
{
    // Files-11 ODS-1 volumes: the jobs through the program, and the images read by the published format.
    public class ODS1Tests
    {
        /// <summary>
        /// Byte i is i*7 + seed, wrapping at 256; each file gets its own seed, so their contents
        /// differ.
        /// </summary>
        private static byte[] Bytes(int count, int seed) => Enumerable.Range(0, count).Select(i => (byte)(i * 7 + seed)).ToArray();

        /// <summary>
        /// Little-endian word: low byte first.
        /// </summary>
        private static ushort Word(byte[] b, int offset) => (ushort)(b[offset] | b[offset + 1] << 8);

        private static void PutWord(byte[] b, int offset, int value) { b[offset] = (byte)value; b[offset + 1] = (byte)(value >> 8); }

        /// <summary>
        /// Adds the words as an int and keeps the low 16 bits, as the header checksums do.
        /// Sum(home, 0, 29) covers bytes 0–57.
        /// </summary>
        private static ushort Sum(byte[] b, int offset, int words)
        {
            int sum = 0;
            for (int i = 0; i < words; i++)
                sum += Word(b, offset + i * 2);
            return (ushort)sum;
        }

        /// <summary>
        /// A character's index in this string is its Radix-50 code: space 0, A 1, '$' 27, '.' 28,
        /// '%' 29, '0' 30.
        /// </summary>
        private const string R50 = " ABCDEFGHIJKLMNOPQRSTUVWXYZ$.%0123456789";

        private static ushort Rad50(string s)
        {
            // Pads with spaces or cuts to three characters, so "A" encodes as "A  ", which is
            // 1600.
            s = (s + "   ").Substring(0, 3);
            return (ushort)((R50.IndexOf(s[0]) * 40 + R50.IndexOf(s[1])) * 40 + R50.IndexOf(s[2]));
        }

        /// <summary>
        /// The inverse: 1683 gives R50[1], R50[2] and R50[3], "ABC".
        /// </summary>
        private static string Rad50(ushort w) => "" + R50[w / 1600] + R50[w / 40 % 40] + R50[w % 40];

        // The files of the pack jobs: root files land in [1,1].
        private static readonly (string Path, int Length)[] PackFiles =
        {
            ("EMPTY.DAT", 0), ("ONE.BIN", 1), ("[1,1]/BLOCK.BIN", 512), ("[1,1]/BLOCKPLUS.BIN", 513),
            ("[200,200]/BIG.BIN", 110 * 512 + 7), ("[200,200]/NOTE.TXT", 100),
        };

        /// <summary>
        /// The lengths cover empty, one byte, exactly one block, one block plus a byte, 111 blocks
        /// with a short last one, and a short text.
        /// </summary>
        private static void MakeFolder(Run r, string folder)
        {
            for (int i = 0; i < PackFiles.Length; i++)
                r.Write(folder + "/" + PackFiles[i].Path, Bytes(PackFiles[i].Length, i));
        }

        /// <summary>
        /// Files given without a directory are expected back under [1,1].
        /// </summary>
        private static string Unpacked(string path) => path.Contains('/') ? path : "[1,1]/" + path;

        // Relative path and bytes of every file under a folder but the meta files, in name order.
        private static string[] Tree(string folder) =>
            Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => !f.Contains("@MetaFiles@"))
                .Select(f => Path.GetRelativePath(folder, f) + ":" + Convert.ToBase64String(File.ReadAllBytes(f)))
                .OrderBy(x => x, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Joins the run directory's text logs into one string, so a message can be found wherever
        /// it was written.
        /// </summary>
        private static string Logs(Run r) =>
            string.Join("\n", Directory.GetFiles(r.Dir, "*.txt").Select(File.ReadAllText));

        [Theory]
        [InlineData("rx01")]
        [InlineData("rx02")]
        [InlineData("rl02")]
        public void PackListUnpackAndPackAgain(string device)
        {
            // Run is disposed at the end of the test.
            using var r = new Run();
            MakeFolder(r, "in");
            r.Exec("-pack", "in", "a.dsk", device, "ods1");
            r.Exec("-directory", "a.dsk", device, "ods1");
            r.Exec("-unpack", "a.dsk", "out1", device, "ods1");
            // Repacking the unpacked folder, with its meta files and .Header files, must give an
            // image that unpacks the same way.
            r.Exec("-pack", "out1", "b.dsk", device, "ods1");
            r.Exec("-unpack", "b.dsk", "out2", device, "ods1");

            string listing = Logs(r);
            Assert.Contains("Directory [200,200]", listing);
            Assert.Contains("BLOCKPLUS.BIN;1", listing);
            for (int i = 0; i < PackFiles.Length; i++)
                Assert.Equal(Bytes(PackFiles[i].Length, i), File.ReadAllBytes(Path.Combine(r.Path("out1"), Unpacked(PackFiles[i].Path))));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(r.Path("out1"), "@MetaFiles@")));
            Assert.True(File.Exists(Path.Combine(r.Path("out1"), "[1,1]", "BLOCK.BIN.Header")));
            // Tree leaves out @MetaFiles@ and sorts ordinally, so the comparison does not depend
            // on file enumeration order.
            Assert.Equal(Tree(r.Path("out1")), Tree(r.Path("out2")));
        }

        [Fact]
        public void SqueezeKeepsTheFiles()
        {
            using var r = new Run();
            MakeFolder(r, "in");
            r.Exec("-pack", "in", "a.dsk", "rx02", "ods1");
            r.Exec("-unpack", "a.dsk", "before", "rx02", "ods1");
            // Squeeze rewrites the image in place; the files must still unpack unchanged.
            r.Exec("-squeeze", "a.dsk", "rx02", "ods1");
            r.Exec("-unpack", "a.dsk", "after", "rx02", "ods1");

            Assert.NotEmpty(Tree(r.Path("after")));
            Assert.Equal(Tree(r.Path("before")), Tree(r.Path("after")));
        }

        // ODS-1 to the other file system, back to ODS-1 and on to a folder. Whole blocks, as
        // RT-11 keeps no byte length.
        [Theory]
        [InlineData("rx01", "rt11")]
        [InlineData("tape", "dos11")]
        public void FromToThroughAnotherFileSystem(string device, string fs)
        {
            using var r = new Run();
            r.Write("in/[1,1]/A.TXT", Bytes(1024, 1));
            r.Write("in/[1,1]/B.BIN", Bytes(1536, 2));
            r.Exec("-pack", "in", "a.dsk", "rx01", "ods1");
            // Out to the other file system, back to ODS-1, then to a host folder with "path
            // winfs".
            r.Exec("-from", "a.dsk", "rx01", "ods1", "-to", "other.img", device, fs);
            r.Exec("-from", "other.img", device, fs, "-to", "b.dsk", "rx01", "ods1");
            r.Exec("-from", "b.dsk", "rx01", "ods1", "-to", "out", "path", "winfs");

            Assert.Equal(Bytes(1024, 1), File.ReadAllBytes(Path.Combine(r.Path("out"), "[1,1]", "A.TXT")));
            Assert.Equal(Bytes(1536, 2), File.ReadAllBytes(Path.Combine(r.Path("out"), "[1,1]", "B.BIN")));
        }

        // A boot block of another file system's size (CP/M's 128 bytes) does not fit block 0.
        [Fact]
        public void ABootBlockOfAnotherSizeIsLeftOut()
        {
            using var r = new Run();
            r.Write("in/[1,1]/A.TXT", Bytes(100, 1));
            // A 128-byte boot block sits among the meta files.
            r.Write("in/@MetaFiles@/$BOOT.BLK", Bytes(128, 3));
            r.Exec("-pack", "in", "a.dsk", "rx01", "ods1");
            r.Exec("-unpack", "a.dsk", "out", "rx01", "ods1");

            // The pack still succeeds and the ordinary file comes back.
            Assert.True(File.Exists(Path.Combine(r.Path("out"), "[1,1]", "A.TXT")));
        }

        // Reads the RL02 image a pack made by the published format alone (block n at byte n*512).
        [Fact]
        public void PackedVolumeFollowsTheFormat()
        {
            using var r = new Run();
            MakeFolder(r, "in");
            r.Exec("-pack", "in", "a.dsk", "rl02", "ods1");
            byte[] img = File.ReadAllBytes(r.Path("a.dsk"));
            // Block lbn lies at byte lbn*512 of the image.
            byte[] Block(long lbn) => img.Skip((int)(lbn * 512)).Take(512).ToArray();

            // Home block: both checksums, level 0401, index bitmap, DECFILE11A.
            byte[] home = Block(1);
            // The first home checksum covers words 0–28 and sits at byte 58; the second covers
            // words 0–254 and sits at byte 510.
            Assert.Equal(Sum(home, 0, 29), Word(home, 58));
            Assert.Equal(Sum(home, 0, 255), Word(home, 510));
            Assert.Equal(0x0101, Word(home, 12));
            // Word 8 is the storage bitmap cluster factor, 1.
            Assert.Equal(1, Word(home, 8));
            Assert.Equal("DECFILE11A  ", Encoding.ASCII.GetString(home, 496, 12));
            // Word 0 is the index bitmap size in blocks, words 1–2 are its LBN (high word first),
            // and word 3 is the maximum file count.
            int ibsz = Word(home, 0);
            long iblb = (long)Word(home, 2) << 16 | Word(home, 4);
            Assert.True(ibsz > 0 && iblb > 1 && Word(home, 6) >= 16);

            // Header n follows the index bitmap; identification, map area and checksum.
            byte[] Header(int n) => Block(iblb + ibsz + n - 1);
            (long Lbn, int Count) Pointer(byte[] h, int i) { int p = h[1] * 2 + 10 + i * 4; return (h[p] << 16 | Word(h, p + 2), h[p + 1] + 1); }
            byte[] index = Header(1);
            Assert.Equal(Sum(index, 0, 255), Word(index, 510));
            // File number 1, sequence 1, structure level 0x0101.
            Assert.Equal((1, 1, 0x0101), (Word(index, 2), Word(index, 4), Word(index, 6)));
            // h[0] is the identification area's offset in words.
            int ident = index[0] * 2;
            Assert.Equal("INDEXF   SYS", Rad50(Word(index, ident)) + Rad50(Word(index, ident + 2)) + Rad50(Word(index, ident + 4)) + Rad50(Word(index, ident + 6)));
            // Map bytes 6 and 7 are the count field size 1 and the LBN field size 3, the four-byte
            // pointer form that Pointer reads.
            Assert.Equal((1, 3), (index[index[1] * 2 + 6], index[index[1] * 2 + 7]));
            // The index file begins at LBN 0, so it covers the boot and home blocks.
            Assert.Equal(0, Pointer(index, 0).Lbn);
            // The low five bits mark files 1–5 as in use.
            Assert.Equal(0x1F, Block(iblb)[0] & 0x1F);

            // MFD records: 000000.DIR is file (4,4); [200,200] has its UFD.
            byte[] mfd = Block(Pointer(Header(4), 0).Lbn);
            // Records with file number 0 are empty. The key is the three name words plus the type,
            // for example "000000.DIR".
            var records = Enumerable.Range(0, 32).Select(i => mfd.Skip(i * 16).Take(16).ToArray()).Where(x => Word(x, 0) != 0)
                .ToDictionary(x => Rad50(Word(x, 6)) + Rad50(Word(x, 8)) + Rad50(Word(x, 10)).Trim() + "." + Rad50(Word(x, 12)), x => x);
            // File number 4, sequence 4, and version 1 in word 7.
            Assert.Equal((4, 4, 1), (Word(records["000000.DIR"], 0), Word(records["000000.DIR"], 2), Word(records["000000.DIR"], 14)));
            byte[] ufdRecord = records["200200.DIR"];

            // The UFD lists BIG.BIN, whose 111 blocks one pointer maps.
            byte[] ufd = Block(Pointer(Header(Word(ufdRecord, 0)), 0).Lbn);
            byte[] big = Enumerable.Range(0, 32).Select(i => ufd.Skip(i * 16).Take(16).ToArray())
                .First(x => Rad50(Word(x, 6)) + Rad50(Word(x, 12)) == "BIGBIN");
            byte[] bigHeader = Header(Word(big, 0));
            Assert.Equal(Sum(bigHeader, 0, 255), Word(bigHeader, 510));
            // Map word 2 is the next extension header's file number; 0 means one header holds
            // BIG.BIN.
            Assert.Equal(0, Word(bigHeader, bigHeader[1] * 2 + 2));
            // Map byte 8 counts the retrieval words in use: 2 means one pointer, mapping 111
            // blocks, since 110*512 + 7 bytes round up.
            Assert.Equal((2, 111), (bigHeader[bigHeader[1] * 2 + 8], Pointer(bigHeader, 0).Count));

            // Storage bitmap: the control block gives the volume size; LBN 0 is in use, the block
            // before the bad block descriptor (the last block) is free.
            byte[] scb = Block(Pointer(Header(2), 0).Lbn);
            // Byte 3 is the number of bitmap blocks. Four bytes per block follow, then the
            // two-word volume size.
            int maps = scb[3];
            long size = (long)Word(scb, 4 + maps * 4) << 16 | Word(scb, 6 + maps * 4);
            Assert.Equal(20460, size);
            long bitmap = Pointer(Header(2), 0).Lbn + 1;
            // A set bit marks a free block: LBN 0 clear, size − 2 set, size − 1 clear.
            long last = size - 2;
            Assert.Equal(0, Block(bitmap)[0] & 1);
            // The bit for LBN b is in bitmap block b/4096, byte b%4096/8, bit b%8. 20458 gives
            // block 4, byte 509, bit 2.
            Assert.NotEqual(0, Block(bitmap + last / 4096)[last % 4096 / 8] & (1 << (int)(last % 8)));
            Assert.Equal(0, Block(bitmap + (last + 1) / 4096)[(last + 1) % 4096 / 8] & (1 << (int)((last + 1) % 8)));
        }

        // Walks a file's header chain by the published format (header n by its file number): segment
        // numbers 0, 1, ..., each pointer starting where the one before ends. Gives the headers
        // and the blocks mapped.
        internal static (int Headers, int Blocks) Chain(Func<int, byte[]> header, int fnum)
        {
            // headers counts segments, and next is where the next pointer must start: −1 before
            // the first pointer.
            int headers = 0, blocks = 0;
            long next = -1;
            for (byte[] h = header(fnum); ; h = header(Word(h, h[1] * 2 + 2)))
            {
                int map = h[1] * 2;
                Assert.Equal(Sum(h, 0, 255), Word(h, 510));
                // Map byte 0 is the segment number; it must equal the count of headers seen so
                // far.
                Assert.Equal(headers++, h[map]);
                // Map byte 8 is the number of words in use, two per pointer.
                for (int p = map + 10; p < map + 10 + h[map + 8] * 2; p += 4)
                {
                    long lbn = h[p] << 16 | Word(h, p + 2);
                    // Pointers must run on without gaps, also from one header into the next.
                    Assert.True(next < 0 || lbn == next);
                    next = lbn + h[p + 1] + 1;
                    blocks += h[p + 1] + 1;
                }
                // Map word 2 names the next header; zero ends the chain.
                if (Word(h, map + 2) == 0)
                    return (headers, blocks);
            }
        }

        // 26113 blocks need 103 pointers of 256 blocks: one more than a header holds.
        internal static readonly byte[] Huge = Bytes(102 * 256 * 512 + 1, 3);

        [Fact]
        public void LargeFileGoesOnInAnExtensionHeader()
        {
            using var r = new Run();
            r.Write("in/[1,1]/HUGE.BIN", Huge);
            // "-size 20M" makes the generic disk large enough for 26113 blocks.
            r.Exec("-size", "20M", "-pack", "in", "a.dsk", "disk", "ods1");
            r.Exec("-unpack", "a.dsk", "out", "disk", "ods1");

            // The listing shows used and allocated blocks.
            Assert.Contains("HUGE.BIN;1        26113./26113.", Logs(r));
            Assert.True(Huge.AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(r.Path("out"), "[1,1]", "HUGE.BIN"))));
            byte[] img = File.ReadAllBytes(r.Path("a.dsk"));
            // Reads the home block at byte 512: index bitmap size at 512 and its LBN at 514–516.
            // Header n is at (iblb + ibsz + n − 1)*512.
            byte[] Header(int n) => img.AsSpan((Word(img, 514) << 16 | Word(img, 516)) * 512 + (Word(img, 512) + n - 1) * 512, 512).ToArray();
            // Among headers 6–16, picks the one whose first name word is "HUG" and whose segment
            // number (byte 92) is 0, which is the primary header.
            int huge = Enumerable.Range(6, 11).First(n => Word(Header(n), 46) == Rad50("HUG") && Header(n)[92] == 0);
            // Two headers: 102 pointers in the first and one in the extension.
            Assert.Equal((2, 26113), Chain(Header, huge));
        }

        // A file header as the published format gives it: ident at word 027, map at word 056.
        private static byte[] MakeHeader(int fnum, string name, string type, int rtyp, int ratt, int rsiz, int eofBlock, int ffby, params (int Lbn, int Count)[] runs)
        {
            byte[] h = new byte[512];
            // Identification area at word 23 (byte 46), map area at word 46 (byte 92).
            h[0] = 23;
            h[1] = 46;
            PutWord(h, 2, fnum);
            // Reserved files 1–5 use their file number as the sequence number; all others use 1.
            PutWord(h, 4, fnum <= 5 ? fnum : 1);
            // Structure level 0x0101 at byte 6, owner UIC [1,1] at byte 8.
            PutWord(h, 6, 0x0101);
            PutWord(h, 8, 0x0101);
            // File attributes start at byte 14: record type, record attributes and record size.
            // The low words of the highest block and the end-of-file block follow at 20 and 24,
            // then the first free byte at 26.
            h[14] = (byte)rtyp;
            h[15] = (byte)ratt;
            PutWord(h, 16, rsiz);
            PutWord(h, 20, runs.Sum(x => x.Count));
            PutWord(h, 24, eofBlock);
            PutWord(h, 26, ffby);
            // The name is padded to nine characters, then written as three Radix-50 words.
            string n = (name + "         ").Substring(0, 9);
            for (int i = 0; i < 3; i++)
                PutWord(h, 46 + i * 2, Rad50(n.Substring(i * 3, 3)));
            PutWord(h, 52, Rad50(type));
            PutWord(h, 54, 1);
            // Creation date and time text at byte 71.
            Encoding.ASCII.GetBytes("05JAN83120000", 0, 13, h, 71);
            // Map: count size 1, LBN size 3, two words in use per pointer, at most 204 words (102
            // pointers).
            h[98] = 1;
            h[99] = 3;
            h[100] = (byte)(runs.Length * 2);
            h[101] = 204;
            for (int i = 0; i < runs.Length; i++)
            {
                // Byte 1 holds count − 1 and bytes 2–3 the low LBN word. The high byte stays 0, so
                // runs here lie below LBN 65536.
                h[102 + i * 4 + 1] = (byte)(runs[i].Count - 1);
                PutWord(h, 102 + i * 4 + 2, runs[i].Lbn);
            }
            // The checksum is written last, after every other field is set.
            PutWord(h, 510, Sum(h, 0, 255));
            return h;
        }

        private static byte[] DirRecord(int fnum, string name, string type)
        {
            byte[] d = new byte[16];
            PutWord(d, 0, fnum);
            // Same sequence rule as MakeHeader. The third name word stays zero, and the version is
            // 1.
            PutWord(d, 2, fnum <= 5 ? fnum : 1);
            PutWord(d, 6, Rad50(name.Substring(0, 3)));
            PutWord(d, 8, Rad50(name.Length > 3 ? name.Substring(3) : ""));
            PutWord(d, 12, Rad50(type));
            PutWord(d, 14, 1);
            return d;
        }

        // A 40-block volume laid out byte by byte: boot 0, home 1, index bitmap 2, headers 3..18,
        // storage bitmap 19-20, MFD 21, UFD [1,1] 22, and a variable-record text file at 23.
        private static byte[] SmallVolume()
        {
            byte[] img = new byte[40 * 512];
            byte[] home = new byte[512];
            // Index bitmap of one block at LBN 2, at most 16 files, cluster factor 1.
            PutWord(home, 0, 1);
            PutWord(home, 4, 2);
            PutWord(home, 6, 16);
            PutWord(home, 8, 1);
            PutWord(home, 12, 0x0101);
            Encoding.ASCII.GetBytes("SMALL", 0, 5, home, 14);
            // Word 15 is the volume owner, [1,1].
            PutWord(home, 30, 0x0101);
            PutWord(home, 58, Sum(home, 0, 29));
            Encoding.ASCII.GetBytes("DECFILE11A  ", 0, 12, home, 496);
            PutWord(home, 510, Sum(home, 0, 255));
            home.CopyTo(img, 512);
            // 0x7F marks files 1–7 as in use.
            img[2 * 512] = 0x7F;
            // INDEXF maps blocks 0–18 and BITMAP maps 19–20. The MFD's first free byte, 5*16,
            // covers five records. TEXT has record type 2 with attribute 2 and largest record 6.
            byte[][] headers =
            {
                MakeHeader(1, "INDEXF", "SYS", 1, 0, 512, 20, 0, (0, 19)),
                MakeHeader(2, "BITMAP", "SYS", 1, 0, 512, 3, 0, (19, 2)),
                MakeHeader(3, "BADBLK", "SYS", 1, 0, 512, 1, 0),
                MakeHeader(4, "000000", "DIR", 1, 0, 16, 1, 5 * 16, (21, 1)),
                MakeHeader(5, "CORIMG", "SYS", 1, 0, 512, 1, 0),
                MakeHeader(6, "001001", "DIR", 1, 0, 16, 1, 16, (22, 1)),
                MakeHeader(7, "TEXT", "TXT", 2, 2, 6, 1, 16, (23, 1)),
            };
            for (int i = 0; i < headers.Length; i++)
                headers[i].CopyTo(img, (3 + i) * 512);
            // The storage control block counts one bitmap block.
            img[19 * 512 + 3] = 1;
            // Bits 24–39 are set (free); blocks 0–23 stay in use.
            for (int b = 24; b < 40; b++)
                img[20 * 512 + b / 8] |= (byte)(1 << (b % 8));
            // CORIMG gets no MFD record, and 001001.DIR takes file number 6.
            string[] mfd = { "INDEXF.SYS", "BITMAP.SYS", "BADBLK.SYS", "000000.DIR", "001001.DIR" };
            for (int i = 0; i < mfd.Length; i++)
                DirRecord(i < 4 ? i + 1 : 6, mfd[i].Split('.')[0], mfd[i].Split('.')[1]).CopyTo(img, 21 * 512 + i * 16);
            DirRecord(7, "TEXT", "TXT").CopyTo(img, 22 * 512);
            // Variable records: count word, data, padded to even.
            byte[] text = { 5, 0, (byte)'H', (byte)'E', (byte)'L', (byte)'L', (byte)'O', 0, 6, 0, (byte)'W', (byte)'O', (byte)'R', (byte)'L', (byte)'D', (byte)'!' };
            text.CopyTo(img, 23 * 512);
            return img;
        }

        // A volume whose FRAG.BIN of n blocks is mapped one block per pointer, over headers 7, 8,
        // ...: boot 0, home 1, index bitmap 2, headers from 3, then the MFD, the UFD and the data.
        private static byte[] FragmentedVolume(int n)
        {
            // fragHeaders is n/102 rounded up: n = 2048 gives 21, so files = 27 and the MFD is at
            // block 30.
            int fragHeaders = (n + 101) / 102, files = 6 + fragHeaders, mfd = 3 + files;
            // Room for the MFD, the UFD, n data blocks and one more block.
            byte[] img = new byte[(mfd + 2 + n + 1) * 512];
            byte[] home = SmallVolume().AsSpan(512, 512).ToArray();
            // The maximum file count becomes files, so both home checksums are summed again after
            // it.
            PutWord(home, 6, files);
            PutWord(home, 58, Sum(home, 0, 29));
            PutWord(home, 510, Sum(home, 0, 255));
            home.CopyTo(img, 512);
            // Bit f marks file f + 1, so files 1 to files are marked in use.
            for (int f = 0; f < files; f++)
                img[1024 + f / 8] |= (byte)(1 << f % 8);
            var headers = new[]
            {
                MakeHeader(1, "INDEXF", "SYS", 1, 0, 512, mfd + 1, 0, (0, mfd)),
                MakeHeader(2, "BITMAP", "SYS", 1, 0, 512, 1, 0),
                MakeHeader(3, "BADBLK", "SYS", 1, 0, 512, 1, 0),
                MakeHeader(4, "000000", "DIR", 1, 0, 16, 1, 16, (mfd, 1)),
                MakeHeader(5, "CORIMG", "SYS", 1, 0, 512, 1, 0),
                MakeHeader(6, "001001", "DIR", 1, 0, 16, 1, 16, (mfd + 1, 1)),
            }.Concat(Enumerable.Range(0, fragHeaders).Select(k =>
            {
                // Header k maps up to 102 single-block pointers starting at mfd + 2 + k*102.
                byte[] h = MakeHeader(7 + k, "FRAG", "BIN", 1, 0, 512, n + 1, 0, Enumerable.Range(mfd + 2 + k * 102, Math.Min(102, n - k * 102)).Select(l => (l, 1)).ToArray());
                // Sets segment k, then the next header 8 + k with sequence 1, or zeros in the last
                // header. The checksum is redone because MakeHeader already summed the header.
                h[92] = (byte)k;
                PutWord(h, 94, k + 1 < fragHeaders ? 8 + k : 0);
                PutWord(h, 96, k + 1 < fragHeaders ? 1 : 0);
                PutWord(h, 510, Sum(h, 0, 255));
                return h;
            })).ToArray();
            for (int i = 0; i < headers.Length; i++)
                headers[i].CopyTo(img, (3 + i) * 512);
            // The MFD lists only the UFD.
            DirRecord(6, "001001", "DIR").CopyTo(img, mfd * 512);
            DirRecord(7, "FRAG", "BIN").CopyTo(img, (mfd + 1) * 512);
            Bytes(n * 512, 4).CopyTo(img, (mfd + 2) * 512);
            return img;
        }

        // Reading walks the pointers once: a file twice as large takes about twice as long.
        [Fact]
        public void ReadingTimeIsInStepWithTheSize()
        {
            using var r = new Run();
            var times = new[] { 2048, 4096 }.Select(n =>
            {
                r.Write(n + ".dsk", FragmentedVolume(n));
                var watch = System.Diagnostics.Stopwatch.StartNew();
                r.Exec("-unpack", n + ".dsk", "out" + n, "disk", "ods1");
                double seconds = watch.Elapsed.TotalSeconds;
                Assert.Equal(Bytes(n * 512, 4), File.ReadAllBytes(Path.Combine(r.Path("out" + n), "[1,1]", "FRAG.BIN")));
                return seconds;
            }).ToArray();
            // Doubling n should about double the time. The factor 3 leaves slack for timing noise,
            // while a cost growing with the square of the size would give about 4.
            Assert.True(times[1] < 3 * times[0], $"{times[0]} s, {times[1]} s");
        }

        [Fact]
        public void ReadsAVolumeLaidOutByTheFormat()
        {
            using var r = new Run();
            r.Write("small.dsk", SmallVolume());
            r.Exec("-unpack", "small.dsk", "out", "disk", "ods1");
            r.Exec("-directory", "small.dsk", "disk", "ods1");

            Assert.Equal("HELLO\r\nWORLD!\r\n", File.ReadAllText(Path.Combine(r.Path("out"), "[1,1]", "TEXT.TXT")));
            Assert.Contains("TEXT.TXT;1", Logs(r));
        }

        // Versions of one name: SmallVolume's TEXT.TXT becomes ;3, and file 8 at block 24 is TEXT.TXT;2.
        [Fact]
        public void VersionsOfOneNameAreKept()
        {
            using var r = new Run();
            byte[] img = SmallVolume();
            // Recomputes the checksum of the header at block lbn after its words change.
            void Fix(int lbn) => PutWord(img, lbn * 512 + 510, Sum(img, lbn * 512, 255));
            // Header 8 goes to block 3 + 7 = 10, with five data bytes at block 24.
            MakeHeader(8, "TEXT", "TXT", 1, 0, 512, 1, 5, (24, 1)).CopyTo(img, 10 * 512);
            // TEXT.TXT (header 7) becomes version 3 and the new file version 2.
            PutWord(img, 9 * 512 + 54, 3);
            PutWord(img, 10 * 512 + 54, 2);
            // Block 8 is header 6, the UFD: first free byte 32 means two records.
            PutWord(img, 8 * 512 + 26, 32);
            Fix(8); Fix(9); Fix(10);
            // 0xFF marks files 1–8 as in use.
            img[2 * 512] = 0xFF;
            DirRecord(8, "TEXT", "TXT").CopyTo(img, 22 * 512 + 16);
            PutWord(img, 22 * 512 + 14, 3);
            PutWord(img, 22 * 512 + 30, 2);
            Encoding.ASCII.GetBytes("TWO!!").CopyTo(img, 24 * 512);
            r.Write("v.dsk", img);
            r.Exec("-unpack", "v.dsk", "out", "disk", "ods1");
            r.Exec("-pack", "out", "p.dsk", "rx01", "ods1");
            r.Exec("-from", "v.dsk", "disk", "ods1", "-to", "v.tap", "tape", "bru1");
            // Squeeze runs after the copies are taken, and the loop then unpacks the squeezed
            // v.dsk as well.
            r.Exec("-squeeze", "v.dsk", "disk", "ods1");
            foreach (var (image, device, fs) in new[] { ("v.dsk", "disk", "ods1"), ("p.dsk", "rx01", "ods1"), ("v.tap", "tape", "bru1") })
            {
                r.Exec("-unpack", image, image + ".out", device, fs);
                Assert.Equal("HELLO\r\nWORLD!\r\n", File.ReadAllText(Path.Combine(r.Path(image + ".out"), "[1,1]", "TEXT.TXT")));
                // The older version comes out with the #1 suffix.
                Assert.Equal("TWO!!", File.ReadAllText(Path.Combine(r.Path(image + ".out"), "[1,1]", "TEXT.TXT#1")));
            }
        }

        // An extension header failing its checksum maps nothing: VBN 2 lies in its pointer.
        [Fact]
        public void ExtensionHeaderFailingItsChecksumMapsNothing()
        {
            // VBNtoLBN counts from 0 here: 0 gives 100 and 1 gives 101.
            var master = new ODS1FileHeader(new SmartArray<byte>(MakeHeader(7, "BIG", "BIN", 1, 0, 512, 3, 0, (100, 2))));
            byte[] bad = MakeHeader(8, "BIG", "BIN", 1, 0, 512, 3, 0, (200, 2));
            // The segment number is set after MakeHeader's checksum, so this header no longer sums
            // right.
            bad[92] = 1;
            master.AddExtensionHeader(new ODS1FileHeader(new SmartArray<byte>(bad)));
            Assert.Equal(101u, master.VBNtoLBN(1));
            Assert.Throws<ArgumentOutOfRangeException>(() => master.VBNtoLBN(2));
        }

        // A protection name not in the table is refused, not spilled into the next field.
        [Fact]
        public void UnknownProtectionNameIsRefused()
        {
            // Each group is four deny bits, System, Owner, Group, World from the low end. Empty
            // gives F, RWED gives 0, R gives E and RWE gives 8, so the result is 0x8E0F.
            Assert.Equal(0x8E0F, "[,RWED,R,RWE]".ProtectionEncode(FileProtection.Accesses));
            Assert.Throws<ArgumentException>(() => "[RWED,RWDE,R,R]".ProtectionEncode(FileProtection.Accesses));
        }

        [Theory]
        [InlineData("full")]
        [InlineData("duplicate")]
        [InlineData("notods1")]
        public void Refusals(string fault)
        {
            using var r = new Run();
            string expected;
            string output;
            if (fault == "full")
            {
                // 300 KiB of data into an rx01 pack.
                r.Write("in/HUGE.BIN", Bytes(300 * 1024, 1));
                output = r.Exec("-pack", "in", "a.dsk", "rx01", "ods1").Output;
                expected = "Disk full";
            }
            else if (fault == "duplicate")
            {
                r.Write("in/SAME.TXT", Bytes(10, 1));
                // A file given without a directory lands in [1,1], so both names meet there.
                r.Write("in/[1,1]/SAME.TXT", Bytes(20, 2));
                output = r.Exec("-pack", "in", "a.dsk", "rx01", "ods1").Output;
                expected = "Duplicate";
            }
            else
            {
                r.Write("in/A.TXT", Bytes(10, 1));
                // The image is packed with another file system, then read as ODS-1.
                r.Exec("-pack", "in", "a.dsk", "rx01", "rt11");
                output = r.Exec("-unpack", "a.dsk", "out", "rx01", "ods1").Output;
                expected = "No valid ODS-1 home block";
            }
            // The message may appear on the output or in the logs, so both are searched.
            Assert.Contains(expected, output + Logs(r));
        }
    }
}
