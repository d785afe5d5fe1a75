using System;
using System.IO;
using System.Linq;
using Ru.RenleRen.DEC.OS.PDP11.DOS11;
using Ru.RenleRen.Types;
using Xunit;

namespace Ru.RenleRen.Tests
{
    // Writing DOS-11 and XXDP volumes through the program: -pack, -directory, -unpack, -squeeze, -from/-to, -size,
    // the on-disk structures read by the published format, and the refusals.
    public class DOS11Tests
    {
        // Bytes that differ from file to file; sizes in whole linked blocks (510 data bytes) read back equal.
        static byte[] Data(int size, int seed)
        {
            var rnd = new Random(seed);
            var data = new byte[size];
            rnd.NextBytes(data);
            return data;
        }

        static ushort Word(byte[] img, int blk, int word) => (ushort)(img[blk * 512 + word * 2] | img[blk * 512 + word * 2 + 1] << 8);

        // Radix-50: three characters per word, first most significant.
        static ushort Rad50(string s)
        {
            const string set = " ABCDEFGHIJKLMNOPQRSTUVWXYZ$.%0123456789";
            s = s.PadRight(3);
            return (ushort)((set.IndexOf(s[0]) * 40 + set.IndexOf(s[1])) * 40 + set.IndexOf(s[2]));
        }

        static readonly (string Name, int Size)[] Files = { ("HELLO.TXT", 510), ("PROG.BIN", 5 * 510), ("DATA.DAT", 21 * 510) };

        static void WriteFiles(Run r, string dir)
        {
            for (int i = 0; i < Files.Length; i++)
                r.Write(Path.Combine(dir, Files[i].Name), Data(Files[i].Size, i));
        }

        // Finds the UFD entry (9 words after the link word, 28 per block) of NAME.EXT in a list of UFD blocks.
        static int FindEntry(byte[] img, int ufdBlock, string name, string ext, out int entryWord)
        {
            for (int e = 0; e < 28; e++)
            {
                int w = 1 + e * 9;
                if (Word(img, ufdBlock, w) == Rad50(name.PadRight(6).Substring(0, 3)) && Word(img, ufdBlock, w + 1) == Rad50(name.PadRight(6).Substring(3, 3))
                    && Word(img, ufdBlock, w + 2) == Rad50(ext))
                {
                    entryWord = w;
                    return e;
                }
            }
            entryWord = -1;
            return -1;
        }

        // Pack, directory, unpack: the files come back equal, and packing the unpacked folder gives an equal image.
        [Theory]
        [InlineData("TU58", "dos11")]
        [InlineData("TU58", "xxdp")]
        [InlineData("RX01", "xxdp")]
        [InlineData("RX02", "dos11")]
        [InlineData("TU56", "dos11")]
        [InlineData("TU56", "xxdp")]
        [InlineData("RL02", "xxdp")]
        [InlineData("RL02", "dos11")]
        public void PackDirectoryUnpackRepack(string device, string fs)
        {
            using var r = new Run();
            WriteFiles(r, "src");
            var pack = r.Exec("-pack", "src", "a.dsk", device, fs);
            Assert.True(pack.Code == 0, pack.Output);

            var dir = r.Exec("-directory", "a.dsk", device, fs);
            Assert.True(dir.Code == 0, dir.Output);
            var listing = File.ReadAllText(Directory.GetFiles(r.Dir, "*.Dir*").First());
            foreach (var f in Files)
                Assert.Contains(Path.GetFileNameWithoutExtension(f.Name), listing);

            var unpack = r.Exec("-unpack", "a.dsk", "out", device, fs);
            Assert.True(unpack.Code == 0, unpack.Output);
            foreach (var (name, size) in Files)
            {
                var found = Directory.GetFiles(r.Path("out"), name, SearchOption.AllDirectories);
                Assert.Single(found);
                Assert.Equal(Data(size, Array.FindIndex(Files, f => f.Name == name)), File.ReadAllBytes(found[0]));
            }

            var repack = r.Exec("-pack", "out", "b.dsk", device, fs);
            Assert.True(repack.Code == 0, repack.Output);
            Assert.Equal(File.ReadAllBytes(r.Path("a.dsk")), File.ReadAllBytes(r.Path("b.dsk")));
        }

        // Everything the program wrote: console and log files.
        static string AllOutput(Run r, (int Code, string Output) res) =>
            res.Output + string.Concat(Directory.GetFiles(r.Dir, "*.txt").Select(File.ReadAllText));

        // The structures of a packed TU58 DOS-11 volume read by the published format: MFD1 at block 1 (link, interleave,
        // bitmap blocks), MFD2 at block 2 (UIC [1,1] = 0401, first UFD block, 9 words per entry), a UFD entry with
        // the link chain of its linked file, and the bitmap block.
        [Fact]
        public void PackedStructuresFollowTheFormat()
        {
            using var r = new Run();
            WriteFiles(r, "src");
            var pack = r.Exec("-pack", "src", "a.dsk", "TU58", "dos11");
            Assert.True(pack.Code == 0, pack.Output);
            var img = File.ReadAllBytes(r.Path("a.dsk"));

            Assert.Equal(new ushort[] { 2, 1, 19, 19, 20, 21, 22, 0 }, Enumerable.Range(0, 8).Select(w => Word(img, 1, w)));
            Assert.Equal(new ushort[] { 0, 0x101, 3, 9, 0 }, Enumerable.Range(0, 5).Select(w => Word(img, 2, w)));
            Assert.Equal(4, Word(img, 3, 0));

            Assert.True(FindEntry(img, 3, "PROG", "BIN", out int e) >= 0);
            Assert.Equal(0, Word(img, 3, e + 3) & 0x8000);
            Assert.Equal(5, Word(img, 3, e + 6));
            var data = Data(5 * 510, 1);
            int blk = Word(img, 3, e + 5);
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal(data.Skip(i * 510).Take(510), img.Skip(blk * 512 + 2).Take(510));
                int next = Word(img, blk, 0);
                if (i == 4)
                {
                    Assert.Equal(0, next);
                    Assert.Equal(blk, Word(img, 3, e + 7));
                }
                blk = next;
            }

            Assert.Equal(new ushort[] { 20, 1, 60, 19 }, Enumerable.Range(0, 4).Select(w => Word(img, 19, w)));
            int first = Word(img, 3, e + 5);
            Assert.NotEqual(0, Word(img, 19, 4 + first / 16) & (1 << first % 16));
            Assert.Equal(1, Word(img, 19, 4) & 1);
            Assert.Equal(0, Word(img, 19, 4 + 500 / 16));
        }

        // The archive header's time is two words of 15 bits, high word first: 1:02:03 is 223380
        // ticks of 1/60 s, words 6 and 26772.
        [Fact]
        public void ArchiveHeaderTimeTakesBothWords()
        {
            var bytes = new byte[32];
            bytes[2] = 6;
            bytes[4] = 26772 & 0xFF;
            bytes[5] = 26772 >> 8;
            var time = new CILHeader(new SmartArray<byte>(bytes)).Time.Time;
            Assert.Equal((1u, 2u, 3u), (time.Hour, time.Minute, time.Second));
        }

        // On TU56 a linked file takes every 5th block forward, then runs back from the tape's end in reverse blocks
        // (negative numbers, link in the last word, data words reversed); it reads back equal.
        [Fact]
        public void TU56LinkedFileUsesInterleaveAndReverseBlocks()
        {
            using var r = new Run();
            var data = Data(300 * 510, 7);
            r.Write("src/BIG.DAT", data);
            var pack = r.Exec("-pack", "src", "a.dsk", "TU56", "dos11");
            Assert.True(pack.Code == 0, pack.Output);
            var img = File.ReadAllBytes(r.Path("a.dsk"));

            Assert.True(FindEntry(img, 66, "BIG", "DAT", out int e) >= 0);
            int blk = Word(img, 66, e + 5);
            Assert.Equal(blk + 5, Word(img, blk, 0));
            int reverse = 0;
            for (int i = 0; i < 300; i++)
            {
                bool rev = blk > 0x8000;
                int b = rev ? 0x10000 - blk : blk;
                var part = data.Skip(i * 510).Take(510).ToArray();
                if (rev)
                {
                    reverse++;
                    for (int k = 0; k < 255; k++)
                        Assert.Equal(part[2 * k] | part[2 * k + 1] << 8, Word(img, b, 254 - k));
                }
                blk = Word(img, b, rev ? 255 : 0);
            }
            Assert.Equal(0, blk);
            Assert.True(reverse > 0);

            var unpack = r.Exec("-unpack", "a.dsk", "out", "TU56", "dos11");
            Assert.True(unpack.Code == 0, unpack.Output);
            Assert.Equal(data, File.ReadAllBytes(Directory.GetFiles(r.Path("out"), "BIG.DAT", SearchOption.AllDirectories).Single()));
        }

        // A contiguous file (date bit 15, consecutive blocks, no link words) put by hand at block 100: -squeeze moves
        // it next to the other files and keeps it contiguous and equal.
        [Fact]
        public void SqueezeKeepsContiguousFile()
        {
            using var r = new Run();
            WriteFiles(r, "src");
            Assert.Equal(0, r.Exec("-pack", "src", "a.dsk", "TU58", "dos11").Code);
            var img = File.ReadAllBytes(r.Path("a.dsk"));
            var cont = Data(4 * 512, 9);
            int w = 1 + 3 * 9;
            ushort[] entry = { Rad50("CON"), Rad50("T"), Rad50("SAV"), 0x8000 | 15074, 0, 100, 4, 103, 0 };
            for (int i = 0; i < 9; i++)
                BitConverter.GetBytes(entry[i]).CopyTo(img, 3 * 512 + (w + i) * 2);
            cont.CopyTo(img, 100 * 512);
            img[19 * 512 + (4 + 100 / 16) * 2] |= 0xF0;
            File.WriteAllBytes(r.Path("a.dsk"), img);

            var squeeze = r.Exec("-squeeze", "a.dsk", "TU58", "dos11");
            Assert.True(squeeze.Code == 0, squeeze.Output);
            img = File.ReadAllBytes(r.Path("a.dsk"));
            Assert.True(FindEntry(img, 3, "CONT", "SAV", out int e) >= 0);
            int start = Word(img, 3, e + 5);
            Assert.True(start < 100);
            Assert.Equal(new int[] { 0x8000 | 15074, 4, start + 3 }, new int[] { Word(img, 3, e + 3), Word(img, 3, e + 6), Word(img, 3, e + 7) });
            Assert.Equal(cont, img.Skip(start * 512).Take(4 * 512));

            Assert.Equal(0, r.Exec("-unpack", "a.dsk", "out", "TU58", "dos11").Code);
            Assert.Equal(cont, File.ReadAllBytes(Directory.GetFiles(r.Path("out"), "CONT.SAV", SearchOption.AllDirectories).Single()));
        }

        // Refusals: a file larger than the volume (RK05: whose MFD2 and bitmap end it), two host names giving one name.
        [Theory]
        [InlineData("TU58", "full", 1)]
        [InlineData("RK035", "full", 1)]
        [InlineData("TU58", "duplicate", 2)]
        public void Refusals(string device, string kind, int count)
        {
            using var r = new Run();
            r.Write("src/KEEP.TXT", Data(510, 1));
            for (int i = 0; i < count; i++)
                r.Write(kind == "duplicate" ? (i == 0 ? "src/dup.txt" : "src/DUP.TXT") : $"src/F{i}.DAT", Data(kind == "full" ? (device == "RK035" ? 4726 : 600) * 510 : 100, i));
            var pack = r.Exec("-pack", "src", "a.dsk", device, "dos11");
            Assert.Contains(kind == "full" ? "Disk full" : "Duplicate filename", AllOutput(r, pack));
            r.Exec("-directory", "a.dsk", device, "dos11");
            var listing = File.ReadAllText(Directory.GetFiles(r.Dir, "*.Dir*").First());
            Assert.Contains("KEEP", listing);
            Assert.Equal(kind == "duplicate" ? 1 : 0, System.Text.RegularExpressions.Regex.Matches(listing, @"(?im)^(DUP|F0) *\.(TXT|DAT)").Count);
        }

        // TU58 (461 free blocks, 16 preallocated UFD blocks of 448 entries): [1,1] goes on in a linked block from the
        // free space; the one file that then no longer fits, or whose new UIC's UFD block does not, is refused alone.
        [Theory]
        [InlineData("xxdp", 12, 449, 17, 449)]
        [InlineData("dos11", 460, 0, 16, 1)]
        public void FullUFDGoesOnInFreeBlocks(string fs, int bigBlocks, int small, int ufdBlocks, int entries)
        {
            using var r = new Run();
            r.Write("src/BIG.DAT", Data(bigBlocks * 510, 1));
            for (int i = 0; i < small; i++)
                r.Write($"src/F{i}.DAT", Data(100, i));
            if (small == 0)
                r.Write("src/[2,1]/A.DAT", Data(100, 2));
            var pack = r.Exec("-pack", "src", "a.dsk", "TU58", fs);
            Assert.True(pack.Code == 0, pack.Output);
            Assert.Contains(small == 0 ? "Disk full, file \"[2,1]A.DAT\"" : "Disk full, file \"F", AllOutput(r, pack));
            var img = File.ReadAllBytes(r.Path("a.dsk"));
            Assert.Equal(0, Word(img, 2, 5));
            int blocks = 0, found = 0;
            for (int blk = Word(img, 2, 2); blk != 0; blk = Word(img, blk, 0), blocks++)
                found += Enumerable.Range(0, 28).Count(e => Word(img, blk, 1 + e * 9) != 0);
            Assert.Equal((ufdBlocks, entries), (blocks, found));
        }

        // A top-level file and 63 [2,n] folders on TU58: the MFD2 block holds 63 UIC groups, so one [2,n] is refused
        // with "Directory full" naming it; the groups end before word 253 and UFD [1,1] (block 3) keeps its one entry.
        [Fact]
        public void TooManyUICsRefusedAtPut()
        {
            using var r = new Run();
            r.Write("src/TOP.TXT", Data(100, 0));
            for (int n = 1; n <= 63; n++)
                r.Write($"src/[2,{Convert.ToString(n, 8)}]/F.DAT", Data(100, n));
            var pack = r.Exec("-pack", "src", "a.dsk", "TU58", "dos11");
            Assert.True(pack.Code == 0, pack.Output);
            var m = System.Text.RegularExpressions.Regex.Match(AllOutput(r, pack), @"Directory full.*UIC \[2,([0-7]+)\]");
            Assert.True(m.Success);
            var img = File.ReadAllBytes(r.Path("a.dsk"));
            var uics = Enumerable.Range(0, 64).Select(g => (int)Word(img, 2, 1 + g * 4)).ToArray();
            Assert.Equal(63, uics.Count(u => u != 0));
            Assert.DoesNotContain(0x200 | Convert.ToInt32(m.Groups[1].Value, 8), uics);
            Assert.Equal((4, 1), ((int)Word(img, 3, 0), Enumerable.Range(0, 28).Count(e => Word(img, 3, 1 + e * 9) != 0)));
        }

        // Free blocks and the volume size are the volume's (RX01: 494 of the image's 500 blocks, RL01: 10200 of 10220):
        // the XXDP listing, the block usage and word 7 of the one-block MFD of RL01.
        [Theory]
        [InlineData("RX01", 454, 494, "FREE BLOCKS: 0")]
        [InlineData("RL01", 1, 10200, "FREE BLOCKS: 9999")]
        public void FreeBlocksCountTheVolume(string device, int blocks, int volume, string free)
        {
            using var r = new Run();
            r.Write("src/BIG.BIN", Data(blocks * 510, 3));
            Assert.Equal(0, r.Exec("-pack", "src", "a.dsk", device, "xxdp").Code);
            Assert.Equal(0, r.Exec("-directory", "a.dsk", device, "xxdp").Code);
            var listing = File.ReadAllText(Directory.GetFiles(r.Dir, "*.Dir*").First());
            Assert.Contains(free, listing);
            Assert.Contains($"Free: {volume} - ", listing);
            if (device == "RL01")
                Assert.Equal(volume, Word(File.ReadAllBytes(r.Path("a.dsk")), 1, 7));
        }

        // XXDP with a boot block and a monitor: the boot block goes to block 0, the monitor to its first block (TU58:
        // 23); both come back from -unpack (the monitor as its whole area), and the unpacked folder packs equal.
        [Fact]
        public void XXDPBootBlockAndMonitor()
        {
            using var r = new Run();
            WriteFiles(r, "src");
            var boot = Data(512, 20);
            var monitor = Data(16 * 512, 21);
            r.Write("src/@MetaFiles@/$BOOT.BLK", boot);
            r.Write("src/@MetaFiles@/$MONITOR.SYS", monitor);
            var pack = r.Exec("-pack", "src", "a.dsk", "TU58", "xxdp");
            Assert.True(pack.Code == 0, pack.Output);
            var img = File.ReadAllBytes(r.Path("a.dsk"));
            Assert.Equal(boot, img.Take(512));
            Assert.Equal(monitor, img.Skip(23 * 512).Take(monitor.Length));

            Assert.Equal(0, r.Exec("-unpack", "a.dsk", "out", "TU58", "xxdp").Code);
            Assert.Equal(boot, File.ReadAllBytes(r.Path("out/@MetaFiles@/$BOOT.BLK")));
            Assert.Equal(monitor, File.ReadAllBytes(r.Path("out/@MetaFiles@/$MONITOR.SYS")).Take(monitor.Length));
            Assert.Equal(0, r.Exec("-pack", "out", "b.dsk", "TU58", "xxdp").Code);
            Assert.Equal(img, File.ReadAllBytes(r.Path("b.dsk")));
        }

        // -from/-to: DOS-11 to XXDP to RT-11 to a DOS-11 magtape to DOS-11 (sized for the TU58) to a folder. The files
        // arrive whole (padded to the blocks of the formats on the way).
        [Fact]
        public void FromToThroughXXDPRT11AndMagtape()
        {
            using var r = new Run();
            WriteFiles(r, "src");
            Assert.Equal(0, r.Exec("-pack", "src", "d.dsk", "TU58", "dos11").Code);
            string[][] steps =
            {
                new[] { "-from", "d.dsk", "TU58", "dos11", "-to", "x.dsk", "TU58", "xxdp" },
                new[] { "-from", "x.dsk", "TU58", "xxdp", "-to", "r.dsk", "TU58", "rt11" },
                new[] { "-from", "r.dsk", "TU58", "rt11", "-to", "t.tap", "Tape", "dos11" },
                new[] { "-size", "256K", "-from", "t.tap", "Tape", "dos11", "-to", "e.dsk", "TU58", "dos11" },
                new[] { "-from", "e.dsk", "TU58", "dos11", "-to", "out", "Path", "winfs" },
            };
            foreach (var step in steps)
            {
                var res = r.Exec(step);
                Assert.True(res.Code == 0, string.Join(" ", step) + "\n" + res.Output);
            }
            for (int i = 0; i < Files.Length; i++)
            {
                var got = File.ReadAllBytes(Directory.GetFiles(r.Path("out"), Files[i].Name, SearchOption.AllDirectories).Single());
                Assert.Equal(Data(Files[i].Size, i), got.Take(Files[i].Size));
                Assert.All(got.Skip(Files[i].Size), b => Assert.Equal(0, b));
            }
        }

        // -size makes a TU58 image larger than 512 blocks; an XXDP volume without a boot block uses all of it.
        [Fact]
        public void SizeAbove512BlocksOnTU58()
        {
            using var r = new Run();
            var data = Data(530 * 510, 30);
            r.Write("src/BIG.BIN", data);
            var pack = r.Exec("-size", "300K", "-pack", "src", "a.dsk", "TU58", "xxdp");
            Assert.True(pack.Code == 0, pack.Output);
            Assert.Equal(600 * 512, new FileInfo(r.Path("a.dsk")).Length);
            Assert.Equal(0, r.Exec("-unpack", "a.dsk", "out", "TU58", "xxdp").Code);
            Assert.Equal(data, File.ReadAllBytes(Directory.GetFiles(r.Path("out"), "BIG.BIN", SearchOption.AllDirectories).Single()));
        }

        // A linked file of more than 1024 blocks reads back whole.
        [Fact]
        public void LongLinkedFileReadsBackWhole()
        {
            using var r = new Run();
            var data = Data(1100 * 510, 31);
            r.Write("src/BIG.BIN", data);
            Assert.Equal(0, r.Exec("-pack", "src", "a.dsk", "RL02", "dos11").Code);
            Assert.Equal(0, r.Exec("-unpack", "a.dsk", "out", "RL02", "dos11").Code);
            Assert.Equal(data, File.ReadAllBytes(Directory.GetFiles(r.Path("out"), "BIG.BIN", SearchOption.AllDirectories).Single()));
        }
    }
}
