/*
 * Edits and saves the configuration of one external service. When parameters are set, it uses
 * reflection to find a concrete class whose direct base is GenericServiceConfig<,> with the
 * service's runtime type as the first type argument. It instantiates the second type argument as
 * the settings model, fills that model from stored settings and wraps it in an EditContext that is
 * handed on through the parameters dictionary. SaveAsync writes the model back into
 * ExternalConnectivitySettings and pushes enable flags and send periods onto the live functions.
 * It then awaits OnDone before enabling, disabling or reconnecting the service and refreshing
 * recording sources. Exporting is refused while the edit context reports unsaved modifications.
 */
using System.Reactive.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;

public partial class ExternalServiceConfiguration : SubscribingComponent
{
    #region Injected services

    [Inject] public required ISettingsManager SettingsManager { get; set; }
    [Inject] public required IExternalConnectivity ExternalConnectivity { get; set; }
    [Inject] public required IStoragePathProvider StoragePathProvider { get; set; }
    [Inject] public required ExternalServiceRecorderService RecorderService { get; set; }
    [Inject] public required ConfigurationExportImport ConfigurationExportImport { get; set; }

    #endregion

    #region Injected services - Scoped

    [Inject(Key = "Scoped")] public required INotificationService ScopedNotificationService { get; set; }

    #endregion

    #region Parameters

    [Parameter]
    public required IExternalService ExternalService { get; set; }

    [Parameter]
    public EventCallback OnDone { get; set; }

    #endregion

    /// <summary>
    /// Named values for the configuration component: "ExternalService", "Settings" and
    /// "EditContext". The dictionary is cleared and refilled on each parameter set so entries from
    /// an earlier service are replaced.
    /// </summary>
    private readonly Dictionary<string, object> parameters = new();
    private EditContext? editContext;

    /// <summary>
    /// Null when no matching config class exists or its settings object could not be created.
    /// </summary>
    private Type? componentType;
    private IConfigModel? configModel;

    /// <summary>
    /// Holds a copy of the stored channel map, so edits reach the stored settings only through
    /// SaveAsync. It is null when nothing is stored.
    /// </summary>
    public Dictionary<int, MachineChannelConfiguration>? MachineChannels { get; set; }
    private IReadOnlyList<(IReadOnlyList<ReceiveDataStreamInfo> DataStreams, Type Interface)>? dataStreamFunctions;

    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        // The comparison below uses the exact runtime type, so a config class declared for a base
        // type of the service does not match.
        var serviceType = ExternalService.GetType();

        dataStreamFunctions = ExternalService?.GetAllReceiveDataStreamsWithInterface();

        // Only the assembly that defines GenericServiceConfig<,> is scanned, and only classes
        // whose immediate base is a constructed form of it qualify. A class deriving from such a
        // class is skipped. If the assembly is not found, an empty array is used.
        var types = Assembly.GetAssembly(typeof(GenericServiceConfig<,>))
            ?.GetTypes()
            .Where(t => t is { IsClass: true, IsAbstract: false } &&
                        t.BaseType?.IsGenericType is true &&
                        t.BaseType?.GetGenericTypeDefinition() == typeof(GenericServiceConfig<,>)).ToArray()
                    ?? Type.EmptyTypes;

        // If several classes target the same service type, the first one in GetTypes order wins.
        componentType = types.FirstOrDefault(t => t.BaseType!.GenericTypeArguments[0] == serviceType);

        if (componentType != null)
        {
            // Activator.CreateInstance needs a public parameterless constructor on the settings
            // type.
            var settingsObject = Activator.CreateInstance(componentType.BaseType!.GenericTypeArguments[1]);

            if (settingsObject is IConfigModel configModelInstance)
            {
                configModel = configModelInstance;
                // The model fills itself first; the shared fields below then overwrite it from the
                // stored ServiceConfig when one exists.
                configModelInstance.FillFromSettings(SettingsManager, ExternalService);

                var externalServiceConfig = SettingsManager.GetSettings<ExternalConnectivitySettings>()
                    .ServiceConfigs.GetValueOrDefault(ExternalService.Id.ToString());
                if (externalServiceConfig is not null)
                {
                    MachineChannels = externalServiceConfig.MachineChannels is not null ? new Dictionary<int, MachineChannelConfiguration>(externalServiceConfig.MachineChannels) : null;
                    configModelInstance.Name = externalServiceConfig.Name;
                    configModelInstance.Description = externalServiceConfig.Description;
                    // Missing stored flags default to true for enabled, auto-connect and watchdog,
                    // and to false for recording. SaveAsync applies the same defaults to the live
                    // service.
                    configModelInstance.IsEnabled = externalServiceConfig.IsEnabled ?? true;
                    configModelInstance.IsAutoConnectEnabled = externalServiceConfig.IsAutoConnectEnabled ?? true;
                    // The dictionaries are copied so form edits do not change the stored settings
                    // object before saving.
                    configModelInstance.EnabledFunctions = new Dictionary<string, bool>(externalServiceConfig.EnabledFunctions ?? []);
                    configModelInstance.IsIncludedInWatchdog = externalServiceConfig.IsIncludedInWatchdog ?? true;
                    configModelInstance.IsRecordingEnabled = externalServiceConfig.IsRecordingEnabled ?? false;
                    configModelInstance.EnabledRecordings = new Dictionary<string, bool>(externalServiceConfig.EnabledRecordings ?? []);
                    configModelInstance.SendDataMinimumPeriodBetweenUpdates = new Dictionary<string, TimeSpan>(externalServiceConfig.SendDataMinimumPeriodBetweenUpdates ?? []);
                }
            }

            // A settings object that is not an IConfigModel still gets an edit context but is not
            // filled from stored settings.
            if (settingsObject is not null)
            {
                // The configuration model has itself as the settings object
                editContext = new EditContext(settingsObject);
                editContext.SetFieldCssClassProvider(new BootstrapFieldClassProvider());
                // Re-render on every field change so field CSS classes and dependent markup
                // update.
                editContext.OnFieldChanged += (_, _) => StateHasChanged();

                parameters.Clear();
                parameters.Add("ExternalService", ExternalService);
                parameters.Add("Settings", settingsObject);
                parameters.Add("EditContext", editContext);
            }
            else
            {
                componentType = null;
            }
        }

        // A new subscription is made on every parameter set. It lasts until
        // CancelSubscriptionToken is cancelled, and each update re-renders through
        // InvokeAsyncWithCulture.
        if (ExternalService is IReceiveDataStream receiveDataStream)
        {
            receiveDataStream.DataSourcesUpdated.Subscribe(
                _ => InvokeAsyncWithCulture(StateHasChanged),
                CancelSubscriptionToken);
        }
    }

    private async Task SaveAsync()
    {
        var externalConnectivitySettings = SettingsManager.GetSettings<ExternalConnectivitySettings>();

        // If the service has no stored entry yet, a new ServiceConfig keyed by the Id string is
        // created and registered so the save below includes it.
        if (!externalConnectivitySettings.ServiceConfigs.TryGetValue(ExternalService.Id.ToString(),
                out var externalServiceConfig))
        {
            externalServiceConfig = new ServiceConfig
            {
                ServiceId = ExternalService.Id,
                ServiceType = ExternalService.ServiceType
            };
            externalConnectivitySettings.ServiceConfigs[ExternalService.Id.ToString()] = externalServiceConfig;
        }

        // Earlier values are captured before they are overwritten, so the enable and reconnect
        // decisions below can compare before and after.
        var oldIsEnabled = externalServiceConfig.IsEnabled;
        var oldIsConnected = ExternalService.ConnectionStatus == ExternalServiceStatus.Connected;
        var oldIsAutoConnectEnabled = externalServiceConfig.IsAutoConnectEnabled;

        // Machine channel configurations
        if (MachineChannels is { Count: > 0 })
        {
            // An empty channel map is stored as null rather than as an empty dictionary.
            externalServiceConfig.MachineChannels = new Dictionary<int, MachineChannelConfiguration>(MachineChannels);
        }
        else
        {
            externalServiceConfig.MachineChannels = null;
        }

        // If configModel is null, every field becomes null, and later reads then fall back to
        // their defaults.
        externalServiceConfig.Name = configModel?.Name;
        externalServiceConfig.Description = configModel?.Description;
        externalServiceConfig.IsEnabled = configModel?.IsEnabled;
        externalServiceConfig.IsAutoConnectEnabled = configModel?.IsAutoConnectEnabled;
        externalServiceConfig.EnabledFunctions = configModel?.EnabledFunctions;
        externalServiceConfig.IsIncludedInWatchdog = configModel?.IsIncludedInWatchdog;
        externalServiceConfig.IsRecordingEnabled = configModel?.IsRecordingEnabled;
        externalServiceConfig.EnabledRecordings = configModel?.EnabledRecordings;
        externalServiceConfig.SendDataMinimumPeriodBetweenUpdates = configModel?.SendDataMinimumPeriodBetweenUpdates;

        SettingsManager.SaveSettings(externalConnectivitySettings);
        configModel?.SaveSettings(SettingsManager, ExternalService, StoragePathProvider);

        // Functions are matched by Id, so functions without an Id are skipped. Functions missing
        // from EnabledFunctions keep their current state.
        foreach (var externalFunction in ExternalService.GetAllEventFunctions())
        {
            if (string.IsNullOrEmpty(externalFunction.Id))
                continue;

            if (externalServiceConfig.EnabledFunctions != null &&
                externalServiceConfig.EnabledFunctions.TryGetValue(externalFunction.Id, out var isEnabled))
            {
                externalFunction.IsEnabled = isEnabled;
            }

            if (externalFunction.Classification == ExternalFunctionClassification.SendDataStream)
            {
                if (externalFunction is ISendDataInfo sendDataInfo &&
                    externalServiceConfig.SendDataMinimumPeriodBetweenUpdates != null &&
                    externalServiceConfig.SendDataMinimumPeriodBetweenUpdates.TryGetValue(externalFunction.Id,
                        out var period))
                {
                    sendDataInfo.MinimumPeriodBetweenUpdate = period;
                }
            }
        }
        
        // The live bool is compared with a bool?, so a null stored value always counts as
        // different and the service is set to the default true.
        if (ExternalService.IsIncludedInWatchdog != externalServiceConfig.IsIncludedInWatchdog)
        {
            ExternalService.IsIncludedInWatchdog = externalServiceConfig.IsIncludedInWatchdog ?? true;
        }
        
        bool hasRecordingChanged = false;
        if (ExternalService.IsRecordingEnabled != externalServiceConfig.IsRecordingEnabled)
        {
            ExternalService.IsRecordingEnabled = externalServiceConfig.IsRecordingEnabled ?? false;
            hasRecordingChanged = true;
        }

        // OnDone is awaited before the service is enabled, disabled or reconnected.
        await OnDone.InvokeAsync();

        // For example, stored null changed to true calls EnableAsync, and true changed to false
        // calls DisableAsync. Either way, recording sources are rebuilt.
        if (oldIsEnabled != externalServiceConfig.IsEnabled)
        {
            if (externalServiceConfig.IsEnabled is true)
            {
                await ExternalService.EnableAsync();
            }
            else
            {
                await ExternalService.DisableAsync();
            }
            hasRecordingChanged = true;
        }
        else if (ExternalService.IsEnabled)
        {
            if (editContext?.IsModified() is true)
            {
                // A reconnect needs modified fields plus one of two conditions: the service was
                // connected, or auto-connect changed and is now on (null counts as on). For
                // example, if the service was disconnected and auto-connect went from false to
                // true, it disconnects and then connects.
                if (oldIsConnected || (oldIsAutoConnectEnabled != externalServiceConfig.IsAutoConnectEnabled &&
                    (externalServiceConfig.IsAutoConnectEnabled ?? true)))
                {
                    await ExternalService.DisconnectAsync();
                    await ExternalService.ConnectAsync();
                    hasRecordingChanged = true;
                }
            }
        }

        // Recording sources are rebuilt once if the recording flag, the enabled state or the
        // connection changed.
        if (hasRecordingChanged)
        {
            RecorderService.SetUpRecordingSources();
        }
    }

    private async Task OnExportAsync()
    {
        // Unsaved form edits would not appear in the exported files, so the user is told to save
        // first.
        if (editContext?.IsModified() is true)
        {
            ScopedNotificationService.Notify(this, "Unsaved changes",
                "There are changes that have not been saved. Please save the configuration first before exporting.");
            return;
        }

        // Only this service is staged, and then the staged files are exported.
        await ConfigurationExportImport.StageExternalServicesAsync(ScopedNotificationService, [ExternalService]);
        await ConfigurationExportImport.ExportStagedFilesAsync();
    }
}
