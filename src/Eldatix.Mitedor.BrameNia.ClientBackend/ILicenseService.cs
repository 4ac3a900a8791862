/*
 * Declares license operations keyed by serial number: fetch a license response, check all
 * licenses, request a license key with an optional machine id, and try to import license files,
 * reporting success as a bool.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend;

using System.Collections.Generic;
using System.Threading.Tasks;
using Notifications;
using Eldatix.Mitedor.BrameNia.Licensing.V2;

public interface ILicenseService
{
    Task<LicenseResponse> GetLicenseAsync(string serialNumber);

    Task CheckLicensesAsync();

    Task<string> RequestLicenseKeyAsync(string serialNumber, string? machineId = null);

    Task<bool> TryImportLicenseFileAsync(string? serialNumber = null, string? machineId = null);

    /// <summary>
    /// The overloads take either a sequence or a single request info; omitted optional arguments
    /// are null.
    /// </summary>
    Task<bool> TryImportLicenseFromFileAsync(IEnumerable<FileRequestInfo> licenseFileResponseFileRequestInfos,
        INotificationService? scopedNotificationService = null, string? serialNumber = null);

    Task<bool> TryImportLicenseFromFileAsync(FileRequestInfo licenseFileRequestInfo,
        INotificationService? scopedNotificationService = null, string? serialNumber = null);
}
