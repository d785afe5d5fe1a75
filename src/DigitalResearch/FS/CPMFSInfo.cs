using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.SupportLibs;
using Ru.RenleRen.Types;

namespace Ru.RenleRen.DigitalResearch.FS {
    /// <summary>
    /// Layout of a CP/M volume on one device and the creator of its file system.
    /// </summary>
    public class CPMFSInfo : IBFSInfo {
        private readonly Device parentDevice;
        private BlockDeviceInfo parent;
        private readonly IBFSCreator fsCreator;

        // Allocation block (cluster) length in file-system blocks.
        public ushort ClusterLengthInBlocks;
        // Cold-boot loader blocks.
        public ushort BootBlockFrom;
        public ushort BootBlockSize;
        // Rest of the reserved tracks (CCP, BDOS, BIOS).
        public ushort SystemAreaFrom;
        public ushort SystemAreaSize;
        // Clusters holding the directory, both inclusive.
        public ushort DirectoryClusterStart;
        public ushort DirectoryClusterEnd;
        // Bytes in one directory entry.
        public ushort DirectoryEntryLength;

        public CPMFSInfo(Device parentDevice) {
            // The devices table may still be under construction here; Parent retries later.
            this.parentDevice = parentDevice;
            parent = null;
            parentInit();
            fsCreator = Creator;
        }

        public override FileSystem FileSystem {
            get {
                return FileSystem.CPM;
            }
        }

        public BlockDeviceInfo Parent {
            get {
                if (GenericHelpers.IsNull(parent)) {
                    parentInit();
                }
                return parent;
            }
        }

        public override IBFSCreator FSCreator {
            get {
                return fsCreator;
            }
        }

        public CPMFileSystem Creator(IInformator pInformator, bool isReadonly, BlocksImage data, BoolArray changedBlocksFlags, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched) {
            return new CPMFileSystem(pInformator, this, isReadonly, data, changedBlocksFlags, badBlocks, pIsDDMayBePatched);
        }

        private void parentInit() {
            if (GenericHelpers.IsNotNull(DevicesDescription.DevicesInfo)) {
                parent = (BlockDeviceInfo)DeviceInfoHelper.Search(DevicesDescription.DevicesInfo, parentDevice);
            }
        }
    }
}
