/*
 * Lets the user pick one or more files through the scoped notification service and routes each one
 * by its extension. License files go to the license service. Config files are verified, upgraded,
 * time-checked, optionally password-checked and then applied. Anything else gets an unknown-type
 * notice. ImportFileAsync drives the loop, ImportConfigurationAsync turns a stream into a
 * ConfigImportResult, and HandleConfigImport copies only the values the config actually carries
 * onto development and cloud sync settings, which may be persisted or session-only; after a config
 * is applied, ConfigurationImported is raised with the parsed configuration.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Localization;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;

public class ConfigurationImportService: IConfigurationImportService
{
    /// <summary>
    /// Resolved under the "Scoped" key. It serves the file picker, the password prompt and the
    /// result notices, and it is also passed to the license service during a license import.
    /// </summary>
    private readonly INotificationService scopedNotificationService;
    private readonly ISettingsManager settingsManager;
    private readonly ILicenseService licenseService;
    private readonly IStoragePathProvider storagePathProvider;
    private readonly IMachineService machineService;
    private readonly IExternalConnectivity externalConnectivity;
    private readonly IReceiveMachineInformation receiveMachineInformationService;

    /// <summary>
    /// Single filter entry passed to the file request; files are sorted by extension afterwards
    /// rather than by the picker.
    /// </summary>
    private static readonly string[] fileTypes = ["*"];

    /// <summary>
    /// Raised by OnConfigurationImported once every section of an accepted config has been applied,
    /// including session-only imports.
    /// </summary>
    public event EventHandler<ConfigurationImportedEventArgs>? ConfigurationImported;
    public event EventHandler<SpecificConfigurationImportedEventArgs>? SpecificConfigurationImported;

    /// <summary>
    /// The notification service is the keyed "Scoped" registration; every other dependency is
    /// resolved by its type.
    /// </summary>
    public ConfigurationImportService(
        [FromKeyedServices("Scoped")] INotificationService scopedNotificationService, 
        ISettingsManager settingsManager,
        ILicenseService licenseService,
        IStoragePathProvider storagePathProvider,
        IMachineService machineService, 
        IExternalConnectivity externalConnectivity,
        IReceiveMachineInformation receiveMachineInformationService)
    {
        this.scopedNotificationService = scopedNotificationService;
        this.settingsManager = settingsManager;
        this.licenseService = licenseService;
        this.storagePathProvider = storagePathProvider;
        this.machineService = machineService;
        this.externalConnectivity = externalConnectivity;
        this.receiveMachineInformationService = receiveMachineInformationService;
    }

    public async Task ImportFileAsync()
    {
        // A null result ends the import without any notice. Otherwise each returned file is
        // processed in turn, and any prompt it raises is awaited before the next file starts.
        var fileImports = await scopedNotificationService.NotifyRequestFileAsync(this, null, KeyPhrase.Import_File_Title, 
            KeyPhrase.Import_File_Text, fileTypes);

        if (fileImports == null)
        {
            return;
        }

        foreach (var fileImport in fileImports)
        {
            // EndsWith here is case-sensitive, so a name ending in ".LICENSE" or ".Config" falls
            // through to the unknown-file branch.
            if (fileImport.FileName.EndsWith(".license"))
            {
                //license file
                var success = await licenseService.TryImportLicenseFromFileAsync(fileImport, scopedNotificationService);
                // Only a successful license import is logged; a false result produces no log entry
                // here.
                if (success)
                {
                    Log.Write(LogLevel.Information, "Successfully imported license file.");
                }
            }
            else if (fileImport.FileName.EndsWith(".config"))
            {
                //config file
                var importResult = await ImportConfigurationAsync(fileImport.FileStream);
                // Only Success reaches the user, as an OK notice that names the file. Each failure
                // result is only logged, and only when the Error level is enabled, so a wrong
                // password (reported as Error) gives the user no message from this method. NotSet
                // does nothing.
                switch (importResult)
                {
                    case ConfigImportResult.NotSet:
                        break;
                    case ConfigImportResult.Success:
                        if (Log.CheckLogLevel(LogLevel.Information))
                        {
                            Log.Write(LogLevel.Information, "Imported config file successfully");
                        }

                        await scopedNotificationService.NotifyRequestOkAsync(this, null, KeyPhrase.Import_File_Title, 
                            KeyPhrase.Import_Notification_Success_Text,
                            NotificationPriority.CustomerInput, default, fileImport.FileName);
                        break;
                    case ConfigImportResult.InvalidFormat:
                        if (Log.CheckLogLevel(LogLevel.Error))
                        {
                            Log.Write(LogLevel.Error, "Config file invalid format");
                        }
                        break;
                    case ConfigImportResult.InvalidSignature:
                        if (Log.CheckLogLevel(LogLevel.Error))
                        {
                            Log.Write(LogLevel.Error, "Config file invalid signature");
                        }
                        break;
                    case ConfigImportResult.InvalidTime:
                        if (Log.CheckLogLevel(LogLevel.Error))
                        {
                            Log.Write(LogLevel.Error, "Config file invalid time");
                        }
                        break;
                    case ConfigImportResult.UpgradeFailed:
                        if (Log.CheckLogLevel(LogLevel.Error))
                        {
                            Log.Write(LogLevel.Error, "Config file upgrade failed");
                        }
                        break;
                    case ConfigImportResult.Error:
                        if (Log.CheckLogLevel(LogLevel.Error))
                        {
                            Log.Write(LogLevel.Error, "Config file error");
                        }
                        break;
                    case ConfigImportResult.WrongConfigValidityNumber:
                        if (Log.CheckLogLevel(LogLevel.Error))
                        {
                            Log.Write(LogLevel.Error, "Config file wrong validity number");
                        }
                        break;
                }
            }
            else
            {
                //unknown file.
                await scopedNotificationService.NotifyRequestOkAsync(this, null, KeyPhrase.Import_File_Title, 
                    KeyPhrase.Unknown_File_Type, NotificationPriority.CustomerInput);
            }
        }
    }

    /// <summary>
    /// The function to read a config file from a stream and import the applicable setting, to the extent that is possible.
    /// </summary>
    private async Task<ConfigImportResult> ImportConfigurationAsync(Stream stream)
    {
        // Verifies the stream content. Unless verification reports Success and yields a
        // configuration, its result is returned unchanged and nothing is applied.
        var importResult = ConfigImport.CreateAndVerifyFromStream(stream, out var configuration);
        if (importResult == ConfigImportResult.Success && configuration != null)
        {
            try
            {
                // Upgrade runs before the time, validity and password checks so those checks see
                // the upgraded config; any exception from it becomes UpgradeFailed.
                configuration.Upgrade();
            }
            catch 
            {
                return ConfigImportResult.UpgradeFailed;
            }

            try
            {
                // The checks nest in a fixed order and the first failure decides the result: time
                // window, then validity number, then password. Example: a config inside its time
                // window with ConfigValidityNumber 0 yields WrongConfigValidityNumber without
                // prompting for a password.
                if (ConfigImport.CheckValidTime(configuration))
                {
                    if (configuration.ConfigValidityNumber >= 1)
                    {
                        var validPassword = true;
                        // A missing IsPasswordRequired counts as required, so only an explicit
                        // false skips the prompt. The entered text must equal the value from
                        // ConfigImport.GetPassword exactly, and a mismatch maps to Error.
                        if (configuration.IsPasswordRequired ?? true)
                        {
                            var enteredPassword = await scopedNotificationService.NotifyRequestStringAsync(this, null, KeyPhrase.Notification_Request_Password_Title, KeyPhrase.Notification_Request_Password_Text, NotificationPriority.CustomerInput, true);
                            var correctPassword = ConfigImport.GetPassword(configuration);
                            validPassword = enteredPassword == correctPassword;
                        }
                        if (validPassword)
                        {
                            // Settings are applied only after every check has passed. An exception
                            // thrown while applying is caught below and reported as Error,
                            // possibly after some sections were already changed.
                            HandleConfigImport(configuration);

                            if (Log.CheckLogLevel(LogLevel.Information))
                            {
                                Log.Write(LogLevel.Information, 
                                        "Imported config file with id: {0}", 
                                        configuration.ConfigId);
                            }
                        }
                        else 
                        {
                            importResult = ConfigImportResult.Error;
                        }
                    }
                    else 
                    {
                        importResult = ConfigImportResult.WrongConfigValidityNumber;
                    }
                }
                else 
                {
                    importResult = ConfigImportResult.InvalidTime;
                }
            }
            catch 
            {
                importResult = ConfigImportResult.Error;
            }
        }
        return importResult;
    }

    /// <summary>
    /// Applies each section that is present independently; null sections are left alone, and inside
    /// a section only values that are set overwrite the current ones.
    /// </summary>
    private void HandleConfigImport(Config configuration)
    {
        // The specific config is handled before the development and cloud sync sections, and it
        // reads and saves persistent settings regardless of IsSessionOnly.
        if (configuration.SpecificConfig != null)
        {
            //Call specific action.
            HandleSpecificConfiguration(configuration.SpecificConfig);
        }

        if (configuration.Development != null)
        {
            DevelopmentSettings dev;
            // A session-only import edits the session copy and skips the SaveSettings call at the
            // end of this section. Any other value, including null, edits the persistent settings
            // and saves them.
            if (configuration.IsSessionOnly == true)
            {
                dev = settingsManager.GetSessionOnlySettings<DevelopmentSettings>();
            }
            else 
            {
                dev = settingsManager.GetSettings<DevelopmentSettings>();
            }

            if (configuration.Development.IsPlaygroundPageEnabled != null)
            {
                dev.IsPlaygroundPageEnabled = configuration.Development.IsPlaygroundPageEnabled.Value;
                // Expiry is set relative to the moment of import in UTC: with a ValidDuration of 2
                // hours and an import at 10:00 UTC, the page expires at 12:00 UTC. Without a
                // duration, the earlier expiration date stays as it was.
                if (configuration.ValidDuration != null)
                {
                    dev.PlaygroundPageExpirationDate = DateTime.UtcNow + configuration.ValidDuration.Value;
                }
            }

            if (configuration.Development.IsBetaPageEnabled != null)
            {
                dev.IsBetaPageEnabled = configuration.Development.IsBetaPageEnabled.Value;
            }

            if (configuration.Development.DebugLogLevel != null)
            {
                // The previous level is kept so that a persistent import opens a new log file only
                // when the level really changes and is above Disabled. Example: going from Warning
                // to Debug adds a writer, while Debug to Debug does not.
                var oldLogLevel = dev.DebugLogLevel;
                dev.DebugLogLevel = configuration.Development.DebugLogLevel.Value;
                
                if (configuration.ValidDuration != null)
                {
                    dev.DebugLogLevelExpirationDate = DateTime.UtcNow + configuration.ValidDuration.Value;
                }

                // A session-only import adds a file writer whenever a level is given, even if the
                // level is unchanged. The file name uses local time while the expirations use UTC,
                // and the opened stream is handed to the writer without being closed here.
                if (configuration.IsSessionOnly == true)
                {
                    var logFileStream = File.Open(storagePathProvider.GetPathForFile($"BlazorAppWPF_FromConfig_{DateTime.Now:yyyyMMdd_HHmmss}.log", "logs"), FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    Log.AddLogWriter(new StreamLogWriter(dev.DebugLogLevel.Value, logFileStream));
                    Log.Write(LogLevel.Information, "Added session only log writer with log level {0} from config file", dev.DebugLogLevel.Value);
                }
                else if (oldLogLevel != dev.DebugLogLevel && dev.DebugLogLevel > LogLevel.Disabled)
                {
                    var logFileStream = File.Open(storagePathProvider.GetPathForFile($"BlazorAppWPF_FromConfig_{DateTime.Now:yyyyMMdd_HHmmss}.log", "logs"), FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    Log.AddLogWriter(new StreamLogWriter(dev.DebugLogLevel.Value, logFileStream));
                    Log.Write(LogLevel.Information, "Added log writer with log level {0} from config file", dev.DebugLogLevel.Value);
                }
            }

            if (configuration.Development.IsRenreriaDevelopmentEnabled != null)
            {
                dev.IsRenreriaDevelopmentEnabled = configuration.Development.IsRenreriaDevelopmentEnabled.Value;
            }

            // Saved once, after every development value has been set.
            if (configuration.IsSessionOnly != true)
            {
                settingsManager.SaveSettings(dev);
            }
        }

        // Cloud sync values are merged the same way as the development values. Text fields
        // overwrite only when non-empty, so a config cannot clear a stored account name or
        // endpoint, and the numeric retry values overwrite only when present.
        if (configuration.AzureCutFileSyncSettings != null)
        {
            AzureCutFileSyncSettings azureCutFileSyncSettings;
            if (configuration.IsSessionOnly == true)
            {
                azureCutFileSyncSettings = settingsManager.GetSessionOnlySettings<AzureCutFileSyncSettings>();
            }
            else
            {
                azureCutFileSyncSettings = settingsManager.GetSettings<AzureCutFileSyncSettings>();
            }

            if (configuration.AzureCutFileSyncSettings.IsEnabled != null)
            {
                azureCutFileSyncSettings.IsEnabled = configuration.AzureCutFileSyncSettings.IsEnabled.Value;
            }

            if (!string.IsNullOrEmpty(configuration.AzureCutFileSyncSettings.AzureBlobStorageAccountName))
            {
                azureCutFileSyncSettings.AzureBlobStorageAccountName = configuration.AzureCutFileSyncSettings.AzureBlobStorageAccountName;
            }

            if (!string.IsNullOrEmpty(configuration.AzureCutFileSyncSettings.AzureBlobStorageContainerName))
            {
                azureCutFileSyncSettings.AzureBlobStorageContainerName = configuration.AzureCutFileSyncSettings.AzureBlobStorageContainerName;
            }

            if (!string.IsNullOrEmpty(configuration.AzureCutFileSyncSettings.AzureBlobStorageBlobServiceEndpoint))
            {
                azureCutFileSyncSettings.AzureBlobStorageBlobServiceEndpoint = configuration.AzureCutFileSyncSettings.AzureBlobStorageBlobServiceEndpoint;
            }

            if (!string.IsNullOrEmpty(configuration.AzureCutFileSyncSettings.CosmosDbEndpoint))
            {
                azureCutFileSyncSettings.CosmosDbEndpoint = configuration.AzureCutFileSyncSettings.CosmosDbEndpoint;
            }

            if (!string.IsNullOrEmpty(configuration.AzureCutFileSyncSettings.CosmosDbDatabaseName))
            {
                azureCutFileSyncSettings.CosmosDbDatabaseName = configuration.AzureCutFileSyncSettings.CosmosDbDatabaseName;
            }

            if (!string.IsNullOrEmpty(configuration.AzureCutFileSyncSettings.CosmosDbContainerName))
            {
                azureCutFileSyncSettings.CosmosDbContainerName = configuration.AzureCutFileSyncSettings.CosmosDbContainerName;
            }

            if (!string.IsNullOrEmpty(configuration.AzureCutFileSyncSettings.CosmosDbPartitionKeyPath))
            {
                azureCutFileSyncSettings.CosmosDbPartitionKeyPath = configuration.AzureCutFileSyncSettings.CosmosDbPartitionKeyPath;
            }

            if (configuration.AzureCutFileSyncSettings.CosmosDbMaxRetryAttempts != null)
            {
                azureCutFileSyncSettings.CosmosDbMaxRetryAttempts = configuration.AzureCutFileSyncSettings.CosmosDbMaxRetryAttempts.Value;
            }

            if (configuration.AzureCutFileSyncSettings.CosmosDbMaxRetryWaitTimeSeconds != null)
            {
                azureCutFileSyncSettings.CosmosDbMaxRetryWaitTimeSeconds = configuration.AzureCutFileSyncSettings.CosmosDbMaxRetryWaitTimeSeconds.Value;
            }

            // Follows the same session-only rule as the development section: changes stay in the
            // session copy and are not saved.
            if (configuration.IsSessionOnly != true)
            {
                settingsManager.SaveSettings(azureCutFileSyncSettings);
            }
        }

        // Raised whenever all checks passed, even if the config carried no section at all.
        OnConfigurationImported(configuration);
    }

    private void OnConfigurationImported(Config configuration)
    {
        ConfigurationImported?.Invoke(this, new ConfigurationImportedEventArgs(configuration));
    }

    /// <summary>
    /// Only SilentToolsConfig is recognized; any other ISpecificConfig type falls through and
    /// changes nothing.
    /// </summary>
    private void HandleSpecificConfiguration(ISpecificConfig specificConfiguration)
    {
        //First check if it is a Silent Tools config
        if (specificConfiguration is SilentToolsConfig silentToolsConfig)
        {
            if (silentToolsConfig.IsAuxSignalExportEnabled != null)
            {
                // Nothing changes unless the manufacturer name received from the machine equals
                // the name registered for WflId; a missing name, where ManufacturerName is null,
                // also skips the whole block.
                if (receiveMachineInformationService.ManufacturerName?.ReceivedValue == MachineToolMakers.GetName(MachineToolMakers.WflId))
                {
                    //Change in local settings.
                    var toolsMachineSettings = settingsManager.GetSettings<ExternalConnectivity.Configuration.ToolsMachineSettings>();
                    toolsMachineSettings.IsAuxSignalExportEnabled = silentToolsConfig.IsAuxSignalExportEnabled.Value;
                    settingsManager.SaveSettings(toolsMachineSettings);

                    //Change External Connectivity Settings.
                    var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivity.Configuration.ExternalConnectivitySettings>();

                    // Selects the persisted service configs whose ServiceType matches the
                    // MachineManagerCpc1 GUID; the GUID string is parsed again for each element
                    // compared.
                    var serviceConfigs = externalConnectivitySettings.ServiceConfigs.Values.Where(static sc => sc.ServiceType == Guid.Parse(MachineManagerCpc1.ServiceTypeGuidString)).ToList();
                    foreach (var serviceConfig in serviceConfigs)
                    {
                        // Each of the four data streams gets a 50 ms minimum period between
                        // updates, while ToolConnectedAndReady is switched on or off but gets no
                        // period. Missing dictionaries are created first so that the indexer
                        // assignments never hit null.
                        var minUpdate = TimeSpan.FromMilliseconds(50);

                        serviceConfig.SendDataMinimumPeriodBetweenUpdates ??= [];
                        serviceConfig.SendDataMinimumPeriodBetweenUpdates[nameof(ISendDataStream.Temperature)] = minUpdate;
                        serviceConfig.SendDataMinimumPeriodBetweenUpdates[nameof(ISendDataStream.Load)] = minUpdate;
                        serviceConfig.SendDataMinimumPeriodBetweenUpdates[nameof(ISendDataStream.SurfaceFinish)] = minUpdate;
                        serviceConfig.SendDataMinimumPeriodBetweenUpdates[nameof(ISendDataStream.Vibration)] = minUpdate;

                        serviceConfig.EnabledFunctions ??= [];
                        serviceConfig.EnabledFunctions[nameof(ISendDataStream.Temperature)] = silentToolsConfig.IsAuxSignalExportEnabled.Value;
                        serviceConfig.EnabledFunctions[nameof(ISendDataStream.Load)] = silentToolsConfig.IsAuxSignalExportEnabled.Value;
                        serviceConfig.EnabledFunctions[nameof(ISendDataStream.SurfaceFinish)] = silentToolsConfig.IsAuxSignalExportEnabled.Value;
                        serviceConfig.EnabledFunctions[nameof(ISendDataStream.Vibration)] = silentToolsConfig.IsAuxSignalExportEnabled.Value;

                        serviceConfig.EnabledFunctions[nameof(ISendStatus.ToolConnectedAndReady)] = silentToolsConfig.IsAuxSignalExportEnabled.Value;
                    }
                    
                    // Applies the same switch to the live stream and status instances of that
                    // service type, so running instances follow the saved setting. Members that
                    // don't implement ICanSetEnabled are skipped by the null-conditional call.
                    var sendDataStreams = externalConnectivity.SendDataStreams.Where(static sds => sds is IExternalService externalService && externalService.ServiceType == Guid.Parse(MachineManagerCpc1.ServiceTypeGuidString)).ToList();
                    foreach (var extService in sendDataStreams)
                    {
                        (extService.Temperature as ICanSetEnabled)?.SetIsEnabled(silentToolsConfig.IsAuxSignalExportEnabled.Value);
                        (extService.Load as ICanSetEnabled)?.SetIsEnabled(silentToolsConfig.IsAuxSignalExportEnabled.Value);
                        (extService.SurfaceFinish as ICanSetEnabled)?.SetIsEnabled(silentToolsConfig.IsAuxSignalExportEnabled.Value);
                        (extService.Vibration as ICanSetEnabled)?.SetIsEnabled(silentToolsConfig.IsAuxSignalExportEnabled.Value);
                    }

                    var sendStatuses = externalConnectivity.SendStatuses.Where(static sds => sds is IExternalService externalService && externalService.ServiceType == Guid.Parse(MachineManagerCpc1.ServiceTypeGuidString)).ToList();
                    foreach (var extService in sendStatuses)
                    {
                        (extService.ToolConnectedAndReady as ICanSetEnabled)?.SetIsEnabled(silentToolsConfig.IsAuxSignalExportEnabled.Value);
                    }

                    // Saved once, after all matching service configs have been updated.
                    settingsManager.SaveSettings(externalConnectivitySettings);

                    // A status notification is added only when export is turned on; turning it off
                    // neither adds nor removes one here. When StatusItem is null, the notification
                    // is skipped.
                    if (silentToolsConfig.IsAuxSignalExportEnabled.Value)
                    {
                        machineService.StatusItem?.NotificationsAdd(new ClientBackend.Status.StatusNotification(
                            "arrow_outward",
                            SilentToolsKeyPhrase.Machine_Aux_Enabled_Title,
                            SilentToolsKeyPhrase.Machine_Aux_Enabled_Text));
                    }
                }
            }
        }
    }
}
