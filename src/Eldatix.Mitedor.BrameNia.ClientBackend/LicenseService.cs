/*
 * Wraps a LicenseManager built from validated options and drives license checks, key prompts and
 * license file imports through the notification service. CheckLicensesAsync runs on demand and
 * also whenever the network address changes or the network becomes available. It first updates
 * licenses, then works through stored activation requests: it fetches each license, prompting for
 * a key when the server asks for one, and tells the user the outcome. File imports share the same
 * one-slot semaphore as checks, so a check and an import do not run at the same time. Serial
 * numbers shown to the user are shortened according to their length.
 */
using System.Net.NetworkInformation;
using Eldatix.Mitedor.Common;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.Licensing;
using Eldatix.Mitedor.BrameNia.Licensing.V2;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using System.Threading;
using Microsoft.Extensions.Options;
using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    /// <summary>
    /// Implements ILicenseService on top of a single LicenseManager instance that is created in the
    /// constructor and exposed through Manager.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        /// <summary>
        /// Default channel for user prompts; a file import can swap in a caller-supplied service
        /// for just that call.
        /// </summary>
        private readonly INotificationService notificationService;
        /// <summary>
        /// Receives a status item for the duration of each license check.
        /// </summary>
        private readonly IStatusManager statusManager;
        public LicenseManager Manager { get; }
        /// <summary>
        /// Initial and maximum count of 1 makes this an async lock. CheckLicensesAsync and the
        /// single-file import acquire it; GetLicenseAsync and the key prompt do not.
        /// </summary>
        private readonly SemaphoreSlim checkingLicenseSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Validation runs before the manager is built, so an empty API base address or API key
        /// throws ArgumentException and leaves no manager and no network subscriptions. PublicKey
        /// is passed through without any check.
        /// </summary>
        public LicenseService(IOptions<LicenseManagerOptions> licenseManagerOptions,
            IStoragePathProvider storagePathProvider, ISystemInfoService systemInfoService,
            INotificationService notificationService, IStatusManager statusManager)
        {
            this.notificationService = notificationService;
            this.statusManager = statusManager;
            ValidateLicenseManagerOptions(licenseManagerOptions);

            var publicKey = licenseManagerOptions.Value.PublicKey;

            Manager = new LicenseManager(storagePathProvider.BasePath, systemInfoService.GetSystemId(),
                                         licenseManagerOptions.Value.ApiBaseAddress,
                                         licenseManagerOptions.Value.ApiKey, publicKey);

            // These are static events, so the handlers fire for every network change on the
            // machine while this instance is subscribed.
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged       += NetworkChange_NetworkAddressChanged;
        }

        /// <summary>
        /// Waits for any running check or import to finish, then shows a status item while licenses
        /// are updated. Pending activations are checked only after that update has completed.
        /// </summary>
        public async Task CheckLicensesAsync()
        {
            await checkingLicenseSemaphore.WaitAsync();
            var checkLicenseStatusItem = new StatusItem("key");
            statusManager.AddStatus(checkLicenseStatusItem);
            await Manager.TryUpdateLicensesAsync();
            await CheckPendingLicenseActivationsAsync();
            statusManager.RemoveStatus(checkLicenseStatusItem);
            checkingLicenseSemaphore.Release();
        }

        /// <summary>
        /// Each stored request is resolved one by one. The first response reporting no internet
        /// connection or a too-large clock difference ends the method early. That skips
        /// ClearLicenseActivationRequests, so the remaining requests are kept for the next check.
        /// </summary>
        private async Task CheckPendingLicenseActivationsAsync()
        {
            foreach (var request in LicenseActivationRequestDatabaseHandler.Instance
                                                                           .GetLicenseActivationRequests())
            {
                var licenseResponse = await GetLicenseAsync(request.SerialNumber);
                switch (licenseResponse.Status)
                {
                    case LicenseResponseStatus.NoInternetConnection:
                        return;

                    // The clock-difference notice uses Notify, which is not awaited, and the
                    // method stops at once instead of trying the remaining requests.
                    case LicenseResponseStatus.TimeDifferenceFromServerTooBig:
                        notificationService.Notify(this, KeyPhrase.License_Notification_TimeDifference_Title,
                                                   KeyPhrase.License_Notification_TimeDifference_Text,
                                                   null, NotificationPriority.Info);
                        return;
                }

                // Relies on the numeric order of LicenseResponseStatus: every value below
                // RequireKeyInput counts as a response carrying a license. A response still at
                // RequireKeyInput or above lands in the failure branch. For example, if the user
                // typed a wrong key, the single retry in GetLicenseAsync can return
                // RequireKeyInput again.
                if ((int) licenseResponse.Status < (int) LicenseResponseStatus.RequireKeyInput)
                {
                    // Relies on the order of LicenseStatus as well: Activated and every value
                    // above it count as a completed activation.
                    if (Manager.GetLicenseInformation(licenseResponse).Status >= LicenseStatus.Activated)
                    {
                        await notificationService.NotifyRequestOkAsync(this, null,
                                                                       KeyPhrase.License_Notification_ActivationCompleted_Title,
                                                                       KeyPhrase.License_Notification_ActivationCompleted_Text,
                                                                       NotificationPriority.CustomerInput,
                                                                       messageArguments: [ConvertToDisplaySerialNumber(request.SerialNumber)]);
                    }
                    else
                    {
                        await notificationService.NotifyRequestOkAsync(this, null,
                                                                       KeyPhrase.License_Notification_ActivationFailed_Title,
                                                                       KeyPhrase.License_Notification_ActivationFailed_Text,
                                                                       NotificationPriority.CustomerInput,
                                                                       messageArguments: [ConvertToDisplaySerialNumber(request.SerialNumber)]);
                    }
                }
                else
                {
                    await notificationService.NotifyRequestOkAsync(this, null,
                                                                   KeyPhrase.License_Notification_ActivationFailed_Title,
                                                                   KeyPhrase.License_Notification_ActivationFailed_Text,
                                                                   NotificationPriority.CustomerInput,
                                                                   messageArguments: [ConvertToDisplaySerialNumber(request.SerialNumber)]);
                }
            }

            // Reached only when the loop ends without an early return. All requests are then
            // removed, whether the user was told of success or of failure.
            LicenseActivationRequestDatabaseHandler.Instance.ClearLicenseActivationRequests();
        }

        /// <summary>
        /// Tries first with an empty key. Only when the server answers RequireKeyInput is the user
        /// prompted, and the license is requested once more with that key. The returned response
        /// can therefore still be RequireKeyInput.
        /// </summary>
        public async Task<LicenseResponse> GetLicenseAsync(string serialNumber)
        {
            var licenseResponse = await Manager.GetLicense(serialNumber, "");
            if (licenseResponse.Status == LicenseResponseStatus.RequireKeyInput)
            {
                var key = await RequestLicenseKeyAsync(serialNumber);
                licenseResponse = await Manager.GetLicense(serialNumber, key);
            }

            return licenseResponse;
        }

        /// <summary>
        /// The presence of machineId only selects which message text and arguments the prompt
        /// shows. Both branches normalize the answer the same way, for example "AB12-CD 34" becomes
        /// "AB12CD34". A null answer stays null.
        /// </summary>
        public async Task<string> RequestLicenseKeyAsync(string serialNumber, string machineId = null)
        {
            if (string.IsNullOrEmpty(machineId))
            {
                var key = await notificationService.NotifyRequestStringAsync(this, null, KeyPhrase.License_EnterKey_Title,
                                                          KeyPhrase.License_EnterKeyForSerial_Text,
                                                          NotificationPriority.CustomerInput, false,
                                                           messageArguments: [ConvertToDisplaySerialNumber(serialNumber)]);
                return key?.Replace(" ", string.Empty).Replace("-", string.Empty);
            }
            else
            {
                var key = await notificationService.NotifyRequestStringAsync(this, null, KeyPhrase.License_EnterKey_Title,
                                                          KeyPhrase.License_EnterKeyForSerialOrMachineId_Text,
                                                          NotificationPriority.CustomerInput, false,
                                                           messageArguments: new[] { ConvertToDisplaySerialNumber(serialNumber), machineId });
                return key?.Replace(" ", string.Empty).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Asks for a file restricted to the .license extension. A null answer returns false
        /// without importing. Passing null as the scoped service makes the import fall back to this
        /// class's own notification service.
        /// </summary>
        public async Task<bool> TryImportLicenseFileAsync(string serialNumber = null, string machineId = null)
        {
            var licenseFileResponseFileRequestInfos = await notificationService.NotifyRequestFileAsync(this, null,
                                                                                KeyPhrase.License_Notification_ImportLicenseFile_Title,
                                                                                KeyPhrase.License_Notification_ImportLicenseFile_Text,
                                                                                new[] { ".license" },
                                                                                false,
                                                                                messageArguments: [ConvertToDisplaySerialNumber(serialNumber)]);

            if (licenseFileResponseFileRequestInfos == null)
            {
                return false;
            }

            return await TryImportLicenseFromFileAsync(licenseFileResponseFileRequestInfos, null, serialNumber);
        }

        /// <summary>
        /// Imports every file even after one has succeeded. The guard only keeps a true from being
        /// overwritten by a later false, so the result is true when at least one file imported. A
        /// null or empty collection returns false. Each file takes the semaphore separately.
        /// </summary>
        public async Task<bool> TryImportLicenseFromFileAsync(IEnumerable<FileRequestInfo> licenseFileResponseFileRequestInfos,
            INotificationService scopedNotificationService = null, string serialNumber = null)
        {
            var result = false;

            if (licenseFileResponseFileRequestInfos?.Any() == true)
            {
                foreach (var licenseFileRequestInfo in licenseFileResponseFileRequestInfos)
                {
                    var importResult =
                        await TryImportLicenseFromFileAsync(licenseFileRequestInfo, scopedNotificationService, serialNumber);

                    if (!result)
                    {
                        result = importResult;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Holds the semaphore for the whole import and its notification. The finally block
        /// releases it even when the import or a prompt throws. Only ImportResult.Success yields
        /// true.
        /// </summary>
        public async Task<bool> TryImportLicenseFromFileAsync(FileRequestInfo licenseFileRequestInfo,
            INotificationService scopedNotificationService = null, string serialNumber = null)
        {
            var notificationService = scopedNotificationService ?? this.notificationService;
            await checkingLicenseSemaphore.WaitAsync();
            var importCompletedSuccessful = false;

            try
            {
                // serialNumber is handed to the manager, and the WrongSerialNumber case below
                // reports the expected serial next to the one found in the file.
                var importResult = Manager.TryImportLicense(licenseFileRequestInfo.FileStream, out var importedLicense,
                                                            serialNumber);
                // Any result not listed here produces no notification and returns false.
                switch (importResult)
                {
                    case ImportResult.Success:
                        await notificationService.NotifyRequestOkAsync(this, null,
                                                                       KeyPhrase.License_Notification_ImportFinished_Title,
                                                                       KeyPhrase.License_Notification_ImportFinished_Success_Text,
                                                                       NotificationPriority.CustomerInput,
                                                                       messageArguments: [ConvertToDisplaySerialNumber(importedLicense.Content.Capability.SerialNumber)]);
                        importCompletedSuccessful = true;
                        break;

                    case ImportResult.InvalidSignature:
                        await notificationService.NotifyRequestOkAsync(this, null,
                                                                       KeyPhrase.License_Notification_ImportFinished_Title,
                                                                       KeyPhrase.License_Notification_ImportFinished_Failed_Text,
                                                                       NotificationPriority.CustomerInput);
                        break;

                    case ImportResult.SystemClockOutOfSync:
                        await notificationService.NotifyRequestOkAsync(this, null,
                                                                       KeyPhrase.License_Notification_ImportFinished_Title,
                                                                       KeyPhrase.License_Notification_ImportFinished_FailedClock_Text,
                                                                       NotificationPriority.CustomerInput);
                        break;

                    case ImportResult.WrongSerialNumber:
                        await notificationService.NotifyRequestOkAsync(this, null,
                                                                       KeyPhrase.License_Notification_ImportFinished_Title,
                                                                       KeyPhrase.License_Notification_ImportFinished_FailedSerialNumber_Text,
                                                                       NotificationPriority.CustomerInput,
                                                                       messageArguments: new[]
                                                                       {
                                                                           ConvertToDisplaySerialNumber(serialNumber),
                                                                           ConvertToDisplaySerialNumber(importedLicense.Content.Capability.SerialNumber)
                                                                       });
                        break;

                    case ImportResult.InvalidFileFormat:
                        await notificationService.NotifyRequestOkAsync(this, null,
                                                                       KeyPhrase.License_Notification_ImportFinished_Title,
                                                                       KeyPhrase.License_Notification_ImportFinished_FailedFileFormat_Text,
                                                                       NotificationPriority.CustomerInput,
                                                                       messageArguments: [ConvertToDisplaySerialNumber(serialNumber)]);
                        break;
                }
            }
            finally
            {
                checkingLicenseSemaphore.Release();
            }

            return importCompletedSuccessful;
        }

        /// <summary>
        /// Checks only the two values needed to reach the license API; other option values are not
        /// inspected here.
        /// </summary>
        private static void ValidateLicenseManagerOptions(IOptions<LicenseManagerOptions> options)
        {
            if (string.IsNullOrEmpty(options.Value.ApiBaseAddress))
            {
                throw new ArgumentException("API base address cannot be null or empty.");
            }

            if (string.IsNullOrEmpty(options.Value.ApiKey))
            {
                throw new ArgumentException("API key cannot be null or empty.");
            }
        }

        /// <summary>
        /// A 20-character serial is cut to its last 9 characters, for example
        /// "ABCDEFGHIJKLMNOPQRST" becomes "LMNOPQRST". A 28-character serial keeps its last 6. Any
        /// other length is shown unchanged, and null or empty becomes an empty string, which lets
        /// callers pass an unknown serial straight into message arguments.
        /// </summary>
        private static string ConvertToDisplaySerialNumber(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                return string.Empty;
            }

            if (serialNumber.Length == 20)
            {
                return serialNumber[^9..];
            }

            if (serialNumber.Length == 28)
            {
                return serialNumber[^6..];
            }

            return serialNumber;
        }

        /// <summary>
        /// Every address change starts a full check. Because the check waits on the semaphore, a
        /// burst of events queues the checks so they run one after another rather than together.
        /// </summary>
        private async void NetworkChange_NetworkAddressChanged(object sender, System.EventArgs e)
        {
            // The level check avoids formatting the message when debug logging is off.
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Network address changed: {0}, {1}", sender, e);
            }

            await CheckLicensesAsync();
        }

        /// <summary>
        /// Only a change to available triggers a check; losing the network is logged and otherwise
        /// ignored.
        /// </summary>
        private async void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Network changed: {0}, {1}", sender, e.IsAvailable);
            }

            if (e.IsAvailable)
            {
                await CheckLicensesAsync();
            }
        }
    }
}
