/*
 * Gathers host and application details for the rest of the app: display name, version, operating
 * system, host name, whether it runs from an installed MSIX package, and a per-device identifier.
 * The constructor fixes the name and package flag once and then logs every property, so the
 * computed properties are evaluated there as well as on each later read. GetSystemId builds the
 * identifier from a WinRT buffer on its first call and caches it. SaveSystemId writes a given
 * identifier into an encrypted file under the storage provider's base path, so the provider must
 * be set before it is used.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using NuGet.Versioning;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using System.Security.Cryptography;

namespace WpfAppRunner
{
    public class SystemInfoService : ISystemInfoService
    {
        private readonly Eldatix.Mitedor.Common.IStoragePathProvider storagePathProvider;
        /// <summary>
        /// Base64 form of the identifier, filled by the first GetSystemId call and returned
        /// unchanged afterwards.
        /// </summary>
        private string? systemId;

        public SystemInfoService(Eldatix.Mitedor.Common.IStoragePathProvider storagePathProvider)
        {
            // Package.Current throws InvalidOperationException when the process has no package
            // identity, so the catch branch also detects that the app runs unpackaged.
            try
            {
                SoftwareName = Windows.ApplicationModel.Package.Current.DisplayName;
                IsRunningInstalledMsixPackage = true;
            }
            catch (InvalidOperationException)
            {
                SoftwareName = Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.AppInformation.AppTitle ?? string.Empty;
                IsRunningInstalledMsixPackage = false;
            }

            if (Eldatix.Mitedor.Common.Logging.Log.CheckLogLevel(Eldatix.Mitedor.Common.Logging.LogLevel.Always))
            {
                Eldatix.Mitedor.Common.Logging.Log.Write(Eldatix.Mitedor.Common.Logging.LogLevel.Always, "Application name: {0}", SoftwareName);
                Eldatix.Mitedor.Common.Logging.Log.Write(Eldatix.Mitedor.Common.Logging.LogLevel.Always, "Application version: {0}", SoftwareVersion);
                Eldatix.Mitedor.Common.Logging.Log.Write(Eldatix.Mitedor.Common.Logging.LogLevel.Always, "Operating system: {0}", OperatingSystem);
                Eldatix.Mitedor.Common.Logging.Log.Write(Eldatix.Mitedor.Common.Logging.LogLevel.Always, "Device name: {0}", DeviceName);
                Eldatix.Mitedor.Common.Logging.Log.Write(Eldatix.Mitedor.Common.Logging.LogLevel.Always, "Is running installed MSIX package: {0}", IsRunningInstalledMsixPackage);
            }

            this.storagePathProvider = storagePathProvider;
        }

        public string OperatingSystem => RuntimeInformation.OSDescription;

        public SemanticVersion SoftwareVersion
        {
            get
            {
                var version = AppInformation.AppVersion;
                if (!string.IsNullOrEmpty(version))
                {
                    var mainVersionNumbers = version.Split('.').ToList();
                    if (mainVersionNumbers.Count == 4)
                    {
                        return new SemanticVersion(
                            int.Parse(mainVersionNumbers[0]),
                            int.Parse(mainVersionNumbers[1]),
                            int.Parse(mainVersionNumbers[2]),
                            mainVersionNumbers[3].Substring(0, mainVersionNumbers[3].IndexOf('+')));
                    }
                }

                return new SemanticVersion(0, 0, 0);
            }
        }

        public string SoftwareName { get; }

        public string DeviceName => System.Net.Dns.GetHostName();

        public bool IsRunningInstalledMsixPackage { get; }

        public string GetSystemId()
        {
            if (systemId == null)
            {
                using var stream = new System.IO.MemoryStream();
                GetSystemIdBuffer().AsStream().CopyTo(stream);
                systemId = Convert.ToBase64String(stream.ToArray());
            }

            return systemId;
        }

        private static Windows.Storage.Streams.IBuffer GetSystemIdBuffer()
        {
            // A Source of None means no publisher-scoped id could be obtained, so the
            // package-specific hardware token is used instead.
            var systemId = Windows.System.Profile.SystemIdentification.GetSystemIdForPublisher();
            if (systemId.Source != Windows.System.Profile.SystemIdentificationSource.None)
            {
                return systemId.Id;
            }
            else
            {
                var id = Windows.System.Profile.HardwareIdentification.GetPackageSpecificToken(null).Id;
                return id;
            }
        }

        /// <summary>
        /// Returns false instead of throwing: any failure while creating, encrypting or writing the
        /// file is logged at Error level.
        /// </summary>
        public bool SaveSystemId(string systemId)
        {
            try
            {
                // The name is generated from a fixed string, and File.Create truncates any
                // existing file of that name.
                var fileName = Eldatix.Mitedor.Common.EncryptedFile.GenerateHashedFileName(string.Concat("system_id.dat", "migrate"));
                using var stream = File.Create(Path.Combine(storagePathProvider.BasePath, fileName));
                var salt = ConfigurationHelper.GetSeed(0, 16, "SEED_PLACEHOLDER");
                var iv = ConfigurationHelper.GetSeed(0, 32, "SEED_PLACEHOLDER");
                using var cryptoStream = Eldatix.Mitedor.Common.EncryptedFile.OpenStreamForWrite(stream, salt, iv);
                // The identifier is stored as UTF-8 bytes, and the encrypting stream is flushed
                // and closed before the outer file stream is disposed by its using declaration.
                cryptoStream.Write(System.Text.Encoding.UTF8.GetBytes(systemId));
                cryptoStream.Flush();
                cryptoStream.Close();
                return true;
            }
            catch (Exception ex)
            {
                Eldatix.Mitedor.Common.Logging.Log.Write(Eldatix.Mitedor.Common.Logging.LogLevel.Error, "Failed to save system ID: {0}", ex);
                return false;
            }
        }
    }
}
