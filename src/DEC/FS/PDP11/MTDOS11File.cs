/*
 * A tape file entry. It adds a protection code byte to BFile and typed access to the Data stream,
 * which is read by a cast and set by adding it to the stream collection.
 */
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Types;

namespace Ru.RenleRen.DEC.FS.PDP11
{
    public class MTDOS11File : BFile
    {
        public byte ProtectionCode;

        public MTDOS11File(BFileSystem parent) : base(parent)
        {
        }

        public BSimpleBlocksStream DataStream
        {
            get => (BSimpleBlocksStream) Streams.GetStream(Stream.Data);
            set => Streams.AddStream(value);
        }

        private readonly int iDataPtr;

        public override void Destroy()
        {
            base.Destroy();
        }
    }
}
