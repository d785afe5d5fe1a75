/*
 * Describes the DOS-11 tape file system for one device. It looks up that device's RecordDeviceInfo
 * and supplies a creator that builds MTDOS11FileSystem instances bound to this info object.
 */
using Ru.RenleRen.Common;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.SupportLibs;

namespace Ru.RenleRen.DEC.FS.PDP11
{
    public class MTDOS11FSInfo : IBFSInfo
    {
        private readonly Device parentDevice;
        private RecordDeviceInfo parent = null;
        private readonly IBFSCreator fsCreator;

        public override FileSystem FileSystem => FileSystem.DOS11;

        public RecordDeviceInfo Parent
        {
            get
            {
                // While the lookup has found nothing, it is retried on every access, because
                // DevicesDescription.DevicesInfo may not be set when the constructor runs.
                if ( parent.IsNull() )
                {
                    parentInit();
                }

                return parent;
            }
        }

        public override IBFSCreator FSCreator => fsCreator;

        public MTDOS11FSInfo(Device parentDevice)
        {
            this.parentDevice = parentDevice;
            parentInit();
            // Creator passes this object to the file system, which reads Parent from it.
            fsCreator = Creator;
        }

        public MTDOS11FileSystem Creator(
            IInformator pInformator, bool isReadonly, BlocksImage data, BoolArray changedBlocksFlags,
            BadBlockInfo[] badBlocks, bool pIsDDMayBePatched)
            => new MTDOS11FileSystem(pInformator, this, isReadonly, data, changedBlocksFlags, badBlocks, pIsDDMayBePatched);

        private void parentInit()
        {
            if ( DevicesDescription.DevicesInfo.IsNotNull() )
            {
                parent = (RecordDeviceInfo) DeviceInfoHelper.Search(DevicesDescription.DevicesInfo, parentDevice);
            }
        }
    }
}
