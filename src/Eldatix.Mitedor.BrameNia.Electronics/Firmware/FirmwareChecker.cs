/*
 * Extension methods that rate a sensor module's reported firmware and bootloader versions against
 * the versions bundled for its module type. Both follow one rule: a lower version with equal Major
 * and Minor is an optional update, any other lower version is a required one, and an equal or
 * higher version is Ok.
 */
using System.Runtime.CompilerServices;

namespace Eldatix.Mitedor.BrameNia.Electronics.Firmware
{
    public static class FirmwareChecker
    {
        public static FirmwareState CheckFirmware(this ISensorModule sensorModule)
        {
            var moduleFirmwareVersion = sensorModule.Information.FirmwareVersion;
            var bundledFirmware = sensorModule.SpecificSensorModule?.GetBundledFirmwareVersion();
            // Without a bundled version (including a null SpecificSensorModule) or a reported
            // module version there is nothing to compare, so the state is Unknown.
            if (bundledFirmware?.FirmwareVersion == null || moduleFirmwareVersion.Version == null)
            {
                return FirmwareState.Unknown;
            }

            if (moduleFirmwareVersion.Version < bundledFirmware.FirmwareVersion)
            { 
                // Example: module 1.2.3 against bundled 1.2.5 gives UpdateAvailable; module 1.1.9
                // against bundled 1.2.0 gives UpdateRequired.
                if (moduleFirmwareVersion.Version.Major == bundledFirmware.FirmwareVersion.Major && moduleFirmwareVersion.Version.Minor == bundledFirmware.FirmwareVersion.Minor)
                {
                    // Old, but compatible
                    return FirmwareState.UpdateAvailable;
                }

                // Old and not compatible, i.e. needs update
                return FirmwareState.UpdateRequired;
            }

            return FirmwareState.Ok;
        }

        public static FirmwareState CheckBootloader(this ISensorModule sensorModule)
        {
            var moduleBootloaderVersion = sensorModule.Information.BootloaderVersion;
            // Unlike the firmware check, a module that reports no bootloader version counts as Ok,
            // and the bundled version is not even looked up.
            if (moduleBootloaderVersion == null)
            {
                // No bootloader version available.
                return FirmwareState.Ok;
            }

            var bundledFirmware = sensorModule.SpecificSensorModule?.GetBundledFirmwareVersion();
            if (bundledFirmware?.BootloaderVersion == null)
            {
                return FirmwareState.Unknown;
            }

            if (moduleBootloaderVersion < bundledFirmware.BootloaderVersion)
            {
                if (moduleBootloaderVersion.Major == bundledFirmware.BootloaderVersion.Major && moduleBootloaderVersion.Minor == bundledFirmware.BootloaderVersion.Minor)
                {
                    // Old, but compatible
                    return FirmwareState.UpdateAvailable;
                }

                // Old and not compatible, i.e. needs update
                return FirmwareState.UpdateRequired;
            }

            return FirmwareState.Ok;
        }
    }
}
