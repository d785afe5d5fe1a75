/*
 * Extension lookups over device descriptions: by device name, by enum value, or joining all names
 * into one comma-separated string.
 */
using Ru.RenleRen.Helpers;
using System;

namespace Ru.RenleRen.Common.Devices
{
    public static class DeviceInfoHelper
    {
        public static IDeviceType Search(this IDeviceType[] DevicesInfo, string name)
        {
            for (int i = 0; i < DevicesInfo.Length; i++)
            {
                // Null entries and null names are skipped; the first IsCIEQ match wins, else null.
                if (DevicesInfo[i].IsNotNull() && DevicesInfo[i].DeviceName.IsNotNull() && DevicesInfo[i].DeviceName.IsCIEQ(name))
                    return DevicesInfo[i];
            }
            return null;
        }

        public static IDeviceType Search<T>(this IDeviceType[] DevicesInfo, T val) where T : Enum
        {
            for (int i = 0; i < DevicesInfo.Length; i++)
            {
               if (DevicesInfo[i].Device.Equals(val))
                    return DevicesInfo[i];
            }
            return null;
        }

        public static string GetListOfDevice(this IDeviceType[] DevicesInfo)
        {
            // Reads element 0 first, so the array needs at least one entry; names A, B, C give
            // "A,B,C".
            string list = DevicesInfo[0].DeviceName;
            for (int i = 1; i < DevicesInfo.Length; i++)
            {
                list += "," + DevicesInfo[i].DeviceName;
            }
            return list;
        }
    }
}
