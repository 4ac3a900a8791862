/*
 * Imports a CPC1 machine configuration XML uploaded through a Blazor file input and fills the
 * form's Settings model from it. LoadNewFileAsync rejects oversized uploads, copies the upload to
 * a fixed temp file and hands that path to TryGetConfigurationFromFile. Only when parsing succeeds
 * does it record the file name and temp path and notify the edit context. OnInitialized runs the
 * same parsing for an already stored configuration path so the form opens with its values.
 */
using Microsoft.AspNetCore.Components.Forms;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using LogLevel = Eldatix.Mitedor.Common.Logging.LogLevel;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;

public partial class MachineManagerCpc1Configuration : GenericServiceConfig<MachineManagerCpc1, MachineManagerCpc1ConfigModel>
{
    [Inject(Key = "Scoped")] public required INotificationService ScopedNotificationService { get; set; }

    [Inject] public required IStoragePathProvider StoragePathProvider { get; set; }

    [Inject] public required ISettingsManager SettingsManager { get; set; }
    
    private string? importedFileName;
    
    private async Task LoadNewFileAsync(InputFileChangeEventArgs eventArgs)
    {
        // This limit is checked against the reported size and also passed to OpenReadStream, which
        // throws if the stream exceeds it.
        const int maxFileSizeBytes = 64_000;
        var fileSize = eventArgs.File.Size;
        // Every import writes to this same name, so a new upload overwrites the previous temp
        // file.
        const string tempFilename = "tmp_MachineConfig.xml";
        var tempFilePath = StoragePathProvider.GetTempPathForFile(tempFilename);

        // Returns before anything is written to disk.
        if (fileSize > maxFileSizeBytes)
        {
            ScopedNotificationService.Notify(this, R["AdvancedMachine_ImportConfiguration.Text"], R["Machine_Notification_InvalidConfiguration_Text"]);
            return;
        }
        
        // Copying file to blazor storage
        await using (var fs = new FileStream(tempFilePath, FileMode.Create))
        {
            await eventArgs.File.OpenReadStream(maxFileSizeBytes).CopyToAsync(fs);
        }

        // Try read file and update configuration
        if (!TryGetConfigurationFromFile(tempFilePath))
        {
            ScopedNotificationService.Notify(this, R["AdvancedMachine_ImportConfiguration.Text"], R["Machine_Notification_InvalidConfiguration_Text"]);

            try
            {
                // The temp file is removed only when parsing fails; a delete error is logged and
                // not rethrown.
                File.Delete(tempFilePath);
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.Error, "Could not delete file: " + e.Message);
            }
            return;
        }

        // These are set only after a successful parse, and NotifyFieldChanged marks the path as
        // modified for validation.
        importedFileName = eventArgs.File.Name;
        Settings.TempConfigurationXmlFilePath = tempFilePath;
        EditContext?.NotifyFieldChanged(EditContext.Field(nameof(Settings.TempConfigurationXmlFilePath)));
    }

    private bool TryGetConfigurationFromFile(string configFilePath)
    {
        Log.Write(LogLevel.Trace, "Trying to get CPC1 configuration from file \"{0}\"", configFilePath);
        // The lookup key is the service id as a string; with no entry, Settings is left untouched.
        if (!SettingsManager.GetSettings<ExternalConnectivitySettings>().ServiceConfigs.TryGetValue(this.ExternalService.Id.ToString(), out var serviceConfig))
            return false;

        // ??= stores a new settings object when SpecificConfig is null; if it holds another type,
        // `as` gives null and the method fails.
        var settings = (serviceConfig.SpecificConfig ??= new MachineManagerCpc1Settings()) as MachineManagerCpc1Settings;
        if (settings is null)
            return false;

        // The reader receives the settings object; the units and flag copied below are read back
        // from it.
        if (!MachineManagerCpc1.TryReadConfigurationFromFile(configFilePath, out var configuration, settings))
            return false;

        // A null unit becomes the enum's default value.
        Settings.LengthUnit = settings.LengthUnit ?? default;
        Settings.TemperatureUnit = settings.TemperatureUnit ?? default;
        Settings.IsUnitsReadFromConfigFile = settings.IsUnitsReadFromConfigFile;
        Settings.Manufacturer = GetManufacturerNameFromConfiguration(configuration);
        Settings.ModelNumber = configuration.MachineData?.ModelNumber ?? R["Common_NotSpecified"]!;
        Settings.AvailableChannels.Clear();
        // The channel list is replaced by the indices of the acknowledged-action configurations,
        // or left empty if the layout or list is missing.
        Settings.AvailableChannels.AddRange(configuration.SignalLayout?.ToMachineAcknowledgedActionConfigurations?.Select(c => c.Index) ?? []);

        // The stored channel is kept only if it is available; for example, stored 5 with channels
        // [2, 3] gives 2. With no channels, it passes through unchanged, even if null.
        var actionChannel = settings.ActionChannelIndex;
        if (Settings.AvailableChannels.Count > 0)
        {
            if (actionChannel is null || !Settings.AvailableChannels.Contains(actionChannel.Value))
            {
                actionChannel = Settings.AvailableChannels.First();
            }
        }

        Settings.ActiveChannelIndex = actionChannel;
        // Not awaited, so the re-render is only queued.
        InvokeAsyncWithCulture(StateHasChanged);
            
        return true;
    }

    private string GetManufacturerNameFromConfiguration(IMachineConfiguration? configuration)
    {
        // An explicit name wins; otherwise the name is looked up by id, then the localized "not
        // specified" text is used.
        if (!string.IsNullOrEmpty(configuration?.MachineData?.ManufacturerName))
        {
            return configuration.MachineData.ManufacturerName;
        }

        var manufacturerName = MachineToolMakers.GetName(configuration?.MachineData?.ManufacturerId);

        return string.IsNullOrEmpty(manufacturerName) ? R["Common_NotSpecified"] : manufacturerName;
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        
        if (Settings.ConfigurationXmlFilePath is not null)
        {
            // The result is ignored, so an unreadable stored file leaves Settings at its loaded
            // values.
            TryGetConfigurationFromFile(Settings.ConfigurationXmlFilePath);
        }
    }
}
