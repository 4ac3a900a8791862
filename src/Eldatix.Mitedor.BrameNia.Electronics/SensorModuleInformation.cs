using System;
using NuGet.Versioning;

namespace Eldatix.Mitedor.BrameNia.Electronics
{
    public class SensorModuleInformation
    {
        public Guid GUID { get; set; }
        public FirmwareVersionInformation FirmwareVersion { get; set; } = new FirmwareVersionInformation();
        public SemanticVersion BootloaderVersion { get; set; }
        public int CpuClockSpeed { get; set; }

        /// <summary>
        /// The type of the device.
        /// </summary>
        public string DeviceType { get; set; }

        /// <summary>
        /// The electronics hardware version
        /// </summary>
        public ushort HardwareVersion { get; set; } = 1;
    }
}
