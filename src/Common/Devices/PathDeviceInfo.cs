/*
 * Describes a device with no block type, a fixed 512-byte BlockSize, and a ToPhysical that reads
 * null through this type.
 */
using Ru.RenleRen.Types;

namespace Ru.RenleRen.Common.Devices
{
    public class PathDeviceInfo : DeviceInfo
    {
        public override DeviceType Type
        {
            get { return DeviceType.NotApplicable; }
        }

        public override ushort BlockSize { get { return 512; } }

        public new MakeInterlace ToPhysical { get { return null; } }
    }
}
