/*
 * Describes a device with variable-size blocks, so BlockSize reports zero.
 */
namespace Ru.RenleRen.Common.Devices
{
    public class RecordDeviceInfo : DeviceInfo
    {
        public override DeviceType Type
        {
            get { return DeviceType.VariableBlockSize; }
        }

        public override ushort BlockSize { get { return 0; } }
    }
}
