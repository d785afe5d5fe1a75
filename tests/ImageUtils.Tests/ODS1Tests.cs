using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Ru.RenleRen.Tests
{
    // Files-11 ODS-1 volumes: the jobs through the program, and the images read by the format facts.
    public class ODS1Tests
    {
        private static byte[] Bytes(int count, int seed) => Enumerable.Range(0, count).Select(i => (byte)(i * 7 + seed)).ToArray();

        private static ushort Word(byte[] b, int offset) => (ushort)(b[offset] | b[offset + 1] << 8);

        private static void PutWord(byte[] b, int offset, int value) { b[offset] = (byte)value; b[offset + 1] = (byte)(value >> 8); }

        private static ushort Sum(byte[] b, int offset, int words)
        {
            int sum = 0;
            for (int i = 0; i < words; i++)
                sum += Word(b, offset + i * 2);
            return (ushort)sum;
        }

        private const string R50 = " ABCDEFGHIJKLMNOPQRSTUVWXYZ$.%0123456789";

        private static ushort Rad50(string s)
        {
            s = (s + "   ").Substring(0, 3);
            return (ushort)((R50.IndexOf(s[0]) * 40 + R50.IndexOf(s[1])) * 40 + R50.IndexOf(s[2]));
        }

        private static string Rad50(ushort w) => "" + R50[w / 1600] + R50[w / 40 % 40] + R50[w % 40];

        // The files of the pack jobs: root files land in [1,1].
        private static readonly (string Path, int Length)[] PackFiles =
        {
            ("EMPTY.DAT", 0), ("ONE.BIN", 1), ("[1,1]/BLOCK.BIN", 512), ("[1,1]/BLOCKPLUS.BIN", 513),
            ("[200,200]/BIG.BIN", 110 * 512 + 7), ("[200,200]/NOTE.TXT", 100),
        };

        private static void MakeFolder(Run r, string folder)
        {
            for (int i = 0; i < PackFiles.Length; i++)
                r.Write(folder + "/" + PackFiles[i].Path, Bytes(PackFiles[i].Length, i));
        }

        private static string Unpacked(string path) => path.Contains('/') ? path : "[1,1]/" + path;

        // Relative path and bytes of every file under a folder but the meta files, in name order.
        private static string[] Tree(string folder) =>
            Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => !f.Contains("@MetaFiles@"))
                .Select(f => Path.GetRelativePath(folder, f) + ":" + Convert.ToBase64String(File.ReadAllBytes(f)))
                .OrderBy(x => x, StringComparer.Ordinal).ToArray();

        private static string Logs(Run r) =>
            string.Join("\n", Directory.GetFiles(r.Dir, "*.txt").Select(File.ReadAllText));

        [Theory]
        [InlineData("rx01")]
        [InlineData("rx02")]
        [InlineData("rl02")]
        public void PackListUnpackAndPackAgain(string device)
        {
            using var r = new Run();
            MakeFolder(r, "in");
            r.Exec("-pack", "in", "a.dsk", device, "ods1");
            r.Exec("-directory", "a.dsk", device, "ods1");
            r.Exec("-unpack", "a.dsk", "out1", device, "ods1");
            r.Exec("-pack", "out1", "b.dsk", device, "ods1");
            r.Exec("-unpack", "b.dsk", "out2", device, "ods1");

            string listing = Logs(r);
            Assert.Contains("Directory [200,200]", listing);
            Assert.Contains("BLOCKPLUS.BIN;1", listing);
            for (int i = 0; i < PackFiles.Length; i++)
                Assert.Equal(Bytes(PackFiles[i].Length, i), File.ReadAllBytes(Path.Combine(r.Path("out1"), Unpacked(PackFiles[i].Path))));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(r.Path("out1"), "@MetaFiles@")));
            Assert.True(File.Exists(Path.Combine(r.Path("out1"), "[1,1]", "BLOCK.BIN.Header")));
            Assert.Equal(Tree(r.Path("out1")), Tree(r.Path("out2")));
        }

        [Fact]
        public void SqueezeKeepsTheFiles()
        {
            using var r = new Run();
            MakeFolder(r, "in");
            r.Exec("-pack", "in", "a.dsk", "rx02", "ods1");
            r.Exec("-unpack", "a.dsk", "before", "rx02", "ods1");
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
            r.Write("in/@MetaFiles@/$BOOT.BLK", Bytes(128, 3));
            r.Exec("-pack", "in", "a.dsk", "rx01", "ods1");
            r.Exec("-unpack", "a.dsk", "out", "rx01", "ods1");

            Assert.True(File.Exists(Path.Combine(r.Path("out"), "[1,1]", "A.TXT")));
        }

        // Reads the RL02 image a pack made by the format facts alone (block n at byte n*512).
        [Fact]
        public void PackedVolumeFollowsTheFormat()
        {
            using var r = new Run();
            MakeFolder(r, "in");
            r.Exec("-pack", "in", "a.dsk", "rl02", "ods1");
            byte[] img = File.ReadAllBytes(r.Path("a.dsk"));
            byte[] Block(long lbn) => img.Skip((int)(lbn * 512)).Take(512).ToArray();

            // Home block: both checksums, level 0401, index bitmap, DECFILE11A.
            byte[] home = Block(1);
            Assert.Equal(Sum(home, 0, 29), Word(home, 58));
            Assert.Equal(Sum(home, 0, 255), Word(home, 510));
            Assert.Equal(0x0101, Word(home, 12));
            Assert.Equal(1, Word(home, 8));
            Assert.Equal("DECFILE11A  ", Encoding.ASCII.GetString(home, 496, 12));
            int ibsz = Word(home, 0);
            long iblb = (long)Word(home, 2) << 16 | Word(home, 4);
            Assert.True(ibsz > 0 && iblb > 1 && Word(home, 6) >= 16);

            // Header n follows the index bitmap; identification, map area and checksum.
            byte[] Header(int n) => Block(iblb + ibsz + n - 1);
            (long Lbn, int Count) Pointer(byte[] h, int i) { int p = h[1] * 2 + 10 + i * 4; return (h[p] << 16 | Word(h, p + 2), h[p + 1] + 1); }
            byte[] index = Header(1);
            Assert.Equal(Sum(index, 0, 255), Word(index, 510));
            Assert.Equal((1, 1, 0x0101), (Word(index, 2), Word(index, 4), Word(index, 6)));
            int ident = index[0] * 2;
            Assert.Equal("INDEXF   SYS", Rad50(Word(index, ident)) + Rad50(Word(index, ident + 2)) + Rad50(Word(index, ident + 4)) + Rad50(Word(index, ident + 6)));
            Assert.Equal((1, 3), (index[index[1] * 2 + 6], index[index[1] * 2 + 7]));
            Assert.Equal(0, Pointer(index, 0).Lbn);
            Assert.Equal(0x1F, Block(iblb)[0] & 0x1F);

            // MFD records: 000000.DIR is file (4,4); [200,200] has its UFD.
            byte[] mfd = Block(Pointer(Header(4), 0).Lbn);
            var records = Enumerable.Range(0, 32).Select(i => mfd.Skip(i * 16).Take(16).ToArray()).Where(x => Word(x, 0) != 0)
                .ToDictionary(x => Rad50(Word(x, 6)) + Rad50(Word(x, 8)) + Rad50(Word(x, 10)).Trim() + "." + Rad50(Word(x, 12)), x => x);
            Assert.Equal((4, 4, 1), (Word(records["000000.DIR"], 0), Word(records["000000.DIR"], 2), Word(records["000000.DIR"], 14)));
            byte[] ufdRecord = records["200200.DIR"];

            // The UFD lists BIG.BIN, whose header needs an extension header.
            byte[] ufd = Block(Pointer(Header(Word(ufdRecord, 0)), 0).Lbn);
            byte[] big = Enumerable.Range(0, 32).Select(i => ufd.Skip(i * 16).Take(16).ToArray())
                .First(x => Rad50(Word(x, 6)) + Rad50(Word(x, 12)) == "BIGBIN");
            byte[] bigHeader = Header(Word(big, 0));
            Assert.Equal(Sum(bigHeader, 0, 255), Word(bigHeader, 510));
            int ext = Word(bigHeader, bigHeader[1] * 2 + 2);
            Assert.NotEqual(0, ext);
            Assert.Equal(1, Header(ext)[Header(ext)[1] * 2]);
            Assert.Equal(111, bigHeader[bigHeader[1] * 2 + 8] / 2 + Header(ext)[Header(ext)[1] * 2 + 8] / 2);

            // Storage bitmap: the control block gives the volume size; LBN 0 is in use, the block
            // before the bad block descriptor (the last block) is free.
            byte[] scb = Block(Pointer(Header(2), 0).Lbn);
            int maps = scb[3];
            long size = (long)Word(scb, 4 + maps * 4) << 16 | Word(scb, 6 + maps * 4);
            Assert.Equal(20460, size);
            long bitmap = Pointer(Header(2), 0).Lbn + 1;
            long last = size - 2;
            Assert.Equal(0, Block(bitmap)[0] & 1);
            Assert.NotEqual(0, Block(bitmap + last / 4096)[last % 4096 / 8] & (1 << (int)(last % 8)));
            Assert.Equal(0, Block(bitmap + (last + 1) / 4096)[(last + 1) % 4096 / 8] & (1 << (int)((last + 1) % 8)));
        }

        // A file header as the format facts give it: ident at word 027, map at word 056.
        private static byte[] MakeHeader(int fnum, string name, string type, int rtyp, int ratt, int rsiz, int eofBlock, int ffby, params (int Lbn, int Count)[] runs)
        {
            byte[] h = new byte[512];
            h[0] = 23;
            h[1] = 46;
            PutWord(h, 2, fnum);
            PutWord(h, 4, fnum <= 5 ? fnum : 1);
            PutWord(h, 6, 0x0101);
            PutWord(h, 8, 0x0101);
            h[14] = (byte)rtyp;
            h[15] = (byte)ratt;
            PutWord(h, 16, rsiz);
            PutWord(h, 20, runs.Sum(x => x.Count));
            PutWord(h, 24, eofBlock);
            PutWord(h, 26, ffby);
            string n = (name + "         ").Substring(0, 9);
            for (int i = 0; i < 3; i++)
                PutWord(h, 46 + i * 2, Rad50(n.Substring(i * 3, 3)));
            PutWord(h, 52, Rad50(type));
            PutWord(h, 54, 1);
            Encoding.ASCII.GetBytes("05JAN83120000", 0, 13, h, 71);
            h[98] = 1;
            h[99] = 3;
            h[100] = (byte)(runs.Length * 2);
            h[101] = 204;
            for (int i = 0; i < runs.Length; i++)
            {
                h[102 + i * 4 + 1] = (byte)(runs[i].Count - 1);
                PutWord(h, 102 + i * 4 + 2, runs[i].Lbn);
            }
            PutWord(h, 510, Sum(h, 0, 255));
            return h;
        }

        private static byte[] DirRecord(int fnum, string name, string type)
        {
            byte[] d = new byte[16];
            PutWord(d, 0, fnum);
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
            PutWord(home, 0, 1);
            PutWord(home, 4, 2);
            PutWord(home, 6, 16);
            PutWord(home, 8, 1);
            PutWord(home, 12, 0x0101);
            Encoding.ASCII.GetBytes("SMALL", 0, 5, home, 14);
            PutWord(home, 30, 0x0101);
            PutWord(home, 58, Sum(home, 0, 29));
            Encoding.ASCII.GetBytes("DECFILE11A  ", 0, 12, home, 496);
            PutWord(home, 510, Sum(home, 0, 255));
            home.CopyTo(img, 512);
            img[2 * 512] = 0x7F;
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
            img[19 * 512 + 3] = 1;
            for (int b = 24; b < 40; b++)
                img[20 * 512 + b / 8] |= (byte)(1 << (b % 8));
            string[] mfd = { "INDEXF.SYS", "BITMAP.SYS", "BADBLK.SYS", "000000.DIR", "001001.DIR" };
            for (int i = 0; i < mfd.Length; i++)
                DirRecord(i < 4 ? i + 1 : 6, mfd[i].Split('.')[0], mfd[i].Split('.')[1]).CopyTo(img, 21 * 512 + i * 16);
            DirRecord(7, "TEXT", "TXT").CopyTo(img, 22 * 512);
            // Variable records: count word, data, padded to even.
            byte[] text = { 5, 0, (byte)'H', (byte)'E', (byte)'L', (byte)'L', (byte)'O', 0, 6, 0, (byte)'W', (byte)'O', (byte)'R', (byte)'L', (byte)'D', (byte)'!' };
            text.CopyTo(img, 23 * 512);
            return img;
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

        [Theory]
        [InlineData("full")]
        [InlineData("duplicate")]
        [InlineData("notods1")]
        public void Refusals(string fault)
        {
            using var r = new Run();
            string expected;
            string output = string.Empty;
            if (fault == "full")
            {
                r.Write("in/HUGE.BIN", Bytes(300 * 1024, 1));
                output = r.Exec("-pack", "in", "a.dsk", "rx01", "ods1").Output;
                expected = "Disk full";
            }
            else if (fault == "duplicate")
            {
                r.Write("in/SAME.TXT", Bytes(10, 1));
                r.Write("in/[1,1]/SAME.TXT", Bytes(20, 2));
                output = r.Exec("-pack", "in", "a.dsk", "rx01", "ods1").Output;
                expected = "Duplicate";
            }
            else
            {
                r.Write("in/A.TXT", Bytes(10, 1));
                r.Exec("-pack", "in", "a.dsk", "rx01", "rt11");
                output = r.Exec("-unpack", "a.dsk", "out", "rx01", "ods1").Output;
                expected = "No valid ODS-1 home block";
            }
            Assert.Contains(expected, output + Logs(r));
        }
    }
}
