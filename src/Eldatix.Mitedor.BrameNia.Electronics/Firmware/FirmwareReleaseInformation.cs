/*
 * Pairs a firmware file name with the main and bootloader versions taken from its metadata, and
 * orders releases by the main firmware version.
 */
using System;
using NuGet.Versioning;

namespace Eldatix.Mitedor.BrameNia.Electronics.Firmware
{
    internal class FirmwareReleaseInformation : IComparable<FirmwareReleaseInformation>
    {
        public FirmwareReleaseInformation(FirmwareMetadata metadata, string fileName)
        {
            Version = metadata.Version;
            BootloaderVersion = metadata.BootloaderSemanticVersion;
            // An empty file name also throws ArgumentNullException, not ArgumentException.
            FileName = !string.IsNullOrEmpty(fileName) ? fileName : throw new ArgumentNullException(nameof(fileName));
        }

        internal SemanticVersion Version { get; }
        internal SemanticVersion BootloaderVersion { get; }
        internal string FileName { get; }

        public int CompareTo(FirmwareReleaseInformation other)
        {
            // Releases with the same firmware version but different bootloader versions or file
            // names compare as equal.
            return Version.CompareTo(other?.Version);
        }
    }
}
