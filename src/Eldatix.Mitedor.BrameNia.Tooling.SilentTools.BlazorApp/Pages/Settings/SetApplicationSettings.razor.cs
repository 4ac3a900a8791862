/*
 * Lets the user edit application preferences in local fields and writes them back only when the
 * settings modal reports a response. On initialization the fields are read from the stored
 * UserPreferences, the UnitHelper and the external connectivity settings. A confirmed response
 * copies the fields back and saves them, switches the machine service on or off, applies a culture
 * change and may request a page reload. A rejected response reloads the fields from storage
 * instead. Alarm sound overrides are stored as file names in AlarmSoundFiles, and the chosen files
 * are copied to the "sounds" storage path.
 */
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.Common.Extensions;
using System.Globalization;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings;

public partial class SetApplicationSettings : ComponentBase
{
    [Inject] public required ILocalizer R { get; set; }
    [Inject] public required IAppCulture AppCulture { get; set; }
    [Inject] public required ISettingsManager SettingsManager { get; set; }
    [Inject] public required IActivePageProvider ActivePageProvider { get; set; }
    [Inject] public required IExternalConnectivity ExternalServices { get; set; }
    [Inject(Key = "Scoped")] public required INotificationService ScopedNotificationService { get; set; }
    [Inject] public required IStoragePathProvider StoragePathProvider { get; set; }

    private ModalGeneric? ApplicationSettingsModal { get; set; }
    private SetLanguage? setLanguage;
    private LengthUnit lengthUnit;
    private TemperatureUnit temperatureUnit;
    private UserPreferences preferences = null!;
    private CultureInfo selectedCulture = null!;

    private bool IsAudioActive { get; set; }
    private bool IsLoadActive { get; set; }
    private bool IsTemperatureActive { get; set; }
    private bool IsMachineConnectivityActive { get; set; }
    private bool IsShowingStatusInStatusbar { get; set; }
    private PerformanceLevel GraphicsPerformance { get; set; }

    /// <summary>
    /// Backing field for AudioVolume; SetPropertiesFromPreferences writes it directly so that
    /// loading does not depend on the audio guard.
    /// </summary>
    private int _AudioVolume;

    private int AudioVolume
    {
        get => _AudioVolume;
        // Writes are ignored while IsAudioActive is false. For example, with alarms off and a
        // stored volume of 50, setting 80 leaves 50, and 50 is what gets saved.
        set
        {
            if (IsAudioActive)
            {
                _AudioVolume = value;
            }
        }
    }

    /// <summary>
    /// Only ever set with |=, except the server-context culture branch, so once true it stays true
    /// for later responses of this component instance.
    /// </summary>
    private bool IsPageReloadNeeded { get; set; }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        SetPropertiesFromPreferences();
    }

    private void SetPropertiesFromPreferences()
    {
        preferences = SettingsManager.GetSettings<UserPreferences>();
        lengthUnit = UnitHelper.CurrentLengthUnit;
        temperatureUnit = UnitHelper.CurrentTemperatureUnit;

        selectedCulture = AppCulture.UICulture;
        _AudioVolume = preferences.AuditoryAlarmVolume;
        IsAudioActive = preferences.IsAuditoryAlarmsActive;
        IsLoadActive = preferences.IsAuditoryAlarmForLoadActive;
        IsTemperatureActive = preferences.IsAuditoryAlarmForTemperatureActive;
        IsShowingStatusInStatusbar = preferences.IsShowingStatusInStatusbar;

        var externalConfig = SettingsManager.GetSettings<ClientBackend.ExternalConnectivity.Configuration.ExternalConnectivitySettings>();
        IsMachineConnectivityActive = externalConfig.IsMachineConnectivityEnabled;

        // A null stored level shows as Medium. Saving it unchanged still compares null with
        // Medium, sets IsPageReloadNeeded and triggers a reload on that first save.
        GraphicsPerformance = preferences.GraphicsPerformance ?? PerformanceLevel.Medium;
    }

    private async void HandleApplicationSettingsModalResponse(bool isVerified)
    {
        if (isVerified)
        {
            // Reread from storage so the edited fields are applied to the current stored object.
            var userPreferences = SettingsManager.GetSettings<UserPreferences>();

            // UnitHelper is updated first, so the next comparison sets the stored unit against the
            // new one.
            UnitHelper.CurrentLengthUnit = lengthUnit;
            UnitHelper.CurrentTemperatureUnit = temperatureUnit;

            if (userPreferences.LengthUnit != UnitHelper.CurrentLengthUnit)
            {
                // A changed length unit sets ResetOnLoad in NPassStorage, which is saved
                // separately from the preferences.
                var npassStorage = SettingsManager.GetSettings<NPassStorage>();
                npassStorage.ResetOnLoad = true;
                SettingsManager.SaveSettings(npassStorage);
            }

            userPreferences.LengthUnit = UnitHelper.CurrentLengthUnit;
            userPreferences.TemperatureUnit = UnitHelper.CurrentTemperatureUnit;
            userPreferences.IsAuditoryAlarmsActive = IsAudioActive;
            userPreferences.IsAuditoryAlarmForLoadActive = IsLoadActive;
            userPreferences.IsAuditoryAlarmForTemperatureActive = IsTemperatureActive;
            userPreferences.IsShowingStatusInStatusbar = IsShowingStatusInStatusbar;
            userPreferences.AuditoryAlarmVolume = AudioVolume;

            // Compared before overwriting, so a changed graphics level requests a reload.
            IsPageReloadNeeded |= userPreferences.GraphicsPerformance != GraphicsPerformance;
            userPreferences.GraphicsPerformance = GraphicsPerformance;

            SettingsManager.SaveSettings(userPreferences);

            var externalConfig = SettingsManager.GetSettings<ClientBackend.ExternalConnectivity.Configuration.ExternalConnectivitySettings>();

            // A toggled connectivity flag also requests a reload.
            IsPageReloadNeeded |= IsMachineConnectivityActive != externalConfig.IsMachineConnectivityEnabled;
            externalConfig.IsMachineConnectivityEnabled = IsMachineConnectivityActive;

            // Only the first MachineManagerCpc1 is handled. If there is none, only the stored
            // flags change.
            var machineservice = ExternalServices.ExternalServices.OfType<MachineManagerCpc1>().FirstOrDefault();

            if (machineservice is not null)
            {
                // Per-service entries are keyed by the service Id as a string. A missing entry is
                // skipped, not created.
                if (externalConfig.ServiceConfigs.TryGetValue(machineservice.Id.ToString(), out var serviceConfig))
                {
                    serviceConfig.IsEnabled = IsMachineConnectivityActive;
                }

                if (IsMachineConnectivityActive)
                {
                    await machineservice.EnableAsync();
                }
                else
                {
                    await machineservice.DisableAsync();
                }
            }

            SettingsManager.SaveSettings(externalConfig);

            // If setLanguage is null, nothing is applied. In a server context the reload is
            // cancelled even when graphics or connectivity requested it.
            if (selectedCulture != AppCulture.UICulture)
            {
                setLanguage?.SetCulture();
                if (AppCulture.IsServerContext) IsPageReloadNeeded = false;
            }
        }
        else
        {
            SetPropertiesFromPreferences();
        }

        if (IsPageReloadNeeded)
        {
            // Reload is done by passing an empty string to ChangeActivePages.
            ActivePageProvider.ChangeActivePages("");
        }
    }

    private async Task ChangeSoundAsync(string soundIdentifier)
    {
        // Asks for one .mp3 or .wav file. A null result or an empty list means nothing is changed.
        var fileRequestInfo = (await ScopedNotificationService.NotifyRequestFileAsync(this, null, "Audio_File_Change_Title", "Audio_File_Change_Message", [".mp3", ".wav"], false, default))?.FirstOrDefault();
        if (fileRequestInfo is not null)
        {
            var userSettings = SettingsManager.GetSettings<UserPreferences>();
            // The mapping is saved before the file copy, under the picked file name.
            userSettings.AlarmSoundFiles[soundIdentifier] = fileRequestInfo.FileName;
            SettingsManager.SaveSettings(userSettings);
            var filePath = StoragePathProvider.GetPathForFile(fileRequestInfo.FileName, "sounds");

            // A stored file with the same name is deleted and replaced with the new content.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            using var storageFileStream = File.OpenWrite(filePath);
            await fileRequestInfo.FileStream.CopyToAsync(storageFileStream);
        }
    }

    private void ResetToDefaultSound(string soundIdentifier)
    {
        var userSettings = SettingsManager.GetSettings<UserPreferences>();
        // The mapping is always removed, but the file is deleted only if no other identifier still
        // uses that name. For example, if "Load" and "Temperature" both map to "beep.wav",
        // resetting "Load" keeps the file.
        if (userSettings.AlarmSoundFiles.Remove(soundIdentifier, out var fileName)
         && !userSettings.AlarmSoundFiles.ContainsValue(fileName))
        {
            var filePath = StoragePathProvider.GetPathForFile(fileName, "sounds");

            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        // Saved even when the identifier had no override.
        SettingsManager.SaveSettings(userSettings);
    }

    /// <summary>
    /// Null means the identifier has no override in AlarmSoundFiles.
    /// </summary>
    private string? GetSoundFileName(string soundIdentifier)
    {
        if (SettingsManager.GetSettings<UserPreferences>().AlarmSoundFiles.TryGetValue(soundIdentifier, out var fileName))
        {
            return fileName;
        }
        return null;
    }
}
