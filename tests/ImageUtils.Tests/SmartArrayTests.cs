using System.IO;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Types;
using Ru.RenleRen.Types.MappedArrays.Attributes;
using Xunit;

namespace Ru.RenleRen.Tests
{
    // The smart arrays of src/Types: byte and word views over shared bytes, and the interleaved file I/O.
    public class SmartArrayTests
    {
        // Assigning into a range writes that range only, from the start of the source.
        [Fact]
        public void RangeAssignmentWritesTheRangeOnly()
        {
            var bytes = new SmartArray<byte>(8);
            bytes[new MyRange(2, 4)] = new SmartArray<byte>(new byte[] { 1, 2 });
            ((IArray<byte>)bytes)[new MyRange(5, 6)] = new SmartArray<byte>(new byte[] { 3 });
            Assert.Equal(new byte[] { 0, 0, 1, 2, 0, 3, 0, 0 }, bytes.ToArray());

            var mapped = new MappedToByteArray(new SmartArray<byte>(8));
            mapped[new MyRange(4, 6)] = new MappedToByteArray(new SmartArray<byte>(new byte[] { 7, 8 }));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 7, 8, 0, 0 }, mapped.Bytes.ToArray());

            var words = new WordSmartArray(8, ByteOrder.LittleByteEndian);
            words[new MyRange(2, 6)] = new WordSmartArray(new byte[] { 0x34, 0x12, 0x78, 0x56 }, ByteOrder.LittleByteEndian);
            Assert.Equal(new ushort[] { 0, 0x1234, 0x5678, 0 }, words.ToArray());
        }

        // A range of a mapping can be assigned to and seen in another byte order.
        [Fact]
        public void RangeOfAMappingIsUsable()
        {
            var mapped = new MappedToByteArray(new SmartArray<byte>(new byte[] { 0, 0, 0x12, 0x34, 0, 0 }));
            MappedToByteArray part = mapped[new MyRange(2, 6)];
            Assert.Equal(0x1234, part[new MyRange(0, 2), ByteOrder.BigByteEndian].Words[0]);
            part[new MyRange(2, 3)] = new MappedToByteArray(new SmartArray<byte>(new byte[] { 9 }));
            Assert.Equal(new byte[] { 0, 0, 0x12, 0x34, 9, 0 }, mapped.Bytes.ToArray());
        }

        // Word views: a copy of a whole word array has all its words, and a range in the other byte order swaps them.
        [Fact]
        public void WordViewsKeepLengthAndByteOrder()
        {
            var words = new WordSmartArray(new byte[] { 0x12, 0x34, 0x56, 0x78 }, ByteOrder.LittleByteEndian);
            Assert.Equal(2, new WordSmartArray(words, ByteOrder.LittleByteEndian).Length);

            WordSmartArray big = words[new MyRange(0, 4), ByteOrder.BigByteEndian];
            Assert.Equal(new ushort[] { 0x1234, 0x5678 }, big.ToArray());
            big[1] = 0xABCD;
            Assert.Equal(0xCDAB, words[1]);
        }

        // The base pieces of a view cover the view alone.
        [Fact]
        public void BaseOfAViewIsTheViewOnly()
        {
            var view = new SmartArray<byte>(new SmartArray<byte>(100), new MyRange(10, 20));
            var pieces = view.GetBase();
            Assert.Single(pieces);
            Assert.Equal((10, 10), (pieces[0].Offset, pieces[0].Length));
        }

        // Interleaved read and write of part of a larger array move that part alone, the file at the given offset.
        [Fact]
        public void InterleavedReadAndWriteOfAPart()
        {
            string path = Path.GetTempFileName();
            try
            {
                MakeOffset swapPairs = i => i ^ 1;
                var array = new LongArray<byte>(new byte[] { 9, 9, 1, 2, 3, 4, 9, 9 });
                LongArrayReadWrite.Write(path, 2, array, 2, 4, true, swapPairs);
                Assert.Equal(new byte[] { 0, 0, 2, 1, 4, 3 }, File.ReadAllBytes(path));

                var back = new byte[] { 7, 7, 0, 0, 0, 0, 7, 7 };
                Assert.Equal(4, LongArrayReadWrite.Read(path, new LongArray<byte>(back), 2, 4, true, swapPairs));
                Assert.Equal(new byte[] { 7, 7, 1, 2, 3, 4, 7, 7 }, back);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
