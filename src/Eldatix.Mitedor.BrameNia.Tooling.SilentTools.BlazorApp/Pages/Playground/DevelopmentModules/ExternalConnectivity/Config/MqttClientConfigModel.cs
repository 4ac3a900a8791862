/*
 * Moves the MQTT client settings of one external service between the stored
 * ExternalConnectivitySettings and this editable model. Settings are found by the service Id as a
 * string, and the model holds copies of the collections so edits don't reach the stored settings
 * until saved. FillFromSettings leaves every property untouched when there is no entry or the
 * entry holds other settings. SaveSettings writes the properties back and persists the whole
 * settings object.
 */
#nullable enable
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;

using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt;
using Eldatix.Mitedor.Common;

public class MqttClientConfigModel : ConfigModelBase
{
    public string? BaseAddress { get; set; } = null;
    public int? Port { get; set; } = null;
    public string? Username { get; set; } = null;
    public string? Password { get; set; } = null;
    public string? BaseTopic { get; set; } = null;
    public string? HfSubject { get; set; } = null;
    public string? LfSubject { get; set; } = null;
    public ReceiveDataStreamConfiguration? ReceiveDataStreamConfig { get; set; } = null;
    public Dictionary<int, MachineChannelConfiguration>? MachineChannels { get; set; } = null;
    public bool IsSerialNumberIncludedInTopic { get; set; }
    public MqttStreamingDataFormat? StreamingDataFormat { get; set; }

    public override void FillFromSettings(ISettingsManager settingsManager, IExternalService externalService)
    {
        var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();
        // No entry for this service means the defaults stay in place.
        if (!externalConnectivitySettings.ServiceConfigs.TryGetValue(externalService.Id.ToString(), out var sc)) return;

        // An entry that holds a different settings type is left alone.
        if (sc.SpecificConfig is not MqttClientSettings coroSettings) return;

        BaseAddress = coroSettings.BaseAddress;
        Port = coroSettings.Port;
        Username = coroSettings.Username;
        Password = coroSettings.Password;
        BaseTopic = coroSettings.BaseTopic;
        StreamingDataFormat = coroSettings.StreamingDataFormat;
        // A stored null counts as false.
        IsSerialNumberIncludedInTopic = coroSettings.IsSerialNumberIncludedInTopic.GetValueOrDefault();
        HfSubject = coroSettings.HfSubject;
        ReceiveDataStreamConfig = coroSettings.ReceiveDataStreamConfig is not null ? new ReceiveDataStreamConfiguration(coroSettings.ReceiveDataStreamConfig) : null;
        // A new dictionary with the same entries, so adding or removing channels here doesn't
        // change the stored dictionary.
        MachineChannels = coroSettings.MachineChannels is not null ? new Dictionary<int, MachineChannelConfiguration>(coroSettings.MachineChannels) : null;
        LfSubject = coroSettings.LfSubject;

        // The entry now refers to the model's own dictionary, so channel changes made through the
        // model are visible on the entry before saving.
        sc.MachineChannels = MachineChannels;
    }

    public override void SaveSettings(ISettingsManager settingsManager, IExternalService externalService, IStoragePathProvider storagePathProvider)
    {
        var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();

        if (externalConnectivitySettings.ServiceConfigs.TryGetValue(externalService.Id.ToString(), out var sc))
        {
            // An entry without specific settings gets a fresh MQTT settings object to fill.
            sc.SpecificConfig ??= new MqttClientSettings();
            // Returns without persisting anything when the entry holds another settings type.
            if (sc.SpecificConfig is not MqttClientSettings coroSettings) return;

            coroSettings.BaseAddress = BaseAddress;
            coroSettings.Port = Port;
            coroSettings.Username = Username;
            coroSettings.Password = Password;
            coroSettings.BaseTopic = BaseTopic;
            coroSettings.StreamingDataFormat = StreamingDataFormat;
            coroSettings.IsSerialNumberIncludedInTopic = IsSerialNumberIncludedInTopic;
            coroSettings.HfSubject = HfSubject;
            coroSettings.LfSubject = LfSubject;
            // An empty stream list is stored as null, so 0 streams and no config are saved the
            // same way.
            coroSettings.ReceiveDataStreamConfig = ReceiveDataStreamConfig is not null && ReceiveDataStreamConfig.ReceiveDataStreams.Count > 0 ? new ReceiveDataStreamConfiguration(ReceiveDataStreamConfig) : null;
            coroSettings.MachineChannels = MachineChannels is not null && MachineChannels.Count > 0 ? new Dictionary<int, MachineChannelConfiguration>(MachineChannels) : null;
        }

        // Runs even when the service has no entry, persisting the settings unchanged.
        settingsManager.SaveSettings(externalConnectivitySettings);
    }
}
