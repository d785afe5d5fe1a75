/*
 * Describes a device with fixed-size blocks: the size given to the constructor is what BlockSize
 * returns, alongside public block count fields.
 */
namespace Ru.RenleRen.Common.Devices
{
    public class BlockDeviceInfo : DeviceInfo
    {
        public int BadBlockCount;
        public int BlockCount;
        public int MaxBlockCount;
        ushort pBlockSize = 0;

        public BlockDeviceInfo(ushort blockSize)
        {
            pBlockSize = blockSize;
        }

        public override DeviceType Type { get { return DeviceType.FixedBlockSize; } }
        public override ushort BlockSize { get { return pBlockSize; } }
    }
}
