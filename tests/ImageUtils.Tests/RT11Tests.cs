/*
 * Tests that pack, list, squeeze, convert and unpack RT-11 volumes through `Run`. The written
 * images are checked by reading the home block and the directory segments with the helpers here.
 * `Put` writes host files with a fixed date so the directory dates can be checked. `Entries` walks
 * the segment chain and gives back each entry's status, name, length, date and start block,
 * counting start blocks from each segment header. Several tests change an image between runs so
 * the program meets a state it did not write itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Ru.RenleRen.Tests
{
    // RT-11 volumes through the program (paths relative to Run.Dir: a leading "/" starts an option).
    // The images are read here by the published format, not by the program.
    public class RT11Tests
    {
        /// <summary>
        /// Every host file gets this timestamp unless it is given another, so listings show
        /// 15-MAR-1985 and directory date words are predictable.
        /// </summary>
        static readonly DateTime Mar85 = new DateTime(1985, 3, 15, 12, 0, 0);

        /// <summary>
        /// Sets the host write time after writing because the packed date comes from that
        /// timestamp; returns the full path so callers can change attributes.
        /// </summary>
        static string Put(Run r, string name, byte[] data, DateTime? date = null)
        {
            var path = r.Write(name, data);
            File.SetLastWriteTime(path, date ?? Mar85);
            return path;
        }

        /// <summary>
        /// Byte i is i*7+seed cut to a byte, so different seeds give different data.
        /// </summary>
        static byte[] Pattern(int n, int seed) => Enumerable.Range(0, n).Select(i => (byte)(i * 7 + seed)).ToArray();

        /// <summary>
        /// Pads to the next 512-byte boundary: 513 bytes gain 511, 512 gain 0 and an empty array
        /// stays empty, because of the outer % 512.
        /// </summary>
        static byte[] Padded(byte[] data) => data.Concat(new byte[(512 - data.Length % 512) % 512]).ToArray();

        // Sample files: empty, 1, 512 and 513 bytes, text, binary, a name longer than 6.3.
        static readonly (string Host, string RT11, byte[] Data)[] Set =
        {
            ("EMPTY.DAT", "EMPTY.DAT", new byte[0]),
            ("ONE.BIN", "ONE.BIN", new byte[] { 0x5A }),
            ("FULL.BIN", "FULL.BIN", Pattern(512, 1)),
            ("OVER.BIN", "OVER.BIN", Pattern(513, 2)),
            ("README.TXT", "README.TXT", Encoding.ASCII.GetBytes("RT-11 text file\r\nsecond line\r\n")),
            ("LONGFILENAME.DATA", "LONGFI.DAT", Pattern(1500, 3)),
        };

        static void WriteSet(Run r, string dir)
        {
            foreach (var f in Set)
                Put(r, dir + "/" + f.Host, f.Data);
        }

        // What the program logged: the listings and messages go to the log files next to the images.
        static string Logs(Run r) => string.Concat(Directory.GetFiles(r.Dir, "*.txt").Select(File.ReadAllText));

        /// <summary>
        /// Little-endian 16-bit word at byte off of 512-byte block blk.
        /// </summary>
        static ushort W(byte[] img, long blk, long off) => (ushort)(img[blk * 512 + off] | img[blk * 512 + off + 1] << 8);

        static ushort R50(string s)
        {
            // Radix-50 character set: index 0 is space, so padded names end in zero digits.
            const string cs = " ABCDEFGHIJKLMNOPQRSTUVWXYZ$.%0123456789";
            s = s.PadRight(3);
            // Three base-40 digits, e.g. "ABC" = (1*40+2)*40+3 = 1683.
            return (ushort)((cs.IndexOf(s[0]) * 40 + cs.IndexOf(s[1])) * 40 + cs.IndexOf(s[2]));
        }

        /// <summary>
        /// Seg is the segment the entry sits in. Start is worked out from the segment's first file
        /// block and the lengths before it, since entries hold no start block.
        /// </summary>
        record Entry(int Seg, ushort Status, string Name, ushort[] Words, ushort Length, ushort Date, long Start);

        // Walks the segment chain from block 6 and gives every entry up to each end-of-segment mark.
        static List<Entry> Entries(byte[] img)
        {
            var list = new List<Entry>();
            const string cs = " ABCDEFGHIJKLMNOPQRSTUVWXYZ$.%0123456789";
            // Word w holds digits w/1600, w/40%40 and w%40; values from 40^3 = 64000 up cannot be
            // decoded and show as "???".
            string Dec(ushort w) => w >= 64000 ? "???" : "" + cs[w / 1600] + cs[w / 40 % 40] + cs[w % 40];
            // Segment n lives at block 6+2(n-1); word 1 of its header links to the next segment,
            // and 0 ends the chain.
            for (int seg = 1; seg != 0; seg = W(img, 6 + 2 * (seg - 1), 2))
            {
                // Header word 4 (byte 8) is the first data block of this segment's files.
                long b = 6 + 2 * (seg - 1), start = W(img, b, 8);
                // Entries start after the 5-word header and step 14 bytes. The fixed step holds
                // because the extra-bytes word is asserted 0 elsewhere. Status bit 0x800 ends the
                // segment.
                for (int off = 10; (W(img, b, off) & 0x800) == 0; off += 14)
                {
                    var words = new[] { W(img, b, off + 2), W(img, b, off + 4), W(img, b, off + 6) };
                    // The two name words join into up to six characters, and the third is the
                    // type; length is word 4, date word 6.
                    var e = new Entry(seg, W(img, b, off), (Dec(words[0]) + Dec(words[1])).Trim() + "." + Dec(words[2]).Trim(), words, W(img, b, off + 8), W(img, b, off + 12), start);
                    list.Add(e);
                    // Each entry's length, empty areas included, moves the next entry's start
                    // forward.
                    start += e.Length;
                }
            }
            return list;
        }

        [Theory]
        [InlineData("RX01")]
        [InlineData("RX02")]
        [InlineData("TU58")]
        [InlineData("RL02")]
        [InlineData("OSA0")]
        [InlineData("OSA1")]
        [InlineData("Apple0")]
        [InlineData("Apple1")]
        public void PackListUnpackRepack(string device)
        {
            using var r = new Run();
            WriteSet(r, "in");
            r.Exec("-pack", "in", "v.dsk", device, "rt11");

            r.Exec("-directory", "v.dsk", device, "rt11");
            var dir = File.ReadAllText(r.Path("v.dsk.Dir.MyLog.txt"));
            // Lengths round up to blocks: 0→0, 1→1, 512→1, 513→2, 1500→3.
            foreach (var f in Set)
                Assert.Matches(f.RT11.Replace(".", @"\s*\.") + @"\s+" + (f.Data.Length + 511) / 512 + @"\s+15-MAR-1985", dir);
            // The block total is 0+1+1+2+1+3 = 8.
            Assert.Contains(" 6 Files, 8 Blocks", dir);

            r.Exec("-unpack", "v.dsk", "out", device, "rt11");
            foreach (var f in Set)
                Assert.Equal(Padded(f.Data), File.ReadAllBytes(r.Path("out/" + f.RT11)));
            Assert.NotEmpty(Directory.GetFiles(r.Path("out/@MetaFiles@")));

            r.Exec("-pack", "out", "again.dsk", device, "rt11");
            // Repacking the unpacked folder, metafiles included, must rebuild the original image
            // exactly.
            Assert.Equal(File.ReadAllBytes(r.Path("v.dsk")), File.ReadAllBytes(r.Path("again.dsk")));
        }

        [Fact]
        public void VolumeLayoutByTheFormatFacts()
        {
            using var r = new Run();
            var text = Pattern(1000, 5);
            Put(r, "in/ABCDEF.TXT", text);
            Put(r, "in/NEW.DAT", Pattern(10, 1), new DateTime(2004, 1, 1));
            Put(r, "in/OLD.DAT", Pattern(600, 1), new DateTime(1970, 3, 15));
            Put(r, "in/LATE.DAT", Pattern(20, 1), new DateTime(2105, 6, 1));
            File.SetAttributes(Put(r, "in/LOCKED.SYS", Pattern(3, 9)), FileAttributes.ReadOnly);
            r.Exec("-pack", "in", "v.dsk", "TU58", "rt11");
            var img = File.ReadAllBytes(r.Path("v.dsk"));
            Assert.Equal(512 * 512, img.Length);

            // Home block: checksum of the 255 words before it, first directory block, "V3A".
            ushort sum = 0;
            // Sums words 0..254 of block 1 with 16-bit wrap-around, matching the word stored at
            // byte 510.
            for (int i = 0; i < 510; i += 2)
                sum += W(img, 1, i);
            Assert.Equal(sum, W(img, 1, 510));
            Assert.Equal(6, W(img, 1, 468));
            Assert.Equal(0x8EA9, W(img, 1, 470));
            Assert.Equal("DECRT11A    ", Encoding.ASCII.GetString(img, 512 + 496, 12));

            // Segment 1: 1 segment, no next one, highest 1, no extra bytes, files from block 8.
            Assert.Equal(new ushort[] { 1, 0, 1, 0, 8 }, Enumerable.Range(0, 5).Select(i => W(img, 6, 2 * i)));

            var d = Entries(img);
            // Five files plus one empty area.
            Assert.Equal(6, d.Count);
            Assert.Equal(8, d[0].Start);
            var abc = d.Single(e => e.Name == "ABCDEF.TXT");
            Assert.Equal(new[] { R50("ABC"), R50("DEF"), R50("TXT") }, abc.Words);
            Assert.Equal(0x400, abc.Status);
            Assert.Equal(2, abc.Length);
            // 06755 octal = 3<<10 | 15<<5 | 13: month 3, day 15, year 1972+13 = 1985, as `Mar85`
            // gives.
            Assert.Equal(Convert.ToUInt16("06755", 8), abc.Date);
            Assert.Equal(Padded(text), img.Skip((int)abc.Start * 512).Take(1024));
            // 042040 octal = 1<<14 | 1<<10 | 1<<5 | 0: the age field adds 32 years, giving 1 Jan
            // 2004.
            Assert.Equal(Convert.ToUInt16("042040", 8), d.Single(e => e.Name == "NEW.DAT").Date);
            Assert.Equal(Convert.ToUInt16("06740", 8), d.Single(e => e.Name == "OLD.DAT").Date);   // 1970 clamped to 1972
            // Age 3 adds 96 years and year 31 reaches 1972+96+31 = 2099.
            Assert.Equal((3 << 14) | (6 << 10) | (1 << 5) | 31, d.Single(e => e.Name == "LATE.DAT").Date); // 2105 clamped to 2099
            // The read-only host file gets the 0x8000 bit on top of the 0x400 file status.
            Assert.Equal(0x8400, d.Single(e => e.Name == "LOCKED.SYS").Status);

            // One empty entry over the rest of the volume.
            Assert.Equal(0x200, d[5].Status);
            // A TU58 volume has 512 blocks, and the empty area runs to its end.
            Assert.Equal(512, d[5].Start + d[5].Length);
        }

        [Fact]
        public void SegmentChainOnALargerVolume()
        {
            using var r = new Run();
            for (int i = 0; i < 80; i++)
                Put(r, $"in/F{i:D3}.DAT", Pattern(100, i));
            r.Exec("-pack", "in", "v.dsk", "RK035", "rt11");
            var img = File.ReadAllBytes(r.Path("v.dsk"));

            // 16 segments: files from block 6+32; the second segment goes on where the first ends.
            Assert.Equal(new ushort[] { 16, 2, 2, 0, 38 }, Enumerable.Range(0, 5).Select(i => W(img, 6, 2 * i)));
            var d = Entries(img);
            // 80 files need a second segment, plus one empty area at the end.
            Assert.Equal(81, d.Count);
            var second = d.Where(e => e.Seg == 2).ToList();
            Assert.Equal(new ushort[] { 16, 0 }, new[] { W(img, 8, 0), W(img, 8, 2) });
            Assert.Equal(second[0].Start, W(img, 8, 8));
            // Each 100-byte file takes one block, so segment 2 starts one block per segment-1
            // entry after block 38.
            Assert.Equal(38 + d.Count(e => e.Seg == 1), second[0].Start);
            // The last area ends at the RK035 volume size of 4800 blocks.
            Assert.Equal(4800, d[^1].Start + d[^1].Length);
        }

        [Fact]
        public void SqueezeClosesAnEmptyArea()
        {
            using var r = new Run();
            Put(r, "in/A.DAT", Pattern(1024, 1));
            Put(r, "in/B.DAT", Pattern(1536, 2));
            Put(r, "in/C.DAT", Pattern(512, 3));
            r.Exec("-pack", "in", "v.dsk", "TU58", "rt11");
            var img = File.ReadAllBytes(r.Path("v.dsk"));
            // Delete the second file as RT-11 does: its entry becomes an empty area.
            var before = Entries(img);
            Assert.Equal(4, before.Count);
            // The second entry follows the 10-byte header and the 14-byte first entry.
            int deleted = 10 + 14;
            img[6 * 512 + deleted] = 0;
            // The status word becomes 0x0200 (low byte 0, high byte 2), marking an empty area
            // while keeping its length.
            img[6 * 512 + deleted + 1] = 0x02;
            File.WriteAllBytes(r.Path("v.dsk"), img);

            r.Exec("-squeeze", "v.dsk", "TU58", "rt11");
            var after = File.ReadAllBytes(r.Path("v.dsk"));
            var d = Entries(after);
            // After squeezing, C moves down next to A and a single empty area follows.
            Assert.Equal(new[] { before[0].Name, before[2].Name, "." }, d.Select(e => e.Status == 0x200 ? "." : e.Name));
            Assert.Equal(before[0].Start + before[0].Length, d[1].Start);
            // C's blocks are compared with their place before the squeeze.
            Assert.Equal(img.Skip((int)before[2].Start * 512).Take(before[2].Length * 512), after.Skip((int)d[1].Start * 512).Take(d[1].Length * 512));
            // 512 blocks minus 8 for the home area and directory leave 504. A takes 2 and C 1, so
            // the empty area is 501 blocks.
            Assert.Equal(504 - before[0].Length - before[2].Length, d[2].Length);
        }

        [Fact]
        public void SqueezeKeepsTheSegmentsAndHomeBlockOfTheVolume()
        {
            using var r = new Run();
            for (int i = 0; i < 100; i++)
                Put(r, $"in/F{i:D3}.DAT", Pattern(10, i));
            // A 512-block volume of 31 segments, squeezed as a TU58 (whose row gives 1), with names of its own.
            r.Exec("-size", "256K", "-pack", "in", "v.dsk", "Disk", "rt11");
            var img = File.ReadAllBytes(r.Path("v.dsk"));
            const string names = "MYVOL       OWNER       DECRT11X    ";
            // Bytes 472..507 of the home block hold three 12-character fields: volume id, owner
            // and system id.
            Encoding.ASCII.GetBytes(names).CopyTo(img, 512 + 472);
            File.WriteAllBytes(r.Path("v.dsk"), img);
            r.Exec("-squeeze", "v.dsk", "TU58", "rt11");
            var after = File.ReadAllBytes(r.Path("v.dsk"));
            Assert.Equal(101, Entries(after).Count);
            // The squeeze must keep the 31 segments from the image, not the count from the TU58
            // row.
            Assert.Equal(31, W(after, 6, 0));
            Assert.Equal(names, Encoding.ASCII.GetString(after, 512 + 472, 36));
        }

        [Theory]
        [InlineData("TU60", "caps11")]
        [InlineData("Tape", "dos11")]
        [InlineData("Path", "winfs")]
        public void ToOtherFileSystemsAndBack(string device, string fs)
        {
            using var r = new Run();
            WriteSet(r, "in");
            r.Exec("-pack", "in", "v.dsk", "TU58", "rt11");
            r.Exec("-from", "v.dsk", "TU58", "rt11", "-to", "other", device, fs);
            // Without -size the target of -from/-to takes the size of the source file.
            r.Exec("-size", "256K", "-from", "other", device, fs, "-to", "back.dsk", "TU58", "rt11");
            var img = File.ReadAllBytes(r.Path("back.dsk"));
            var d = Entries(img);
            foreach (var f in Set)
            {
                var e = d.Single(x => x.Name == f.RT11);
                Assert.Equal(Padded(f.Data), img.Skip((int)e.Start * 512).Take(e.Length * 512));
                // The date survives the trip through the other file system.
                Assert.Equal(Convert.ToUInt16("06755", 8), e.Date);
            }
        }

        [Fact]
        public void SizeEnlargesATU58Volume()
        {
            using var r = new Run();
            // 600 blocks do not fit a standard 512-block TU58, so the pack only works at the
            // larger size.
            Put(r, "in/BIG.DAT", Pattern(600 * 512, 4));
            r.Exec("-size", "1M", "-pack", "in", "v.dsk", "TU58", "rt11");
            var img = File.ReadAllBytes(r.Path("v.dsk"));
            // 1M is 2048 blocks of 512 bytes.
            Assert.Equal(2048 * 512, img.Length);
            var d = Entries(img);
            Assert.Equal(600, d[0].Length);
            // The file takes blocks from 8 on, and the empty area after it ends at block 2048.
            Assert.Equal(2048, d[1].Start + d[1].Length);
        }

        [Fact]
        public void RX01VolumeHasTheBlocksOfTheDeviceRow()
        {
            using var r = new Run();
            // 486 blocks plus the 8 before the data fill all 494 blocks exactly; the 487-block
            // file in "over" is one too many.
            var data = Pattern(486 * 512, 6);
            Put(r, "in/BIG.DAT", data);
            Put(r, "over/BIG.DAT", Pattern(487 * 512, 6));
            r.Exec("-pack", "in", "v.dsk", "RX01", "rt11");
            r.Exec("-pack", "over", "w.dsk", "RX01", "rt11");
            Assert.Contains("Disk full", Logs(r));
            // A block is 4 logical sectors; sector L lies on track L/26+1, 2:1 interleave, skew 6.
            var phys = File.ReadAllBytes(r.Path("v.dsk"));
            var img = Enumerable.Range(0, 494 * 4).SelectMany(l =>
            {
                // Physical track t+1 (track 0 is skipped); sector position (2s, +1 for s≥13) mod
                // 26, shifted by 6 per track. E.g. l=13 gives t=0, s=13 → 27 mod 26 = 1, so it
                // lands in track 1's second 128-byte sector.
                int t = l / 26, s = l % 26, o = ((t + 1) * 26 + ((2 * s + (s >= 13 ? 1 : 0)) % 26 + 6 * t) % 26) * 128;
                return phys[o..(o + 128)];
            }).ToArray();
            var d = Entries(img);
            Assert.Equal(new long[] { 8, 486, 494 }, new[] { d[0].Start, d[0].Length, d[1].Start + d[1].Length });
            // Undoing the interleave must give back the data exactly in blocks 8..493.
            Assert.Equal(data, img.Skip(8 * 512).Take(486 * 512));
        }

        [Fact]
        public void HelpExampleUnpacksFromTheDefaultDevice()
        {
            using var r = new Run();
            WriteSet(r, "in");
            r.Exec("-pack", "in", "image.dsk", "RL02", "rt11");
            // No device argument is given here, so the default device has to read the RL02 image.
            r.Exec("-unpack", "image.dsk", "ImageUnpacked", "rt11");
            foreach (var f in Set)
                Assert.Equal(Padded(f.Data), File.ReadAllBytes(r.Path("ImageUnpacked/" + f.RT11)));
        }

        [Theory]
        [InlineData("full volume", "Disk full")]
        [InlineData("full directory", "Directory full")]
        [InlineData("duplicate", "Duplicate filename")]
        [InlineData("radix-50 duplicate", "Duplicate filename A%B.TXT")]
        [InlineData("sub-folder", "RT11FileSystem does not support directories")]
        public void PackRefusals(string what, string message)
        {
            using var r = new Run();
            Put(r, "in/FIRST.DAT", Pattern(100, 1));
            if (what == "full volume")
                Put(r, "in/HUGE.DAT", Pattern(600 * 512, 2));
            if (what == "full directory")
                for (int i = 0; i < 70; i++)
                    Put(r, $"in/F{i:D2}.DAT", new byte[0]);
            if (what == "duplicate")
            {
                Put(r, "in/LONGNAME1.DAT", Pattern(100, 2));
                // Both names truncate to the same six characters, LONGNA.DAT.
                Put(r, "in/LONGNAME2.DAT", Pattern(100, 3));
            }
            if (what == "radix-50 duplicate")
            {
                Put(r, "in/a-b.txt", Pattern(100, 2));
                // The message reports the clashing name as A%B.TXT, the name both host files share
                // once encoded.
                Put(r, "in/a_b.txt", Pattern(100, 3));
            }
            if (what == "sub-folder")
                Put(r, "in/SUB/INNER.DAT", Pattern(100, 2));
            r.Exec("-pack", "in", "v.dsk", "TU58", "rt11");
            Assert.Contains(message, Logs(r));
            var d = Entries(File.ReadAllBytes(r.Path("v.dsk")));
            // Whatever was refused, the image holds no more files than the cap.
            Assert.True(d.Count(e => e.Status == 0x400) <= (what == "full directory" ? 69 : 2));
        }

        [Fact]
        public void NonRT11ImageIsRefused()
        {
            using var r = new Run();
            // An image of zero bytes has no RT-11 structure to read.
            r.Write("zero.dsk", new byte[512 * 512]);
            r.Exec("-directory", "zero.dsk", "TU58", "rt11");
            Assert.Contains("Not an RT-11 volume", Logs(r));
        }
    }
}
