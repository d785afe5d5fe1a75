using System;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Types;

namespace Ru.RenleRen.Common.Devices
{

    /// <summary>
    /// Describes a device kind; DeviceName and Mnemonic come from attributes on the Device value.
    /// </summary>
    public abstract class DeviceInfo : IDeviceType
    {
        public Device Device { get; set; }

        public abstract DeviceType Type { get; }

        /// <summary>
        /// A device is a container only if it has at least one sectioning schema.
        /// </summary>
        public bool CanBeContainer { get { return SectionSchemas.Length > 0; } }        // Can this device be container?

        public bool HasReverseIO { get; set; }                                          // Does device have a reverse I/O?  

        public string DeviceName { get { return AttributeHelpers.GetDeviceName(Device); } }        // Name of device

        public string Mnemonic { get { return AttributeHelpers.GetDeviceMnemonic(Device); } }        // Mnemonic of device

        public SectionSchemas[] SectionSchemas { get; set; } = new SectionSchemas[0];      // Possible schemes of interleaving (primary devices only)

        public MakeInterlace ToPhysical;    // формула перевода виртуальных блоков в физические (если нет, перевод виртуального адреса в физический блок - тождество)
        /// <summary>
        /// When ToPhysical is null, virtual blocks map to physical blocks one to one.
        /// </summary>
        public bool IsInterlaced { get { return ToPhysical.IsNotNull(); } }

        public FSInfo[]     FSInfos { get; set; }             // File systems supported

        public abstract ushort BlockSize { get; }       // размер блока

        protected DeviceInfo() { }
    }
}
