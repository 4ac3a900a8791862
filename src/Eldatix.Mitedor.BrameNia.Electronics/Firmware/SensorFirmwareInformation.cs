/*
 * Collects firmware and bootloader versions, build dates and build configurations for a sensor,
 * along with per-device model and firmware entries. ToString builds a one-line summary from them.
 * Build dates are not part of that summary.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json;
using NuGet.Versioning;
using System;

namespace Eldatix.Mitedor.BrameNia.Electronics.Firmware
{
    public class SensorFirmwareInformation
    {
        public SemanticVersion FirmwareVersion { get; set; }
        public DateTime? FirmwareBuildDate { get; set; }
        public string? FirmwareBuildConfiguration { get; set; }

        public SemanticVersion BootloaderVersion { get; set; }
        public DateTime? BootloaderBuildDate { get; set; }
        public string? BootloaderBuildConfiguration { get; set; }

        public List<DeviceInformation> Devices { get; set; } = [];


        public override string ToString()
        {
            string bootLoader = null;
            string modules = null;

            // The bootloader part is added only when a version exists. Its configuration is
            // appended after a dash only when it is non-empty.
            if (BootloaderVersion != null)
            {
                if (string.IsNullOrEmpty(BootloaderBuildConfiguration))
                {
                    bootLoader = "Boot: " + BootloaderVersion;
                }
                else
                {
                    bootLoader = "Boot: " + BootloaderVersion + "-" + BootloaderBuildConfiguration;
                }
            }

            if (Devices.Count > 0)
            {
                modules = string.Join(", ", Devices.Select(d => d.Model + ": " + d.FirmwareVersion));
            }

            // Parts left null turn into empty text, and Trim removes the trailing spaces this
            // leaves. For example, version 2.1.0 with configuration Release, no bootloader and no
            // devices gives "FW: 2.1.0-Release".
            return $"FW: {FirmwareVersion}-{FirmwareBuildConfiguration} {bootLoader} {modules}".Trim();
        }
    }
}
