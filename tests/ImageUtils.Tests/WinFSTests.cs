/*
 * Runs the program's command line on a scratch folder to check the host folder file system:
 * unpacking a tape image to files and packing them back. Files are written with set contents and
 * modification times; Bytes makes contents that differ by seed and Tree reduces a folder to a
 * sorted list of paths and contents, so two folders compare in one assertion. The tests cover a
 * full pack, unpack, pack, unpack cycle; CAPS-11 header companions; equal names kept apart by a
 * "#n" suffix; numbered section files inside a folder; and a folder to folder copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Ru.RenleRen.Tests
{
    // The host folder file system: what -unpack writes, -pack reads back.
    public class WinFSTests
    {
        /// <summary>
        /// Byte i is i * 7 + seed, wrapping at 256; Bytes(3, 1) is 1, 8, 15, and a different seed
        /// makes each file distinguishable.
        /// </summary>
        private static byte[] Bytes(int count, int seed) => Enumerable.Range(0, count).Select(i => (byte)(i * 7 + seed)).ToArray();

        private static string Write(Run r, string name, byte[] data, DateTime date)
        {
            // The modification time is set only after the write, so that it is not replaced by the
            // time of writing; the tests compare these dates after a round trip.
            var path = r.Write(name, data);
            File.SetLastWriteTime(path, date);
            return path;
        }

        // Relative path and bytes of every file under the folder, in name order.
        private static string[] Tree(string folder) =>
            Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(folder, f) + ":" + Convert.ToBase64String(File.ReadAllBytes(f)))
                .OrderBy(x => x, StringComparer.Ordinal).ToArray();

        [Theory]
        [InlineData("tu60", "caps11", "")]
        [InlineData("tape", "dos11", "[1,2]/")]
        public void UnpackThenPackGivesTheSameTape(string device, string fs, string dir)
        {
            using var r = new Run();
            Write(r, "in/" + dir + "HELLO.TXT", Bytes(300, 1), new DateTime(1979, 5, 17));
            Write(r, "in/" + dir + "DATA.BIN", Bytes(1100, 2), new DateTime(1981, 12, 3));
            r.Exec("-pack", "in", "one.tap", device, fs);
            r.Exec("-unpack", "one.tap", "out1", device, fs);
            r.Exec("-pack", "out1", "two.tap", device, fs);
            r.Exec("-unpack", "two.tap", "out2", device, fs);

            var hello = Path.Combine(r.Path("out1"), dir, "HELLO.TXT");
            Assert.Equal(Bytes(300, 1), File.ReadAllBytes(hello));
            Assert.Equal(new DateTime(1979, 5, 17), File.GetLastWriteTime(hello));
            Assert.True(File.Exists(Path.Combine(r.Path("out1"), "@MetaFiles@", "$ORDER.INF")));
            // The second pack must yield the same image byte for byte, so the unpacked folder,
            // with its $ORDER.INF file, keeps all that the tape needs.
            Assert.Equal(File.ReadAllBytes(r.Path("one.tap")), File.ReadAllBytes(r.Path("two.tap")));
            Assert.Equal(Tree(r.Path("out1")), Tree(r.Path("out2")));
        }

        [Fact]
        public void CapsHeaderIsASuffixedCompanionFile()
        {
            using var r = new Run();
            Write(r, "in/A.TXT", Bytes(10, 3), new DateTime(1980, 1, 2));
            r.Exec("-pack", "in", "t.tap", "tu60", "caps11");
            r.Exec("-unpack", "t.tap", "out", "tu60", "caps11");

            // The cassette header goes beside the file under its name plus ".Header", written as
            // text holding the field names.
            Assert.Contains("FileName", File.ReadAllText(Path.Combine(r.Path("out"), "A.TXT.Header")));
        }

        [Fact]
        public void EqualNamesAreKeptApartByTheirDoubleCount()
        {
            using var r = new Run();
            Write(r, "in/[1,1]/A.TXT", Bytes(20, 4), new DateTime(1980, 1, 2));
            // The "#1" suffix lets a second file of the same name and folder stay apart through
            // pack and unpack, each with its own contents.
            Write(r, "in/[1,1]/A.TXT#1", Bytes(30, 5), new DateTime(1980, 1, 2));
            r.Exec("-pack", "in", "t.tap", "tape", "dos11");
            r.Exec("-unpack", "t.tap", "out", "tape", "dos11");

            Assert.Equal(Bytes(20, 4), File.ReadAllBytes(r.Path("out/[1,1]/A.TXT")));
            Assert.Equal(Bytes(30, 5), File.ReadAllBytes(r.Path("out/[1,1]/A.TXT#1")));
        }

        // A folder's sections go by their numbers, whatever numbers it holds and in whatever order.
        [Fact]
        public async Task FolderSectionsGoByTheirNumbers()
        {
            using var r = new Run();
            Write(r, "in/A.TXT", Bytes(1024, 9), new DateTime(1984, 6, 1));
            r.Exec("-pack", "in", "tu.dsk", "TU58", "rt11");
            r.Exec("-from", "tu.dsk", "TU58", "-to", "du.dsk", "Disk", "du[1]");
            // The folder holds section 2 before section 1 is written, so the lower section goes
            // into a folder that already has a higher one.
            r.Write("raw/$$ection$.002", File.ReadAllBytes(r.Path("tu.dsk")));

            // A lower section into a folder that holds a higher one.
            var run = Task.Run(() => r.Exec("-from", "du.dsk", "Disk", "du[1]", "-to", "raw", "Path"));
            // The two-minute limit turns a conversion that never ends into a failed assertion
            // instead of a stalled test run.
            Assert.True(await Task.WhenAny(run, Task.Delay(TimeSpan.FromMinutes(2))) == run, "the conversion does not end");
            // Section 1 is written as a file of 32 * 1024 * 1024 bytes.
            Assert.Equal(32 * 1024 * 1024, new FileInfo(r.Path("raw/$$ection$.001")).Length);
            // Section 2, the second in the folder.
            r.Exec("-from", "raw", "Path", "path[2:]", "-to", "back.dsk", "TU58");
            Assert.Equal(File.ReadAllBytes(r.Path("tu.dsk")), File.ReadAllBytes(r.Path("back.dsk")));
            // One section named for the target goes where the folder's section 1 is read from.
            r.Exec("-from", "du.dsk", "Disk", "du[1:rt11]", "-to", "f", "Path", "path[1]", "winfs");
            Assert.Equal(Bytes(1024, 9), File.ReadAllBytes(r.Path("f/$$ection$.001/A.TXT")));
            r.Exec("-directory", "f", "Path", "path[1]", "winfs");
            // The log is read as UTF-16, the encoding passed to ReadAllText here, and must count
            // one file and no directories.
            Assert.Contains("$$ection$.001\" has 0 directories, 1 files", File.ReadAllText(r.Path("f.path.s001.Dir.MyLog.txt"), System.Text.Encoding.Unicode));
        }

        [Fact]
        public void FolderToFolderCopiesStreamsDirectoriesAndMetaFiles()
        {
            using var r = new Run();
            Write(r, "in/ROOT.DAT", Bytes(5, 6), new DateTime(1985, 3, 4));
            Write(r, "in/ROOT.DAT.Header", System.Text.Encoding.ASCII.GetBytes("X='1'\n"), new DateTime(1985, 3, 4));
            Write(r, "in/[1,1]/B.MAC", Bytes(7, 7), new DateTime(1985, 3, 4));
            Write(r, "in/[1,1]/B.MAC#1", Bytes(8, 8), new DateTime(1985, 3, 4));
            Write(r, "in/@MetaFiles@/$ORDER.INF", System.Text.Encoding.ASCII.GetBytes("ROOT.DAT\n"), new DateTime(1985, 3, 4));
            // Both sides are host folders, so the copy must keep the .Header companion, the "#1"
            // twin, the owner folder and the metafiles as they were.
            r.Exec("-from", "in", "path", "winfs", "-to", "out", "path", "winfs");

            Assert.Equal(Tree(r.Path("in")), Tree(r.Path("out")));
        }
    }
}
