using System;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.SupportLibs;

namespace Ru.RenleRen.DEC.FS.PDP11
{
    /// <summary>
    /// Layout of an RT-11 volume on one device, and the creator of its file system.
    /// </summary>
    public class RT11FSInfo : IBFSInfo
    {
        /// <summary>
        /// Device from DevicesDescription that carries the volume.
        /// </summary>
        private readonly Device parentDevice;
        /// <summary>
        /// Block device description of that device, found lazily.
        /// </summary>
        private BlockDeviceInfo parent;
        /// <summary>
        /// Creator of the file system object.
        /// </summary>
        private readonly IBFSCreator fsCreator;

        /// <summary>
        /// Block of the first directory segment, used when the home block does not give a good one.
        /// </summary>
        public UInt16 FirstDirectoryBlockN;

        /// <summary>
        /// Blocks at the end of the volume kept for bad-block replacement; they are never free space.
        /// </summary>
        public UInt16 ReplacableBadBlocks;

        /// <summary>
        /// Number of directory segments a new volume gets (1..31).
        /// </summary>
        public UInt16 DirectorySegmentCount;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="parentDevice">Device from Devices.</param>
        public RT11FSInfo(Device parentDevice)
        {
            // The device table is still being built while this runs, so Parent retries later.
            this.parentDevice = parentDevice;
            parent = null; parentInit();
            fsCreator = Creator;
        }

        /// <summary>
        /// File system: RT-11.
        /// </summary>
        public override FileSystem FileSystem
        {
            get { return FileSystem.RT11; }
        }

        /// <summary>
        /// Creator of the file system object.
        /// </summary>
        public override IBFSCreator FSCreator { get { return fsCreator; } }

        /// <summary>
        /// Block device description of the carrier.
        /// </summary>
        public BlockDeviceInfo Parent
        {
            get { if (GenericHelpers.IsNull(parent)) { parentInit(); } return parent; }
        }

        /// <summary>
        /// Creates an RT-11 file system over the data.
        /// </summary>
        public RT11FileSystem Creator(IInformator pInformator, bool isReadonly, BlocksImage data, BoolArray changedBlocksFlags, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched)
        {
            return new RT11FileSystem(pInformator, this, isReadonly, data, changedBlocksFlags, badBlocks, pIsDDMayBePatched);
        }

        /// <summary>
        /// Finds the parent device in DevicesInfo once the table exists.
        /// </summary>
        private void parentInit()
        {
            if (GenericHelpers.IsNotNull(DevicesDescription.DevicesInfo))
            {
                parent = (BlockDeviceInfo)DeviceInfoHelper.Search(DevicesDescription.DevicesInfo, parentDevice);
            }
        }
    }
}
