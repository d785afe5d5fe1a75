/*
 * Describes a BRU#1 volume on a given parent device and supplies the factory that builds
 * MTBRU1FileSystem instances bound to this description. The matching RecordDeviceInfo is looked up
 * in DevicesDescription.DevicesInfo by parentDevice, first in the constructor and again on later
 * reads of Parent.
 */
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.DEC.OS.PDP11;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.SupportLibs;

namespace Ru.RenleRen.DEC.FS.PDP11 {
    public class MTBRU1FSInfo : IBFSInfo {
        public const uint MaxBlockNum = uint.MaxValue;
        public const string RootDirectoryName = @"[0,0]";

        public override FileSystem FileSystem => FileSystem.BRU1;
        public uint replacable_bad_blocks;
        private readonly Device parentDevice;
        private RecordDeviceInfo parent;
        public Device Device { get; set; }
        public RecordDeviceInfo Parent {
            get {
                // Retries the lookup while parent is still null, so a device table loaded after
                // construction is still found.
                if (this.parent.IsNull()) this.parentInit();
                return this.parent;
            }
        }
        private readonly IBFSCreator fsCreator;
        public override IBFSCreator FSCreator => this.fsCreator;

        public MTBRU1FSInfo(Device parentDevice) {
            this.parentDevice = parentDevice;
            this.parent = null;
            this.parentInit();
            // Creator passes this info object to every file system it builds.
            this.fsCreator = this.Creator;
        }

        public MTBRU1FileSystem Creator(IInformator pInformator, bool isReadonly, BlocksImage data, BoolArray changedBlocksFlags, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched) => new MTBRU1FileSystem(pInformator, this, isReadonly, data, changedBlocksFlags, badBlocks, pIsDDMayBePatched);

        private void parentInit() {
            // Leaves parent null when no device table exists; a match is cast to RecordDeviceInfo.
            if (DevicesDescription.DevicesInfo.IsNotNull()) this.parent = (RecordDeviceInfo)DeviceInfoHelper.Search(DevicesDescription.DevicesInfo, this.parentDevice);
        }
    }
}
