/*
 * Describes a BRU backup set held on a disk device and creates its file-system object. The
 * constructor looks up the device's BlockDeviceInfo in the device table. If the table is not
 * loaded yet, Parent repeats the lookup on its first read. FSCreator returns Creator, which passes
 * this info to the file system so it can take its parent device and block size from here.
 */
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.DEC.OS.PDP11;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.SupportLibs;

namespace Ru.RenleRen.DEC.FS.PDP11 {
    /// <summary>
    /// BRU backup set on a disk device: the disk holds the set's tape records as a SIMH tape image
    /// from block 0.
    /// </summary>
    public class BRU1FSInfo : IBFSInfo {
        public override FileSystem FileSystem => FileSystem.BRU1;
        public uint replacable_bad_blocks;
        private readonly Device parentDevice;
        private BlockDeviceInfo parent;
        public BlockDeviceInfo Parent {
            get {
                // Parent stays null while DevicesDescription.DevicesInfo is null, so each read
                // retries the lookup until the table exists.
                if (this.parent.IsNull()) this.parentInit();
                return this.parent;
            }
        }
        private readonly IBFSCreator fsCreator;
        public override IBFSCreator FSCreator => this.fsCreator;

        public BRU1FSInfo(Device parentDevice) {
            this.parentDevice = parentDevice;
            this.parent = null;
            this.parentInit();
            // Bound once here, so FSCreator returns the same delegate on every call.
            this.fsCreator = this.Creator;
        }

        public BRU1FileSystem Creator(IInformator pInformator, bool isReadonly, BlocksImage data, BoolArray changedBlocksFlags, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched) => new BRU1FileSystem(pInformator, this, isReadonly, data, changedBlocksFlags, badBlocks, pIsDDMayBePatched);

        private void parentInit() {
            if (DevicesDescription.DevicesInfo.IsNotNull()) this.parent = (BlockDeviceInfo)DeviceInfoHelper.Search(DevicesDescription.DevicesInfo, this.parentDevice);
        }
    }
}
