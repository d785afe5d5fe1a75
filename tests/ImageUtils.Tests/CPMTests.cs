using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Ru.RenleRen.Tests
{
    // CP/M volumes on the 8-inch CPM8 device, checked through the program and by the disk format.
    public class CPMTests
    {
        const int ImageSize = 77 * 26 * 128;
        // Logical record of a data track -> physical sector (1-based), skew 6.
        static readonly int[] Skew = { 1, 7, 13, 19, 25, 5, 11, 17, 23, 3, 9, 15, 21, 2, 8, 14, 20, 26, 6, 12, 18, 24, 4, 10, 16, 22 };

        // Byte offset in the image of record r of the data area (r = 0 is the first directory record).
        static int RecordOffset(int r) => ((2 + r / 26) * 26 + Skew[r % 26] - 1) * 128;

        static byte[] Record(byte[] img, int r) => img.AsSpan(RecordOffset(r), 128).ToArray();

        // Directory entry i (32 bytes), four to a record.
        static byte[] Entry(byte[] img, int i) => img.AsSpan(RecordOffset(i / 4) + i % 4 * 32, 32).ToArray();

        static void PutEntry(byte[] img, int i, byte[] entry) => entry.CopyTo(img, RecordOffset(i / 4) + i % 4 * 32);

        static byte[] Name(string name83) => Encoding.ASCII.GetBytes(name83);

        static byte[] Bytes(int count, int seed)
        {
            var data = new byte[count];
            new Random(seed).NextBytes(data);
            return data;
        }

        // The bytes CP/M gives back: whole 128-byte records, the last one padded with zeros.
        static byte[] Padded(byte[] data) => data.Concat(new byte[(128 - data.Length % 128) % 128]).ToArray();

        // Index of the directory entry with this name and extent number, or -1.
        static int FindEntry(byte[] img, string name83, int extent)
        {
            for (int i = 0; i < 64; i++)
            {
                var e = Entry(img, i);
                if (e[0] == 0 && e.AsSpan(1, 11).SequenceEqual(Name(name83)) && e[12] == extent)
                    return i;
            }
            return -1;
        }

        static readonly (string Name, byte[] Data)[] Sample =
        {
            ("EMPTY.TXT", new byte[0]),
            ("ONE.TXT", Bytes(1, 1)),
            ("R128.DAT", Bytes(128, 2)),
            ("R129.DAT", Bytes(129, 3)),
            ("BIG.BIN", Bytes(20000, 4)),
        };

        // Cold-boot record and the rest of the two system tracks, as meta files of a folder.
        static readonly byte[] Boot = Bytes(128, 6), Monitor = Bytes(51 * 128, 7);

        // Packs the sample files and system tracks into image "name" and returns the image's bytes.
        static byte[] PackSample(Run r, string name = "a.dsk")
        {
            foreach (var f in Sample)
                r.Write(Path.Combine("in", f.Name), f.Data);
            r.Write("in/@MetaFiles@/$BOOT.BLK", Boot);
            r.Write("in/@MetaFiles@/$MONITOR.SYS", Monitor);
            var res = r.Exec("-pack", "in", name, "CPM8", "CPM");
            Assert.True(res.Code == 0, res.Output);
            return File.ReadAllBytes(r.Path(name));
        }

        // Finds a file by name anywhere under dir.
        static string Find(string dir, string name) =>
            Directory.GetFiles(dir, "*", SearchOption.AllDirectories).FirstOrDefault(p => Path.GetFileName(p).Equals(name, StringComparison.OrdinalIgnoreCase));

        static void AssertSampleFiles(string dir)
        {
            foreach (var f in Sample)
            {
                var path = Find(dir, f.Name);
                Assert.True(path != null, f.Name + " missing in " + dir);
                Assert.Equal(Padded(f.Data), File.ReadAllBytes(path));
            }
        }

        [Fact]
        public void Pack_WritesDirectoryEntriesAndSkewedData()
        {
            using var r = new Run();
            var img = PackSample(r);
            Assert.Equal(ImageSize, img.Length);
            // The system tracks are not skewed.
            Assert.Equal(Boot.Concat(Monitor), img.Take(52 * 128));

            // 20000 bytes = 157 records: extent 0 holds 128 records in 16 blocks, extent 1 the other 29 in 4.
            int e0 = FindEntry(img, "BIG     BIN", 0), e1 = FindEntry(img, "BIG     BIN", 1);
            Assert.True(e0 >= 0 && e1 >= 0);
            var x0 = Entry(img, e0);
            var x1 = Entry(img, e1);
            Assert.Equal(new byte[] { 0, 0, 128 }, x0.AsSpan(13, 3).ToArray());
            Assert.Equal(new byte[] { 0, 0, 29 }, x1.AsSpan(13, 3).ToArray());
            Assert.All(x0.Skip(16), b => Assert.InRange(b, 2, 242));
            Assert.All(x1.Skip(16).Take(4), b => Assert.InRange(b, 2, 242));
            Assert.All(x1.Skip(20), b => Assert.Equal(0, b));
            // The file's records lie in its blocks in order, each through the skew.
            var big = Padded(Sample[4].Data);
            var blocks = x0.Skip(16).Concat(x1.Skip(16).Take(4)).ToArray();
            for (int rec = 0; rec < 157; rec++)
                Assert.Equal(big.AsSpan(rec * 128, 128).ToArray(), Record(img, blocks[rec / 8] * 8 + rec % 8));

            // An empty file has one entry with no records and no blocks.
            var empty = Entry(img, FindEntry(img, "EMPTY   TXT", 0));
            Assert.All(empty.Skip(12), b => Assert.Equal(0, b));
            var one = Entry(img, FindEntry(img, "ONE     TXT", 0));
            Assert.Equal(1, one[15]);
            Assert.Equal(Padded(Sample[1].Data), Record(img, one[16] * 8));

            // Six entries are used (the big file has two); every other entry is free, all 0xE5.
            Assert.Equal(58, Enumerable.Range(0, 64).Count(i => Entry(img, i).All(b => b == 0xE5)));
            Assert.Equal(6, Enumerable.Range(0, 64).Count(i => Entry(img, i)[0] == 0));
        }

        [Fact]
        public void Directory_ListsFilesAndTotals()
        {
            using var r = new Run();
            PackSample(r);
            var res = r.Exec("-directory", "a.dsk", "CPM8", "CPM");
            Assert.True(res.Code == 0, res.Output);
            var text = File.ReadAllText(r.Path("a.dsk.Dir.MyLog.txt"));
            Assert.Contains("BIG     .BIN   157", text);
            Assert.Contains("R129    .DAT     2", text);
            Assert.Contains("EMPTY   .TXT     0", text);
            // 1 + 1 + 1 + 20 blocks of 1 KB used, 241 - 23 free; the last file is listed once.
            Assert.Contains(" 5 files, 23 blocks", text);
            Assert.Contains(" 218 Free blocks", text);
            var lines = text.Split('\n').Select(l => l.TrimEnd()).ToArray();
            Assert.Equal(lines.Count(l => l.StartsWith("R129    .DAT")), lines.Count(l => l.StartsWith("BIG     .BIN")));
        }

        [Fact]
        public void Unpack_GivesFilesAndSystemArea_RepackIsEqual()
        {
            using var r = new Run();
            var img = PackSample(r);
            var res = r.Exec("-unpack", "a.dsk", "out", "CPM8", "CPM");
            Assert.True(res.Code == 0, res.Output);
            AssertSampleFiles(r.Path("out"));
            // The boot record and the rest of the two system tracks come out as meta files.
            Assert.Equal(Boot, File.ReadAllBytes(r.Path("out/@MetaFiles@/$BOOT.BLK")));
            Assert.Equal(Monitor, File.ReadAllBytes(r.Path("out/@MetaFiles@/$MONITOR.SYS")));

            res = r.Exec("-pack", "out", "b.dsk", "CPM8", "CPM");
            Assert.True(res.Code == 0, res.Output);
            Assert.Equal(img, File.ReadAllBytes(r.Path("b.dsk")));
        }

        [Fact]
        public void Squeeze_KeepsTheVolume()
        {
            using var r = new Run();
            var img = PackSample(r);
            var res = r.Exec("-squeeze", "a.dsk", "CPM8", "CPM");
            Assert.True(res.Code == 0, res.Output);
            Assert.Equal(img, File.ReadAllBytes(r.Path("a.dsk")));
        }

        // Images shorter than the disk, cut as other tools write them: the volume keeps the format's size.
        [Fact]
        public void ShortImage_IsTheWholeDisk()
        {
            using var r = new Run();
            var img = PackSample(r);
            // Cut after the directory's track: blocks past it read as missing.
            File.WriteAllBytes(r.Path("t.dsk"), img.Take(78 * 128).ToArray());
            var res = r.Exec("-directory", "t.dsk", "CPM8", "CPM");
            Assert.True(res.Code == 0, res.Output);
            Assert.Contains(" 218 Free blocks", File.ReadAllText(r.Path("t.dsk.Dir.MyLog.txt")));
            res = r.Exec("-unpack", "t.dsk", "out", "CPM8", "CPM");
            Assert.True(res.Code == 0, res.Output);
            Assert.Contains("BIG.BIN,truncated", File.ReadAllText(r.Path("out/@MetaFiles@/$META.INF")));
            // Cut inside a track past the files: squeeze writes the whole image.
            File.WriteAllBytes(r.Path("s.dsk"), img.Take(325 * 128).ToArray());
            res = r.Exec("-squeeze", "s.dsk", "CPM8", "CPM");
            Assert.True(res.Code == 0, res.Output);
            Assert.Equal(img, File.ReadAllBytes(r.Path("s.dsk")));
        }

        [Fact]
        public void FromTo_BetweenCpmRt11AndFolder()
        {
            using var r = new Run();
            var img = PackSample(r);
            var res = r.Exec("-from", "a.dsk", "CPM8", "CPM", "-to", "rt.dsk", "RX01", "RT11");
            Assert.True(res.Code == 0, res.Output);
            res = r.Exec("-from", "rt.dsk", "RX01", "RT11", "-to", "c.dsk", "CPM8", "CPM");
            Assert.True(res.Code == 0, res.Output);
            res = r.Exec("-from", "c.dsk", "CPM8", "CPM", "-to", "folder", "Path", "winfs");
            Assert.True(res.Code == 0, res.Output);
            // RT-11 keeps 512-byte blocks, so only the start of each file is compared.
            foreach (var f in Sample)
            {
                var back = File.ReadAllBytes(Find(r.Path("folder"), f.Name));
                Assert.Equal(f.Data, back.Take(f.Data.Length).ToArray());
            }
            // CP/M to CP/M keeps the system area and the files.
            res = r.Exec("-from", "a.dsk", "CPM8", "CPM", "-to", "d.dsk", "CPM8", "CPM");
            Assert.True(res.Code == 0, res.Output);
            Assert.Equal(img, File.ReadAllBytes(r.Path("d.dsk")));
            // CP/M files have no date; ODS-1 gives them the time of writing, not 01-JAN-2001.
            res = r.Exec("-from", "a.dsk", "CPM8", "CPM", "-to", "o.dsk", "RX50", "ODS1");
            Assert.True(res.Code == 0, res.Output);
            Assert.DoesNotContain("2001", File.ReadAllText(r.Path("o.dsk.FromFsToFs.MyLog.txt")));
        }

        // An image made by hand: extent 1 comes before extent 0, and the name and type carry
        // attribute bits (f1' and t1' read-only).
        [Fact]
        public void Unpack_ReadsAttributeBitsAndExtentsInExtentOrder()
        {
            using var r = new Run();
            var img = Enumerable.Repeat((byte)0xE5, ImageSize).ToArray();
            var data = Bytes(129 * 128, 5);
            var e1 = new byte[32];
            Name("SOME    COM").CopyTo(e1, 1);
            e1[12] = 1; e1[15] = 1; e1[16] = 40;
            var e0 = new byte[32];
            Name("SOME    COM").CopyTo(e0, 1);
            e0[1] |= 0x80; e0[9] |= 0x80;
            e0[15] = 128;
            for (int i = 0; i < 16; i++)
                e0[16 + i] = (byte)(10 + i);
            PutEntry(img, 0, e1);
            PutEntry(img, 1, e0);
            for (int rec = 0; rec < 129; rec++)
            {
                int blk = rec < 128 ? 10 + rec / 8 : 40;
                data.AsSpan(rec * 128, 128).CopyTo(img.AsSpan(RecordOffset(blk * 8 + rec % 8)));
            }
            File.WriteAllBytes(r.Path("h.dsk"), img);

            var res = r.Exec("-unpack", "h.dsk", "out", "CPM8", "CPM");
            Assert.True(res.Code == 0, res.Output);
            var path = Find(r.Path("out"), "SOME.COM");
            Assert.True(path != null, string.Join(", ", Directory.GetFiles(r.Path("out"), "*", SearchOption.AllDirectories)));
            Assert.Equal(data, File.ReadAllBytes(path));
        }

        // A type holding '/' is made host-safe, and the files after it are unpacked too.
        [Fact]
        public void Unpack_MakesATypeWithSlashHostSafe()
        {
            using var r = new Run();
            var img = PackSample(r);
            int i = FindEntry(img, "EMPTY   TXT", 0);
            var e = Entry(img, i);
            Name("B/N").CopyTo(e, 9);
            PutEntry(img, i, e);
            File.WriteAllBytes(r.Path("s.dsk"), img);
            var res = r.Exec("-unpack", "s.dsk", "out", "CPM8", "CPM");
            Assert.True(res.Code == 0, res.Output);
            Assert.True(File.Exists(r.Path("out/EMPTY.B_N")));
            foreach (var f in Sample.Skip(1))
                Assert.Equal(Padded(f.Data), File.ReadAllBytes(Find(r.Path("out"), f.Name)));
        }

        [Theory]
        [InlineData("disk")]
        [InlineData("directory")]
        [InlineData("empty")]
        [InlineData("duplicate")]
        public void Pack_RefusesWhatDoesNotFit(string what)
        {
            using var r = new Run();
            int kept;
            if (what == "disk")
            {
                // 3 x 98 blocks of 1 KB, 241 free.
                for (int i = 0; i < 3; i++)
                    r.Write($"in/F{i}.BIN", Bytes(100000, i));
                kept = 2;
            }
            else if (what == "directory" || what == "empty")
            {
                // With "empty" the last file is empty: it still needs an entry.
                for (int i = 0; i < 65; i++)
                    r.Write($"in/F{i:D2}.TXT", what == "empty" && i == 64 ? new byte[0] : new byte[] { (byte)i });
                kept = 64;
            }
            else
            {
                r.Write("in/SAME.TXT", Bytes(10, 1));
                r.Write("in/same.txt", Bytes(10, 2));
                kept = 1;
            }
            var res = r.Exec("-pack", "in", "a.dsk", "CPM8", "CPM");
            Assert.True(res.Code == 0, res.Output);
            Assert.Contains(what == "duplicate" ? "Duplicate filename" : what == "empty" ? "Directory full" : "Disk full", File.ReadAllText(r.Path("!Log.txt")));
            var img = File.ReadAllBytes(r.Path("a.dsk"));
            Assert.Equal(kept, Enumerable.Range(0, 64).Select(i => Entry(img, i)).Count(e => e[0] == 0 && e[12] == 0));
        }
    }
}
