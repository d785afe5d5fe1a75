/*
 * Tests that drive the program through `Run` with command-line arguments and check exit codes,
 * console output, the images written and the UTF-16 log files left beside them. `WithFiles` gives
 * most tests the same two host files. Each test packs an image first and then converts, lists,
 * squeezes or unpacks it. The section-filter tests call the parser and `SectionDescription`
 * directly instead of running the program. Each `Run` is disposed by `using`, and all paths are
 * given relative to it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Xunit;

namespace Ru.RenleRen.Tests
{
    // The program's start and the commands that every file system shares.
    public class ProgramTests
    {
        /// <summary>
        /// Byte i is i*5+seed, cut to a byte, so the content is predictable and differs by seed;
        /// e.g. seed 1 gives 1, 6, 11, ….
        /// </summary>
        private static byte[] Bytes(int count, int seed) => Enumerable.Range(0, count).Select(i => (byte)(i * 5 + seed)).ToArray();

        /// <summary>
        /// Log files are read as UTF-16 (`Encoding.Unicode`); reading them as ASCII would make
        /// every `Contains` check fail.
        /// </summary>
        private static string Log(Run r, string name) => File.ReadAllText(r.Path(name), Encoding.Unicode);

        /// <summary>
        /// A fresh `Run` with one text file and one 1500-byte binary; 1500 bytes fill three
        /// 512-byte blocks. The caller owns and disposes the returned `Run`.
        /// </summary>
        private static Run WithFiles()
        {
            var r = new Run();
            r.Write("in/HELLO.TXT", Encoding.ASCII.GetBytes("hello\r\n"));
            r.Write("in/DATA.BIN", Bytes(1500, 1));
            return r;
        }

        [Theory]
        [InlineData("-help")]
        [InlineData("-?")]
        public void HelpListsDevicesAndTheExample(string option)
        {
            using var r = new Run();
            var (code, output) = r.Exec(option);
            // Help ends with exit code 1, the same code the refused `-size` returns below.
            Assert.Equal(1, code);
            Assert.Contains("TU58,CPM8,RX01", output);
            Assert.Contains("-unpack", output);
            Assert.Contains("rt11", output);
        }

        [Fact]
        public void CommandFileJoinsLinesNestsAndReportsLoops()
        {
            using var r = WithFiles();
            // The ';' line is a comment. The trailing '&' joins "-pack in t.dsk" with the indented
            // "TU58 rt11" on the next line. '@b.cmd' nests a second command file.
            r.Write("a.cmd", Encoding.ASCII.GetBytes("; packs and lists\n-pack in t.dsk &\n  TU58 rt11\n@b.cmd\n"));
            // b.cmd lists the image and then includes a.cmd again, which closes the loop a.cmd →
            // b.cmd → a.cmd.
            r.Write("b.cmd", Encoding.ASCII.GetBytes("-directory t.dsk TU58 rt11\n@a.cmd\n"));
            // After the loop is refused, a later include of the same file runs again.
            r.Write("top.cmd", Encoding.ASCII.GetBytes("@a.cmd\n@a.cmd\n"));
            // top.cmd runs a.cmd twice, so two listings are expected while each loop back into
            // a.cmd is refused.
            r.Exec("@top.cmd");
            Assert.Contains("HELLO .TXT", Log(r, "t.dsk.Dir.MyLog.txt"));
            // Splitting on the command echo gives one more piece than there are occurrences, so
            // this counts exactly two listings.
            Assert.Equal(2, Log(r, "t.dsk.Dir.MyLog.txt").Split("-dir \"t.dsk\"").Length - 1);
            // The refused loop is reported in the general log with the path of the file that made
            // the reference.
            Assert.Contains("reference from " + r.Path("a.cmd"), Log(r, "!Log.txt"));
        }

        [Fact]
        public void ErrorLogsMarkBadBlocksInTheVolumeInfo()
        {
            using var r = WithFiles();
            r.Exec("-pack", "in", "rx.dsk", "RX01", "rt11");
            // The one-line map: a character other than '3' is a bad physical block.
            r.Write("one.map", Encoding.ASCII.GetBytes(new string('3', 70) + "1" + new string('3', 20)));
            // The FluxEngine table: track 2 of head 0 bad in every sector.
            var table = new[] { "Tracks ->           1", "H.SS 01234567890123" }
                .Concat(Enumerable.Range(1, 26).Select(s => $"0.{s,2} ..X...........")).Append("Good sectors: 1");
            r.Write("flux.log", Encoding.ASCII.GetBytes(string.Join("\n", table) + "\n"));
            // No map name follows the third `-errlog`, and this file carries the image's own name,
            // so the third unpack (o3) can only read its bad block from here.
            r.Write("rx.MAP", Encoding.ASCII.GetBytes(new string('3', 70) + "1"));

            r.Exec("-errlog", "one.map", "-unpack", "rx.dsk", "o1", "RX01", "rt11");
            r.Exec("-errlog", "flux.log", "-unpack", "rx.dsk", "o2", "RX01", "rt11");
            r.Exec("-errlog", "-unpack", "rx.dsk", "o3", "RX01", "rt11");

            string Info(string dir) => File.ReadAllText(r.Path(dir + "/@MetaFiles@/$VOLUME.INF"));
            // The same physical block 70 must be flagged whichever of the three error sources was
            // read.
            Assert.Matches(@"Physical block  N   70 .*!! bad block !!\r?\n", Info("o1"));
            // Only the FluxEngine source adds the trailing numbers after the flag.
            Assert.Matches(@"Physical block  N   70 .*!! bad block !! 2 0 19\r?\n", Info("o2"));
            Assert.Matches(@"Physical block  N   70 .*!! bad block !!\r?\n", Info("o3"));
        }

        [Fact]
        public void SizeEnlargesATU58ImageAndIsRefusedOnFixedDevices()
        {
            using var r = WithFiles();
            r.Exec("-size", "1M", "-pack", "in", "big.dsk", "TU58", "rt11");
            // 1M means 1024*1024 bytes, so the TU58 image grows past its standard 512*512.
            Assert.Equal(1024 * 1024, new FileInfo(r.Path("big.dsk")).Length);
            // The pack log's free-block count should land in the 2000s once the enlarged volume
            // holds the two small files.
            Assert.Matches(@" 20\d\d Free blocks", Log(r, "big.dsk.Pack.MyLog.txt"));
            // A later `-size std` overrides the earlier `1M`, bringing back the standard 512-block
            // TU58.
            r.Exec("-size", "1M", "-size", "std", "-pack", "in", "std.dsk", "TU58", "rt11");
            Assert.Equal(512 * 512, new FileInfo(r.Path("std.dsk")).Length);

            // RX01 has a fixed geometry, so `-size` is refused with exit code 1.
            var (code, output) = r.Exec("-size", "1M", "-pack", "in", "rx.dsk", "RX01", "rt11");
            Assert.Equal(1, code);
            Assert.Contains("only for devices with variable size", output);
        }

        [Fact]
        public void CassetteAndMagtapeConvertSqueezeAndList()
        {
            using var r = WithFiles();
            // The chain runs cassette (caps11) → magtape (dos11) → host folder, checking the
            // binary file byte for byte at the end.
            r.Exec("-pack", "in", "c.tap", "TU60", "caps11");
            r.Exec("-from", "c.tap", "TU60", "caps11", "-to", "m.tap", "Tape", "dos11");
            r.Exec("-from", "m.tap", "Tape", "dos11", "-to", "out", "Path", "winfs");
            // dos11 files unpack into a "[1,1]" sub-folder, and DATA.BIN keeps its exact 1500
            // bytes with no block padding.
            Assert.Equal(Bytes(1500, 1), File.ReadAllBytes(r.Path("out/[1,1]/DATA.BIN")));
            // A device of another kind keeps its own standard size.
            r.Exec("-from", "m.tap", "Tape", "dos11", "-to", "t.dsk", "TU58", "rt11");
            Assert.Equal(512 * 512, new FileInfo(r.Path("t.dsk")).Length);

            var before = File.ReadAllBytes(r.Path("c.tap"));
            r.Exec("-squeeze", "c.tap", "TU60", "caps11");
            // Squeezing a cassette must leave the image byte-identical.
            Assert.Equal(before, File.ReadAllBytes(r.Path("c.tap")));
            r.Exec("-directory", "c.tap", "TU60", "caps11");
            // In the cassette listing HELLO.TXT shows a size of 1.
            Assert.Contains("HELLO .TXT     1", Log(r, "c.tap.Dir.MyLog.txt"));
            // The closing sentinel follows a tape mark, so it is no data of the last file.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 32, 0, 0, 0 }, before.Skip(before.Length - 44).Take(8).ToArray());
        }

        [Fact]
        public void CassetteUnpackedPacksBackWithARepeatedNameAndAnAddedFile()
        {
            // A cassette holding A.DAT twice unpacks as A.DAT and A.DAT#1, which pack back as two files;
            // a file added to the unpacked folder is written before the closing sentinel.
            using var r = new Run();
            r.Write("in/A.DAT", Bytes(10, 1));
            // The "#1" suffix is how the second copy of a repeated name looks on the host.
            r.Write("in/A.DAT#1", Bytes(20, 2));
            r.Exec("-pack", "in", "c.tap", "TU60", "caps11");
            r.Exec("-unpack", "c.tap", "out", "TU60", "caps11");
            r.Write("out/new.txt", Bytes(30, 3));
            r.Exec("-pack", "out", "c2.tap", "TU60", "caps11");
            r.Exec("-unpack", "c2.tap", "out2", "TU60", "caps11");
            // The second copy survives two pack/unpack round trips under its suffixed name.
            Assert.Equal(Bytes(20, 2), File.ReadAllBytes(r.Path("out2/A.DAT#1")));
            // The added lower-case host name comes back upper-cased.
            Assert.Equal(Bytes(30, 3), File.ReadAllBytes(r.Path("out2/NEW.TXT")));
        }

        [Fact]
        public void DevicesConvertWithoutFileSystemsIntoSections()
        {
            using var r = WithFiles();
            r.Exec("-pack", "in", "rx.dsk", "RX01", "rt11");
            // RX01 interleave is undone in a plain disk image, which then reads as RT-11.
            r.Exec("-from", "rx.dsk", "RX01", "-to", "plain.dsk", "Disk");
            // The plain image is read as RT-11 with no interleave step.
            r.Exec("-directory", "plain.dsk", "Disk", "rt11");
            Assert.Contains("HELLO .TXT", Log(r, "plain.dsk.Dir.MyLog.txt"));
            // The two images must differ, which shows a sector reordering really took place.
            Assert.NotEqual(File.ReadAllBytes(r.Path("rx.dsk")), File.ReadAllBytes(r.Path("plain.dsk")));
            // Back again, with the plain image's last block held only in part.
            r.Exec("-from", "plain.dsk", "Disk", "-to", "back.dsk", "RX01");
            // Converting back must rebuild the RX01 image byte for byte.
            Assert.Equal(File.ReadAllBytes(r.Path("rx.dsk")), File.ReadAllBytes(r.Path("back.dsk")));
            // R8X01's 3:1 interleave gives each of a track's 26 sectors a place of its own.
            r.Exec("-from", "plain.dsk", "Disk", "-to", "r8.dsk", "R8X01");
            r.Exec("-from", "r8.dsk", "R8X01", "-to", "r8back.dsk", "Disk");
            // Plain → R8X01 → plain must be lossless.
            Assert.Equal(File.ReadAllBytes(r.Path("plain.dsk")), File.ReadAllBytes(r.Path("r8back.dsk")));
            // A new card section is 32 MiB, one block of it outside the volume.
            Assert.Equal(0, r.Exec("-pack", "in", "cf.dsk", "Disk", "cf11[0]", "rt11").Code);
            Assert.Equal(32 * 1024 * 1024, new FileInfo(r.Path("cf.dsk")).Length);

            r.Exec("-pack", "in", "tu.dsk", "TU58", "rt11");
            // `du[1]` writes the TU58 volume into section 1. The image then holds sections 0 and
            // 1, so it is two 32 MiB sections long.
            r.Exec("-from", "tu.dsk", "TU58", "-to", "du.dsk", "Disk", "du[1]");
            r.Exec("-directory", "du.dsk", "Disk", "du[1:rt11]");
            // The log name carries the section as "du.s001" between the image name and the
            // command.
            Assert.Contains("HELLO .TXT", Log(r, "du.dsk.du.s001.Dir.MyLog.txt"));
            Assert.Equal(2 * 32 * 1024 * 1024, new FileInfo(r.Path("du.dsk")).Length);
            // Several sections into a target without a schema keep their places.
            r.Exec("-from", "du.dsk", "Disk", "du[0..1]", "-to", "copy.dsk", "Disk");
            // With no schema on the target, sections 0..1 are copied to the same offsets, so the
            // whole file matches.
            Assert.True(File.ReadAllBytes(r.Path("du.dsk")).AsSpan().SequenceEqual(File.ReadAllBytes(r.Path("copy.dsk"))));
            // One section into a plain image, listed from what was written.
            Assert.Equal(0, r.Exec("-from", "du.dsk", "Disk", "du[1:rt11]", "-to", "s1.rx01", "RX01", "rt11").Code);
            Assert.Contains("HELLO .TXT", Log(r, "s1.rx01.s001.FromFsToFs.MyLog.txt"));
            // A section the image lacks is refused.
            Assert.Contains("Requested sections not found in 'du.dsk'", r.Exec("-directory", "du.dsk", "Disk", "du[5]", "rt11").Output);
            Assert.Contains("Requested sections not found in 'du.dsk'", r.Exec("-unpack", "du.dsk", "o", "Disk", "du[5]", "rt11").Output);
        }

        [Fact]
        public void FilesOfAFolderWithoutOrderFollowTheTargetsFileOrder()
        {
            using var r = new Run();
            foreach (var name in new[] { "A.BIN", "DATA.DAT", "HELP.TXT", "START.X", "XXDPSM.SYS", "ZZ.SYS" })
                r.Write("x/" + name, Encoding.ASCII.GetBytes(name));
            // The host folder gives no order, so the xxdp target puts the files in the order
            // asserted below.
            r.Exec("-pack", "x", "x.dsk", "RX01", "xxdp");
            // (?s) lets '.*' span lines; the pattern fixes this exact sequence of names in the
            // pack log.
            Assert.Matches(@"(?s)XXDPSM\.SYS.*ZZ +\.SYS.*START +\.X.*HELP +\.TXT.*A +\.BIN.*DATA +\.DAT", Log(r, "x.dsk.Pack.MyLog.txt"));
        }

        [Fact]
        public void ErrorsAUserMeets()
        {
            using var r = WithFiles();
            // A host folder listed as Path/winfs needs no image.
            r.Exec("-directory", "in", "Path", "winfs");
            Assert.Contains("DATA.BIN", Log(r, "in.Dir.MyLog.txt"));

            // The expected text is matched exactly as the program prints it.
            Assert.Contains("does not exists", r.Exec("-unpack", "none.dsk", "o", "TU58", "rt11").Output);
            // An unknown device name is reported with the "MakeUnpack file system" wording.
            Assert.Contains("Unknown MakeUnpack file system 'XX11'", r.Exec("-unpack", "none.dsk", "o", "XX11", "rt11").Output);
            Assert.Contains("Less than 2 arguments", r.Exec("-unpack", "none.dsk").Output);
        }

        [Theory]
        [InlineData("0..3:rt11,boot", 2, 0, 3, "", true)]
        [InlineData("5..2:", 1, 5, 2, "", false)]
        [InlineData("all", 1, -1, -1, "", true)]
        public void SectionFiltersParse(string text, int count, int from, int to, string error, bool fsNotSet)
        {
            // Returns success, an error message, the filters and, per filter, whether its file
            // system was left unset.
            var (ok, message, filters, notSet) = text.GetSectionFilters();
            Assert.True(ok);
            Assert.Equal(error, message);
            Assert.Equal(count, filters.Length);
            Assert.Equal(from, filters[0].FromIndex);
            Assert.Equal(to, filters[0].ToIndex);
            // Only the first case names rt11; "5..2:" has an empty name after the colon and "all"
            // names none, so both give NONE.
            Assert.Equal(text.StartsWith("0") ? FileSystem.RT11 : FileSystem.NONE, filters[0].FileSystem);
            // Only "all" reports its file system as unset. In the other rows fsNotSet is true only
            // for the first, yet "0..3:rt11" names one, so false is expected there.
            Assert.Equal(fsNotSet && text == "all", notSet[0]);
        }

        // Past the 1 GiB sections of a card, the tail's sections follow one another.
        [Theory]
        [InlineData(SectionSchemas.CF20)]
        [InlineData(SectionSchemas.CFb0)]
        public void CardTailSectionsFollowTheGigabyteOnes(SectionSchemas schema)
        {
            // 3584 MiB is 3.5 GiB: sections 0 and 1 take the first two whole gigabytes, leaving a
            // tail past 2 GiB.
            long size = 3584L << 20;
            var s2 = new SectionDescription(2, string.Empty, FileSystem.NONE);
            var s3 = new SectionDescription(3, string.Empty, FileSystem.NONE);
            Assert.True(s2.FillSectionInfo(schema, size, false) && s3.FillSectionInfo(schema, size, false));
            // Section 2 begins exactly at 2 GiB, at the end of the gigabyte sections.
            Assert.Equal(2L << 30, s2.Offset);
            // Section 3 starts right where section 2 ends, with no gap.
            Assert.Equal(s2.Offset + s2.Size, s3.Offset);
        }

        [Theory]
        [InlineData("1:2:3", "Section '1:2:3' not supported")]
        [InlineData("1:foo", "Section file system not supported 'foo'")]
        [InlineData("1..2..3", "Sections range not supported '1..2..3'")]
        public void SectionFiltersRefuse(string text, string error)
        {
            // Each input breaks one rule: too many colons, an unknown file system, or more than
            // one "..".
            var (ok, message, _, _) = text.GetSectionFilters();
            Assert.False(ok);
            Assert.Equal(error, message);
        }
    }
}
