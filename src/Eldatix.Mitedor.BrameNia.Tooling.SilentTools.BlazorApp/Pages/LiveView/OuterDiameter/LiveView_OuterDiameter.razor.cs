/*
 * Drives a live view of the current tool. It subscribes to the tool's streaming load, vibration,
 * deflection, force and surface-finish values and keeps them in fields that the markup reads. From
 * those values and the limits in the machine settings it derives warning CSS classes and rim
 * opacities. Tool subscriptions are built in SubscribeData and rebuilt after UnsubscribeData
 * whenever the current tool changes, while machine-setting subscriptions are built once, kept in
 * MachineSubscription and released in Dispose. A 100 ms timer re-renders the page, so the value
 * handlers only write fields. Choosing a process preset rebuilds the partitions and the load
 * display maximum used by the graphs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using System.Reactive.Disposables;
using System;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using global::System.Threading;
using global::System.Reactive.Linq;
using global::System.Linq;
using global::System.Collections.Generic;
using global::System.ComponentModel.Design;
using global::System.Threading.Tasks;
using global::System.Globalization;
using global::Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using global::Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs;
using global::Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using global::Eldatix.Mitedor.BrameNia.Tooling.Processing;
using Microsoft.Extensions.Localization;
using Eldatix.Mitedor.BrameNia.Tooling.Jalvono;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools;
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView.OuterDiameter
{
    public partial class LiveView_OuterDiameter : SubscribingComponent
    
       
    {
        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        private HistoryGraph historyGraph;
        private GraphSemiCircular ForceGraph;
        private OutputStringWithStateHasChanged<double> DeflectionViewer;
        private ProcessSummary ProcessSummaryViewer;
        private ModalGeneric? ModalSetPreset;
        [Inject]
        private ISettingsManager SettingsManager { get; set; }

        [Inject]
        private INotificationService notificationService { get; set; }

        [Inject] public required IMachineService MachineService { get; set; }

        private ModalGeneric? ModalProcessing;
        /// <summary>
        /// Created in SubscribeData with a 100 ms due time and period; each tick calls RefreshPage
        /// to re-render, and Dispose releases it.
        /// </summary>
        private Timer? PageRefreshTimer;





        double Finish { get; set; }
        double FinishAccelerance { get; set; }
        double AccelerationRMS { get; set; }

        /// <summary>
        /// The handlers test these rims for null before writing to them, so a value that arrives
        /// while a rim is unset is stored but not reflected on the rim.
        /// </summary>
        private WarningRim WarningRimLoad;
 
        private WarningRim WarningRimVibration;

        double Vibration { get; set; }
        /// <summary>
        /// The localized limit label is shown only while IsVibrationLimitEnabled is true, which
        /// SubscribeMachineSettings sets only when the setting is enabled and the machine reports
        /// Connected.
        /// </summary>
        string VibrationMarkerDescription => IsVibrationLimitEnabled ? R["LiveView_Limit"] : string.Empty;
        WarningState VibrationWarning { get; set; }
        private readonly WarningRim WarningRimDeflection;
        private WarningRim WarningRimMachineLoad;
        private WarningRim WarningRimMachineDeflection;
        private WarningRim WarningRimMachineVibration;

        string VibrationWarningCssClass => GetBackgroundCssClassFromWarningState(VibrationWarning);
        string VibrationMachineWarningCssClass => GetBackgroundCssClassFromPercentageValue(VibrationPercentageOfMachineLimit);
        /// <summary>
        /// A fraction rather than a percent: Vibration is mapped from 0..VibrationLimit onto 0..1.
        /// For example, vibration 0.45 with limit 0.5 gives 0.9, which
        /// GetBackgroundCssClassFromPercentageValue turns into bg-warning.
        /// </summary>
        double VibrationPercentageOfMachineLimit => GetPercentageOfLimit(Vibration, VibrationLimit);


        double FinishNoiseLevel = 0;
        double FinishMax = 0;
        /// <summary>
        /// Noise level and maximum for the accelerance linear map; SetNewProcessingValuesAsync
        /// prefills its dialog with them and overwrites them with the answers.
        /// </summary>
        double FinishAccNoiseLevel = 0;
        double FinishAccMax = 0;
        double VibrationNoiseLevel = 0;
        double VibrationMax = 0;


        double Deflection { get; set; }
        string DeflectionMarkerDescription => IsDeflectionLimitEnabled ? R["LiveView_Limit"] : string.Empty;

        WarningState DeflectionWarning { get; set; }
        string DeflectionWarningCssClass => GetBackgroundCssClassFromWarningState(DeflectionWarning);
        string DeflectionMachineWarningCssClass => GetBackgroundCssClassFromPercentageValue(DeflectionPercentageOfMachineLimit);
        double DeflectionPercentageOfMachineLimit => GetPercentageOfLimit(Deflection, DeflectionLimit);

        double ForceValueY { get; set; }

        double Load { get; set; }
        string LoadMarkerDescription => IsLoadLimitEnabled ? R["LiveView_Limit"] : string.Empty;

        WarningState LoadWarning { get; set; }
        string LoadWarningCssClass => GetBackgroundCssClassFromWarningState(LoadWarning);
        string LoadMachineWarningCssClass => GetBackgroundCssClassFromPercentageValue(LoadPercentageOfMachineLimit);
        /// <summary>
        /// Load_OnNext and SubscribeMachineSettings both scale by 100, so the ratio is unchanged by
        /// the scaling. For example, load 0.27 becomes 27 and limit 0.3 becomes 30, giving 0.9.
        /// </summary>
        double LoadPercentageOfMachineLimit => GetPercentageOfLimit(Load, LoadLimit);


        private double VibrationLimit;
        private bool IsVibrationLimitEnabled;

        // Deflection
        private IObservable<double> DeflectionSource;
        private double DeflectionLimit = 0;
        private bool IsDeflectionLimitEnabled;
        /// <summary>
        /// Set by SubscribeData when a deflection stream is subscribed; it controls the class
        /// fragment that DeflectionTag adds to the markup.
        /// </summary>
        private bool isDeflectionShown = false;

        // Load
        private double LoadLimit = 0;
        private bool IsLoadLimitEnabled;
        private string NoLoadCssClass;



        string DeflectionTag => isDeflectionShown ? " deflection " : "";

        private const string StatusDefaultCssClass = "status-default";
        private string _currentPresetName;

        private int currentPresetIndex;
        string CurrentPresetName
        {
            get => _currentPresetName;
            set
            {
                // The equality check stops re-entry: SetSelectedPreset writes this property back
                // with the resolved name, and because that name already matches, the write does
                // nothing.
                if (_currentPresetName != value)
                {
                    _currentPresetName = value;
                    SetSelectedPreset(_currentPresetName);
                    if (ModalSetPreset != null)
                    {
                        ModalSetPreset.IsActive = false;
                    }
                }
            }
        }
        /// <summary>
        /// Valid only after SetPresets has run, because SetPresets leaves ProcessPresets with at
        /// least one entry and currentPresetIndex inside its range.
        /// </summary>
        ProcessPreset CurrentPreset => ProcessPresets[currentPresetIndex];
        List<Partition> PartitionListFinish { get; set; } = [];
        List<Partition> PartitionListVibration { get; set; } = [];
        List<Partition> PartitionListLoad { get; set; }
        double LoadDisplayMaximum { get; set; }
        /// <summary>
        /// Scales the force value by the preset's load display maximum. For example, 2.0 × 0.3
        /// gives a force display maximum of 0.6.
        /// </summary>
        double ForceDisplayMaximum => ForceMaximumValue * LoadDisplayMaximum;
        double ForceMaximumValue { get; set; }
        ModalVerify? ModalVerify_LoadAndDeflection { get; set; }
        ModalGeneric? LinearMapModal { get; set; }
        ModalVerify? ModalVerify_ProcessSummary { get; set; }
        IToolRepresentation? CurrentTool { get; set; }
        IStreamingData? streamingData;

        private CompositeDisposable? MachineSubscription { get; set; }
        List<ProcessPreset> ProcessPresets { get; set; }

        [Inject]
        private NavigationManager navigationManager { get; set; }
        [Inject]
        private ISilentToolsBackend stBackend { get; set; }
        [Inject]
        private ICurrentToolService CurrentToolService { get; set; }

        /// <summary>
        /// The tool-change handler is registered before the first subscription, so a tool switch
        /// during initialization still triggers a resubscribe. Machine settings are subscribed
        /// separately because they do not depend on the tool.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            CurrentToolService.CurrentToolChanged += OnToolChanged;
            CurrentTool = CurrentToolService.CurrentTool;
            SubscribeData();
            SubscribeMachineSettings();
        }

        /// <summary>
        /// Unsubscribes first so that the old tool's streams stop writing into the shared fields,
        /// then subscribes to the new tool and requests a re-render.
        /// </summary>
        private void OnToolChanged(object? sender, Common.ValueChangedEventArgs<IToolRepresentation?> eventArgs)
        {
            UnsubscribeData();
            CurrentTool = CurrentToolService.CurrentTool;
            SubscribeData();
            InvokeAsyncWithCulture(StateHasChanged);
        }
        private double averagedLoad = 0;
        private double? lastAverageLoad = null;

        private void Load_OnNext(double load)
        {

            double alpha = 0.2; // Adjust this value (between 0-1) to change sensitivity
            // Exponential moving average whose first sample is taken as is. For example, with last
            // average 10, new load 20 and alpha 0.2, the result is 10×0.8 + 20×0.2 = 12.
            averagedLoad = lastAverageLoad.HasValue
                ? (lastAverageLoad.Value * (1 - alpha)) + (load * alpha)
                : load;
            lastAverageLoad = averagedLoad;



            if (Load != load)
            {
                // The stream delivers a fraction; multiplying by 100 puts Load on the same scale
                // as LoadLimit.
                Load = load * 100; // Convert to proper format
                if (WarningRimMachineLoad is not null)
                {
                    // Opacity rises from 0 to 1 as the load moves from 90% to 100% of the machine
                    // limit and is clamped outside that range. For example, 0.95 maps to 0.5 and
                    // gives "opacity: 0.50;". Invariant culture keeps a dot as the decimal
                    // separator in the CSS.
                    WarningRimMachineLoad.InlineCss = "opacity: " + NumberOperations.SetBetween(NumberOperations.Map(LoadPercentageOfMachineLimit, 0.9, 1, 0, 1), 0, 1).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ";";
                    WarningRimMachineLoad.WarningClass = LoadMachineWarningCssClass;
                }
            }
        }

        /// <summary>
        /// Timer callback; the state argument is ignored. The re-render goes through
        /// InvokeAsyncWithCulture rather than calling StateHasChanged directly on the timer thread.
        /// </summary>
        private void RefreshPage(object data)
        {
            InvokeAsyncWithCulture(StateHasChanged);
        }

        private async Task SetNewProcessingValuesAsync()
        {
            if (notificationService is not null)
            {


                // The two inputs are prefilled with the current values. Their order matters
                // because the answers are read back by position.
                IInputParameter[] inputs = new IInputParameter[]{
    new InputParameterNumber("Finish Accelerance Noise level", isRequired:true, FinishAccNoiseLevel),
    new InputParameterNumber("Finish Accelerance Maximum", isRequired:true, FinishAccMax),
                };
                var notificationRespones = await notificationService.NotifyRequestAsync(
                                                sender: this,
                                                connectionId: null,
                                                title: "Mapping min max",
                                                message: $"The graph will use <= noise level as 0 %, and Maximum as 100 %",
                                                priority: NotificationPriority.Info,
                                                inputs: inputs,
                                                cancellationToken: default);



                // If the request returns null or no responses, the stored values and the tool's
                // maps stay as they were.
                if ((notificationRespones != null) && (notificationRespones.Count > 0))
                {
                    // Keeps only the responses of type double, so values[0] is the noise level and
                    // values[1] the maximum, in the same order as the inputs.
                    var values = notificationRespones
    .Where(r => r.InputValueType == typeof(double))
    .Select(r => ((InputResponse<double>)r).Value)
    .ToList();

                    FinishAccNoiseLevel = values[0];
                    FinishAccMax = values[1];
                    // Which maps get pushed depends on the tool type: a Jalvono tool gets the
                    // accelerance map, and a SilentTools Plus tool gets the surface and vibration
                    // maps.
                    if (CurrentTool is IRDToolRepresentation<JalvonoTool> jalvono)
                    {


                        jalvono.ConnectedTool.Processing.SurfaceQuality.SetSurfaceFinishAcceleranceLinearMap(FinishAccNoiseLevel, FinishAccMax);
                    }
                    else if (CurrentTool is IRDToolRepresentation<SilentToolsPlusTool> silentTools)
                    {
                        silentTools.ConnectedTool.Processing.SurfaceQuality.SetSurfaceLinearMap(FinishNoiseLevel, FinishMax);
                        silentTools.ConnectedTool.Processing.SurfaceQuality.SetVibrationLinearMap(VibrationNoiseLevel, VibrationMax);
                    }
                }

            }
        }
     

        private void LoadWarning_OnNext(WarningState loadWarning)
        {
            // The alarm state is recomputed only when the warning level changes, while the rim
            // class is refreshed on every value.
            bool isChanged = LoadWarning != loadWarning;
            LoadWarning = loadWarning;
            if (isChanged)
            {
                UpdateStateForAuditoryAlarm();
            }
            if (WarningRimLoad != null)
            {
                WarningRimLoad.WarningClass = LoadWarningCssClass;
            }
        }

        /// <summary>
        /// Collects the warning states whose auditory alarm is enabled in the user preferences and
        /// reduces them to the highest by the enum's numeric order, starting from Normal. Without
        /// preferences, nothing is collected.
        /// </summary>
        private async void UpdateStateForAuditoryAlarm()
        {
            // Audio 
            var warningStatesRaised = new List<WarningState>();
            if (SettingsManager?.GetSettings<UserPreferences>() is { } preferences)
            {
                if (preferences.IsAuditoryAlarmForLoadActive)
                {
                    warningStatesRaised.Add(LoadWarning);
                }

               

                var warningState = WarningState.Normal;
                foreach (var state in warningStatesRaised)
                {
                    if (state > warningState)
                    {
                        warningState = state;
                    }
                }
            }
        }

        private void SurfaceFinish_OnNext(double finish)
        {
            if (Finish != finish)
            {
                Finish = finish;
            }
        }

        private void Vibration_OnNext(double vibration)
        {
            // Unlike load, vibration is stored unscaled and compared directly against
            // VibrationLimit; the rim opacity follows the same 90–100% ramp as load.
            if (Vibration != vibration)
            {
                Vibration = vibration;
                if (WarningRimMachineVibration is not null)
                {
                    WarningRimMachineVibration.InlineCss = "opacity: " + NumberOperations.SetBetween(NumberOperations.Map(VibrationPercentageOfMachineLimit, 0.9, 1, 0, 1), 0, 1).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ";";
                    WarningRimMachineVibration.WarningClass = VibrationMachineWarningCssClass;
                }
            }
        }

        private void VibrationWarning_OnNext(WarningState vibrationWarning)
        {
            VibrationWarning = vibrationWarning;
            if (WarningRimVibration != null)
            {
                WarningRimVibration.WarningClass = VibrationWarningCssClass;
            }
        }
        private void Deflection_OnNext(double value)
        {
            // Deflection is stored unscaled and compared against DeflectionLimit; the rim opacity
            // follows the same 90–100% ramp as load.
            if (Deflection != value)
            {
                Deflection = value;
                if (WarningRimMachineDeflection is not null)
                {
                    WarningRimMachineDeflection.InlineCss = "opacity: " + NumberOperations.SetBetween(NumberOperations.Map(DeflectionPercentageOfMachineLimit, 0.9, 1, 0, 1), 0, 1).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ";";
                    WarningRimMachineDeflection.WarningClass = DeflectionMachineWarningCssClass;
                }
            }
        }

        /// <summary>
        /// Values outside the three named states fall back to the default status class.
        /// </summary>
        static string GetCssClassFromWarningState(WarningState warningState) => warningState switch
        {
            WarningState.Normal => StatusDefaultCssClass,
            WarningState.Warning => "status-warning",
            WarningState.Critical => "status-danger",
            _ => StatusDefaultCssClass,
        };

        /// <summary>
        /// Normal and any unnamed state give a transparent background.
        /// </summary>
        static string GetBackgroundCssClassFromWarningState(WarningState warningState) => warningState switch
        {
            WarningState.Warning => "bg-warning",
            WarningState.Critical => "bg-danger",
            _ => "bg-transparent"
        };

        /// <summary>
        /// Strictly above 0.8 and below 1 gives warning, 1 or more gives danger, and everything
        /// else, including exactly 0.8 and NaN (which fails both relational patterns), gives
        /// transparent.
        /// </summary>
        static string GetBackgroundCssClassFromPercentageValue(double loadPercentageOfMachineLimit) => loadPercentageOfMachineLimit switch
        {
            > 0.8 and < 1 => "bg-warning",
            >= 1 => "bg-danger",
            _ => "bg-transparent"
        };

        /// <summary>
        /// Linear map of 0..limit onto 0..1. For example, value 0.35 with limit 0.7 gives 0.5.
        /// </summary>
        static double GetPercentageOfLimit(double value, double limit)
        {
            return
            value.Map(sourceMinimum: 0, sourceMaximum: limit, targetMinimum: 0.0, targetMaximum: 1.0);
        }

        private void SubscribeData()
        {
            // The timer starts before the tool checks, so the page keeps re-rendering even when a
            // check below returns without subscribing.
            PageRefreshTimer = new Timer(RefreshPage, null, 100, 100);

            if (CurrentTool is SilentToolsRepresentation silentToolsRepresentation)
            {
                // Without the LiveViewBase feature, nothing is subscribed and no presets are set
                // for a SilentTools tool.
                if (!silentToolsRepresentation.Features.Contains(AppFeature.LiveViewBase))
                {
                    if (Log.CheckLogLevel(Common.Logging.LogLevel.Information))
                    {
                        Log.Write(Common.Logging.LogLevel.Information, "Live View page not subscribing as no base license was found.");
                    }
                    return;
                }

                var connectedTool = CurrentTool.State;
                if (silentToolsRepresentation.StreamingData is null)
                {
                    if (Log.CheckLogLevel(Common.Logging.LogLevel.Warning))
                    {
                        Log.Write(Common.Logging.LogLevel.Warning, "Live View Subscribe: No streaming data for connected tool");
                    }
                    return;
                }
                if (Log.CheckLogLevel(Common.Logging.LogLevel.Verbose))
                {
                    Log.Write(Common.Logging.LogLevel.Verbose, "Subscribing data on live view.");
                }
                // Without the LiveViewLoad feature, the markup gets a " no-load" class fragment.
                if (silentToolsRepresentation.Features.Contains(AppFeature.LiveViewLoad))
                {
                    NoLoadCssClass = string.Empty;
                }
                else
                {
                    NoLoadCssClass = " no-load";
                }

                streamingData = silentToolsRepresentation.StreamingData;
                // Subscriptions are tied to CancelSubscriptionToken from the base component. A
                // stream that is null is skipped through the null-conditional call.
                silentToolsRepresentation.StreamingData.Load?.Subscribe(Load_OnNext, CancelSubscriptionToken);
                silentToolsRepresentation.StreamingData.LoadWarning?.Subscribe(LoadWarning_OnNext, CancelSubscriptionToken);

                silentToolsRepresentation.StreamingData.SurfaceFinish?.Subscribe(SurfaceFinish_OnNext, CancelSubscriptionToken);
                silentToolsRepresentation.StreamingData.Vibration?.Subscribe(Vibration_OnNext, CancelSubscriptionToken);
                silentToolsRepresentation.StreamingData.VibrationWarning?.Subscribe(VibrationWarning_OnNext, CancelSubscriptionToken);
                silentToolsRepresentation.StreamingData.ForceY?.Subscribe(f => ForceValueY = f, CancelSubscriptionToken);
                DeflectionSource = silentToolsRepresentation.StreamingData.Deflection;
                silentToolsRepresentation.StreamingData.Deflection?.Subscribe(Deflection_OnNext, CancelSubscriptionToken);
                isDeflectionShown = true;
                // For this tool type, the same surface-finish stream also feeds FinishAccelerance,
                // alongside Finish.
                silentToolsRepresentation.StreamingData.SurfaceFinish?.Subscribe(d => FinishAccelerance = d, CancelSubscriptionToken);
                SetPresets(silentToolsRepresentation);
                // Deflection starts at 0, so passing any other value gets past the inequality
                // check in Deflection_OnNext and sets the deflection rim's class and opacity once
                // before real data arrives.
                Deflection_OnNext(0.0000000001);
                return;
            }

            if (CurrentTool is JalvonoRepresentation jalvonoRepresentation)
            {
                // Presets are set before the streaming check, so a Jalvono tool without streaming
                // data still gets a preset list.
                SetPresets(jalvonoRepresentation);
                if (jalvonoRepresentation.StreamingData is not null)
                {
                    streamingData = jalvonoRepresentation.StreamingData;

                    jalvonoRepresentation.StreamingData.Load.Subscribe(Load_OnNext, CancelSubscriptionToken);
                    jalvonoRepresentation.StreamingData.LoadWarning?.Subscribe(LoadWarning_OnNext, CancelSubscriptionToken);

                    jalvonoRepresentation.StreamingData.ForceY.Subscribe(f => ForceValueY = f, CancelSubscriptionToken);
                    (jalvonoRepresentation.StreamingData as JalvonoStreamingData)?.SurfaceFinishAcc.Subscribe(d => FinishAccelerance = d, CancelSubscriptionToken);
                    jalvonoRepresentation.StreamingData.Vibration.Subscribe(Vibration_OnNext, CancelSubscriptionToken);
                    jalvonoRepresentation.StreamingData.VibrationWarning?.Subscribe(VibrationWarning_OnNext, CancelSubscriptionToken);

                    // Deflection is subscribed and shown only for a calibrated tool; otherwise
                    // isDeflectionShown is cleared, which drops the deflection class fragment.
                    if (jalvonoRepresentation.IsDeflectionCalibrated)
                    {
                        isDeflectionShown = true;
                        DeflectionSource = jalvonoRepresentation.StreamingData.Deflection;
                        jalvonoRepresentation.StreamingData.Deflection?.Subscribe(Deflection_OnNext, CancelSubscriptionToken);
                        Deflection_OnNext(0.0000000001);
                    }
                    else
                    {
                        isDeflectionShown = false;
                    }
                }
            }
        }

        private void SetPresets(IToolRepresentation toolRepresentation)
        {
            // Clearing the cached name makes the early return in SetSelectedPreset fail, so
            // partitions are rebuilt for the new list even when the index matches the previous
            // one.
            _currentPresetName = null;
            int presetIndex;
            if (toolRepresentation is JalvonoRepresentation jalvonoRepresentation)
            {
                ProcessPresets = jalvonoRepresentation.GetProcessPresets().ToList();
                presetIndex = jalvonoRepresentation.GetCurrentProcessPresetIndex();
            }
            else if (toolRepresentation is SilentToolsRepresentation silentToolsRepresentation)
            {
                ProcessPresets = silentToolsRepresentation.GetProcessPresets().ToList();
                presetIndex = silentToolsRepresentation.GetCurrentProcessPresetIndex();
            }
            else
            {
                ProcessPresets = new List<ProcessPreset>();
                presetIndex = 0;
            }

            // A tool that reports no presets gets a single placeholder named "-", so CurrentPreset
            // and the partitions always have a preset to read.
            if (ProcessPresets.Count == 0)
            {
                ProcessPresets = new List<ProcessPreset>()
                {
    new ProcessPreset
{
    Name = "-",
    SurfaceRoughnessDisplayMaximum = 0.2,
    SurfaceRoughnessDisplayMinimum = 0,
    SurfaceRoughnessFinishing = 0.05,
    SurfaceRoughnessMedium = 0.1,
    SurfaceRoughnessRoughing = 0.2,
    LoadDisplayMaximum = 0.3,
    VibrationLevelDisplayMaximum = 0.7,
    VibrationLevelDisplayMinimum = 0,
    VibrationLevelAcceptable = 0.2,
    VibrationLevelNotAcceptable = 0.7
}

                };
                SetSelectedPreset(ProcessPresets.First().Name);
            }
            else
            {

                // An index past the end of the list falls back to the first preset. For example,
                // with three presets a stored index of 5 becomes 0.
                if (presetIndex > ProcessPresets.Count - 1)
                {
                    presetIndex = 0;
                }
                var currentPreset = ProcessPresets[presetIndex];
                SetSelectedPreset(currentPreset.Name);



            }
        }

        private void SubscribeMachineSettings()
        {
            // Makes repeated calls do nothing while a subscription is held; Dispose clears the
            // field.
            if (MachineSubscription is not null)
            {
                return;
            }

            // Without machine settings, the limits stay at 0 and the enabled flags stay false.
            if (SettingsManager?.GetSettings<ToolsMachineSettings>() is not { } machineSettings)
            {
                return;
            }
            // The initial values are read directly so the limits are set before any source emits.
            // The load limit is scaled by 100 to match Load.
            LoadLimit = machineSettings.LoadLimitHigh * 100;
            VibrationLimit = machineSettings.VibrationLimit;
            DeflectionLimit = machineSettings.DeflectionLimitHigh;
            // Prefixed with the current status so that CombineLatest below has a connection value
            // at once. DistinctUntilChanged suppresses repeated equal values.
            IObservable<bool> machineConnected = MachineService.StatusSource
                .StartWith(MachineService.StatusSource.Output)
                .Select(s => s == MachineStatus.Connected)
                .DistinctUntilChanged();
            // Each enabled flag is the setting AND machine connected, prefixed with the setting's
            // current output so it emits immediately. For example, a limit that is enabled while
            // the machine is disconnected yields false and hides the limit label.
            this.MachineSubscription = new CompositeDisposable(
    machineSettings.IsLoadLimitEnabledSource.StartWith(machineSettings.IsLoadLimitEnabledSource.Output)
        .CombineLatest(machineConnected, (s, e) => s && e)
        .DistinctUntilChanged()
        .Subscribe(v => SetValue(ref IsLoadLimitEnabled, v)),

    machineSettings.LoadLimitHighSource
        .Subscribe(v => SetValue(ref LoadLimit, v * 100)),

    machineSettings.IsDeflectionLimitEnabledSource.StartWith(machineSettings.IsDeflectionLimitEnabledSource.Output)
        .CombineLatest(machineConnected, (s, e) => s && e)
        .DistinctUntilChanged()
        .Subscribe(v => SetValue(ref IsDeflectionLimitEnabled, v)),

    machineSettings.DeflectionLimitHighSource
        .Subscribe(v => SetValue(ref DeflectionLimit, v)),

    machineSettings.IsVibrationLimitEnabledSource.StartWith(machineSettings.IsVibrationLimitEnabledSource.Output)
        .CombineLatest(machineConnected, (s, e) => s && e)
        .DistinctUntilChanged()
        .Subscribe(v => SetValue(ref IsVibrationLimitEnabled, v)),

    machineSettings.VibrationLimitSource
        .Subscribe(v => SetValue(ref VibrationLimit, v)));
        }

        private void TriggerResetLoadAndDeflection(bool isVerified)
        {

            // Acts only when the confirmation dialog reports true and the tool implements
            // ILoadSource.
            if (isVerified)
            {
                (CurrentTool as ILoadSource)?.ResetLoadOffset();
            }

        }

        private void TriggerReset_ProcessSummary(bool isVerified)
        {
            // Acts only when confirmed and when the tool implements IProcessStatus.
            if (isVerified)
            {
                (CurrentTool as IProcessStatus)?.ResetInsertCounters();

            }

        }

        public override void Dispose()
        {
            // Unhooks the tool-change event, then releases the machine subscriptions and the
            // refresh timer before the base component is disposed.
            CurrentToolService.CurrentToolChanged -= OnToolChanged;
            MachineSubscription?.Dispose();
            PageRefreshTimer?.Dispose();
            // Cleared so that the guard in SubscribeMachineSettings would allow a new
            // subscription.
            MachineSubscription = null;
            base.Dispose();
        }

        private async void SetSelectedPreset(string selectedName)
        {
            // A name that is not in the list falls back to the first preset. For example,
            // selecting an unknown name with presets A and B selects A at index 0.
            var selectedPresetIndex = ProcessPresets.IndexOf(ProcessPresets.Where(p => p.Name == selectedName).FirstOrDefault() ?? ProcessPresets.First());
            // Skips the work when both the index and the cached name already match, which also
            // ends the round trip through the CurrentPresetName setter.
            if (selectedPresetIndex == currentPresetIndex && _currentPresetName == ProcessPresets[selectedPresetIndex].Name)
            {
                return;
            }
            currentPresetIndex = selectedPresetIndex;

            // For SilentTools, the selection is saved to the tool only when it differs from the
            // index the tool already reports.
            if (CurrentTool is SilentToolsRepresentation silentToolsRepresentation && silentToolsRepresentation.GetCurrentProcessPresetIndex() != currentPresetIndex)
            {
                await silentToolsRepresentation.SaveCurrentProcessPresetIndexAsync(currentPresetIndex);
            }
            CurrentPresetName = CurrentPreset.Name;

            // Rebuilds the finish and vibration partitions and the load scale from the chosen
            // preset, then passes the preset to the history graph if it exists.
            PartitionListFinish = PartitionCreator.GetSurfacePartitions(CurrentPreset);
            PartitionListVibration = PartitionCreator.GetVibrationPartitions(CurrentPreset);
            LoadDisplayMaximum = CurrentPreset.LoadDisplayMaximum;
            if (historyGraph is not null)
            {
                historyGraph.Preset = CurrentPreset;
            }
            await InvokeAsyncWithCulture(StateHasChanged);
        }
    }
}
