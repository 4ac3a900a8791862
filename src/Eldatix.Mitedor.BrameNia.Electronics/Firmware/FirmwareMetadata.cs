/*
 * Holds the descriptive metadata for one firmware release. Required fields are checked at
 * construction and every value is exposed read-only. The constructor with the bootloader argument
 * is the JSON constructor. The shorter overload forwards to it with a null bootloader version. The
 * bootloader version is stored as a string and is parsed into a semantic version only when read,
 * and that parsed form is left out of serialization.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using NuGet.Versioning;
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.Electronics.Firmware
{
    public class FirmwareMetadata
    {
        /// <summary>
        /// Because the bootloader version is null here, BootloaderSemanticVersion returns null for
        /// metadata built through this overload.
        /// </summary>
        public FirmwareMetadata(string name, SemanticVersion version, string description, string releaseNotes, DateTime releaseDate, string binaryHash, List<string> compatibleDeviceIds)
            : this(name, version, null, description, releaseNotes, releaseDate, binaryHash, compatibleDeviceIds)
        { }

        [JsonConstructor]
        public FirmwareMetadata(string name, SemanticVersion version, string bootloaderVersion, string description, string releaseNotes, DateTime releaseDate, string binaryHash, List<string> compatibleDeviceIds)
        {
            // An empty name is rejected the same way as null, while the description and release
            // notes may be null or empty.
            Name = !string.IsNullOrEmpty(name) ? name : throw new ArgumentException("Parameter should not be null or empty.", nameof(name));
            Version = version ?? throw new ArgumentNullException(nameof(version));
            BootloaderVersion = bootloaderVersion;
            Description = description;
            ReleaseNotes = releaseNotes;
            ReleaseDate = releaseDate;
            BinaryHash = !string.IsNullOrEmpty(binaryHash) ? binaryHash : throw new ArgumentException("Parameter should not be null or empty.", nameof(binaryHash));
            // A null device list is replaced with an empty list, so callers can enumerate it
            // without a null check.
            CompatibleDeviceIds = compatibleDeviceIds ?? new List<string>();
        }

        public string Name { get; }
        [JsonConverter(typeof(SemanticVersionJsonConverter))]
        public SemanticVersion Version { get; }
        public string BootloaderVersion { get; }
        [JsonIgnore]
        public SemanticVersion BootloaderSemanticVersion
        {
            get
            {
                // The string is parsed again on every read, so a malformed stored value throws
                // here and not in the constructor.
                if (!string.IsNullOrEmpty(BootloaderVersion))
                {
                    return SemanticVersion.Parse(BootloaderVersion);
                }

                return null;
            }
        }
        public string Description { get; }
        public string ReleaseNotes { get; }
        public DateTime ReleaseDate { get; }
        public string BinaryHash { get; }
        public List<string> CompatibleDeviceIds { get; }
    }
}
