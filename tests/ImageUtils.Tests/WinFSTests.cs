using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Ru.RenleRen.Tests
{
    // The host folder file system: what -unpack writes, -pack reads back.
    public class WinFSTests
    {
        private static byte[] Bytes(int count, int seed) => Enumerable.Range(0, count).Select(i => (byte)(i * 7 + seed)).ToArray();

        private static string Write(Run r, string name, byte[] data, DateTime date)
        {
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

            Assert.Contains("FileName", File.ReadAllText(Path.Combine(r.Path("out"), "A.TXT.Header")));
        }

        [Fact]
        public void EqualNamesAreKeptApartByTheirDoubleCount()
        {
            using var r = new Run();
            Write(r, "in/[1,1]/A.TXT", Bytes(20, 4), new DateTime(1980, 1, 2));
            Write(r, "in/[1,1]/A.TXT#1", Bytes(30, 5), new DateTime(1980, 1, 2));
            r.Exec("-pack", "in", "t.tap", "tape", "dos11");
            r.Exec("-unpack", "t.tap", "out", "tape", "dos11");

            Assert.Equal(Bytes(20, 4), File.ReadAllBytes(r.Path("out/[1,1]/A.TXT")));
            Assert.Equal(Bytes(30, 5), File.ReadAllBytes(r.Path("out/[1,1]/A.TXT#1")));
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
            r.Exec("-from", "in", "path", "winfs", "-to", "out", "path", "winfs");

            Assert.Equal(Tree(r.Path("in")), Tree(r.Path("out")));
        }
    }
}
