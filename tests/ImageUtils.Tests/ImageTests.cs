using System.Linq;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Types;
using Xunit;

namespace Ru.RenleRen.Tests
{
    // The image classes: block views of a disk image and a tape image read from its file.
    public class ImageTests
    {
        // A view from block 2 reads its own blocks; a block put through the indexer lands in its place.
        [Fact]
        public void BlockViewsAndBlockPutsKeepTheirPlace()
        {
            var bytes = Enumerable.Range(0, 4 * 512).Select(i => (byte)(i * 3 + i / 512)).ToArray();
            var image = new FixedSizeBlocksImage(bytes);
            var view = image[new MyRange(2, 4)];
            Assert.Equal(bytes[1536 + 10] | bytes[1536 + 11] << 8, view.BlkGetWordByByteOffset(1, 10));
            Assert.Equal(bytes.Skip(1536).Take(512), view[1].ToArray());

            var block = new FixedSizeBlocksImage(Enumerable.Repeat((byte)0xA5, 512).ToArray());
            image[1] = block;
            Assert.Equal(block.ToArray(), image.BlkGetBlocks(1));
            Assert.Equal(bytes.Take(512), image.BlkGetBlocks(0));
        }

        // A tape loaded from an offset in its file reads to the file's end.
        [Fact]
        public void TapeLoadsFromAnOffsetToTheEnd()
        {
            using var r = new Run();
            var path = r.Write("t.tap", new byte[] { 9, 9, 9, 9, 2, 0, 0, 0, (byte)'H', (byte)'I', 2, 0, 0, 0, 0, 0, 0, 0 });
            var tape = new VariableSizeBlocksImage();
            Assert.Equal(18, tape.Load(path, 4));
            Assert.Equal(2, tape.BlocksCount);
        }
    }
}
