namespace Ru.RenleRen.Common.Devices
{
    /// <summary>
    /// How a device stores its data: in blocks of one size, in records of any size, or not at all.
    /// </summary>
    public enum DeviceType
    {
        NotSupported = 0,
        FixedBlockSize,
        VariableBlockSize,
        NotApplicable,
    }
}
