namespace Ru.RenleRen.Common.Devices
{
    /// <summary>
    /// What the device table is searched by.
    /// </summary>
    public interface IDeviceType
    {
        Device Device { get; }
        string DeviceName { get; }
    }
}
