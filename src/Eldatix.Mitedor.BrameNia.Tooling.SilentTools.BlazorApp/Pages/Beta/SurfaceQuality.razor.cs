/*
 * Shows a live surface-quality tile with two bars: a finish bar and a chatter bar with an optional
 * limit marker. Each bar is split into partitions derived from the currently selected process
 * preset. OnInitialized hooks the tool-change event and calls SubscribeData. SubscribeData
 * branches on the tool type, wires the streaming observables to the OnNext handlers and picks a
 * preset. Each handler stores a new value and asks for a re-render. On a tool change, the
 * component unsubscribes, resets currentPresetIndex and subscribes again. SetSelectedPreset and
 * the CurrentPresetName setter share currentPresetIndex, and the index check is what ends their
 * mutual calls.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.Tooling.Jalvono;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;
using System;
using System.Linq;
using System.Collections.Generic;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta
{
    public class SurfaceQuality : SubscribingComponent
    {
        private WarningRim WarningRimVibration;
        private WarningRim WarningRimMachineVibration;

        [Microsoft.AspNetCore.Components.Parameter]
        public string Placement { get; set; }

        [Microsoft.AspNetCore.Components.Inject]
        private ICurrentToolService CurrentToolService { get; set; }

        private IToolRepresentation CurrentTool { get; set; }
        private List<Partition> PartitionListFinish { get; set; }
        private List<Partition> PartitionListVibration { get; set; }
        private List<Partition> PartitionListFinishAccelerance { get; set; }
        private List<ProcessPreset> ProcessPresets { get; set; }

        /// <summary>
        /// FinishNoise, FinishMax, VibrationNoise and VibrationMax are filled by SubscribeData from
        /// the tool's linear maps. Each becomes 0 when its map is null.
        /// </summary>
        private double FinishNoise;
        private double FinishMax;
        private double VibrationNoise;
        private double VibrationMax;
        private double VibrationLimit;
        private bool IsVibrationLimitEnabled;
        private double Finish { get; set; }
        private double FinishAccelerance { get; set; }
        private double Vibration { get; set; }
        /// <summary>
        /// The description is empty whenever the limit is disabled.
        /// </summary>
        private string VibrationMarkerDescription =>
            IsVibrationLimitEnabled ? R["LiveView_Limit"] : string.Empty;
        private WarningState VibrationWarning { get; set; }
        private bool IsJalvono { get; set; }
        private string VibrationWarningCssClass => GetBackgroundCssClassFromWarningState(VibrationWarning);
        private string VibrationMachineWarningCssClass => GetBackgroundCssClassFromPercentageValue(VibrationPercentageOfMachineLimit);
        /// <summary>
        /// Maps Vibration from the range 0 to VibrationLimit onto 0 to 1, so a vibration equal to
        /// the limit gives 1.0.
        /// </summary>
        private double VibrationPercentageOfMachineLimit => GetPercentageOfLimit(Vibration, VibrationLimit);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ConnectionRequired>(0);
            // ConnectionRequired and the inner Tile both receive Placement as their CSS class.
            builder.AddComponentParameter(1, "CssClass", Placement);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(connectedContent =>
            {
                connectedContent.OpenComponent<Tile>(3);
                connectedContent.AddComponentParameter(4, "CssClass", Placement);
                connectedContent.AddComponentParameter(5, "InfoURL", "liveview/surfacequality");
                connectedContent.AddComponentParameter(6, "Title", (string)R["LiveView_WidgetSurfaceQuality.Title"]);
                connectedContent.AddAttribute(7, "ChildContent", (RenderFragment)(tileContent =>
                {
                    tileContent.OpenElement(8, "div");
                    tileContent.AddAttribute(9, "class", "d-grid h-100 PlaceSurfaceQualityContent");
                    tileContent.AddAttribute(10, "b-v2vbf3pqow");

                    // Jalvono tools show FinishAccelerance labelled as intensity, while other
                    // tools show Finish labelled as roughness. Both bars share
                    // PartitionListFinish.
                    if (IsJalvono)
                    {
                        tileContent.OpenComponent<GraphBar>(11);
                        tileContent.AddComponentParameter(12, "Tlang", "Resource");
                        tileContent.AddComponentParameter(13, "Value", FinishAccelerance);
                        tileContent.AddComponentParameter(14, "Color", "var(--sc-ocean)");
                        tileContent.AddComponentParameter(15, "PartitionList", PartitionListFinish);
                        tileContent.AddComponentParameter(16, "Description", (string)R["Common_Intensity"]);
                        tileContent.CloseComponent();
                    }
                    else
                    {
                        tileContent.OpenComponent<GraphBar>(17);
                        tileContent.AddComponentParameter(18, "Tlang", "Resource");
                        tileContent.AddComponentParameter(19, "Value", Finish);
                        tileContent.AddComponentParameter(20, "Color", "var(--sc-ocean)");
                        tileContent.AddComponentParameter(21, "PartitionList", PartitionListFinish);
                        tileContent.AddComponentParameter(22, "Description", (string)R["LiveView_SurfaceRoughnessBar.Text"]);
                        tileContent.CloseComponent();
                    }

                    tileContent.OpenComponent<GraphBar>(23);
                    tileContent.AddComponentParameter(24, "Tlang", "Resource");
                    tileContent.AddComponentParameter(25, "Value", Vibration);
                    // The marker sits at VibrationLimit and is active only when
                    // IsVibrationLimitEnabled is set.
                    tileContent.AddComponentParameter(26, "MarkerPercentageValue", VibrationLimit);
                    tileContent.AddComponentParameter(27, "IsMarkerActive", IsVibrationLimitEnabled);
                    tileContent.AddComponentParameter(28, "MarkerDescription", (string)R["Common_Limit"]);
                    tileContent.AddComponentParameter(29, "Color", "var(--sc-orangeish)");
                    tileContent.AddComponentParameter(30, "PartitionList", PartitionListVibration);
                    tileContent.AddComponentParameter(31, "Description", (string)R["Common_Chatter"]);
                    tileContent.CloseComponent();

                    tileContent.CloseElement();
                }));
                connectedContent.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Warning maps to bg-warning and Critical maps to bg-danger. Every other state, including
        /// the default value, maps to bg-transparent.
        /// </summary>
        private static string GetBackgroundCssClassFromWarningState(WarningState warningState)
        {
            return warningState switch
            {
                WarningState.Warning => "bg-warning",
                WarningState.Critical => "bg-danger",
                _ => "bg-transparent",
            };
        }

        /// <summary>
        /// A value of 0.85 gives bg-warning and 1.0 or more gives bg-danger. Exactly 0.8, negative
        /// values and NaN fall through to bg-transparent, because relational patterns never match
        /// NaN.
        /// </summary>
        private static string GetBackgroundCssClassFromPercentageValue(double loadPercentageOfMachineLimit)
        {
            return loadPercentageOfMachineLimit switch
            {
                > 0.8 and < 1.0 => "bg-warning",
                >= 1.0 => "bg-danger",
                _ => "bg-transparent",
            };
        }

        private static double GetPercentageOfLimit(double value, double limit)
        {
            return NumberOperations.Map(value, 0, limit, 0.0, 1.0);
        }

        /// <summary>
        /// A re-render is requested only when the value actually changes, so a repeated identical
        /// value costs nothing.
        /// </summary>
        private void SurfaceFinish_OnNext(double finish)
        {
            if (Finish != finish)
            {
                Finish = finish;
                this.InvokeAsyncWithCulture(StateHasChanged);
            }
        }

        /// <summary>
        /// The event is hooked before the tool is read, so a tool change that arrives after this
        /// point is not missed.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            CurrentToolService.CurrentToolChanged += OnToolChanged;
            CurrentTool = CurrentToolService.CurrentTool;
            SubscribeData();
        }

        /// <summary>
        /// Resetting currentPresetIndex to -1 keeps SetSelectedPreset from returning early when the
        /// new tool's preset index happens to match the old one. Without the reset, the partition
        /// lists would keep the previous tool's values.
        /// </summary>
        private void OnToolChanged(object sender, ValueChangedEventArgs<IToolRepresentation> eventArgs)
        {
            UnsubscribeData();

            currentPresetIndex = -1;
            CurrentTool = CurrentToolService.CurrentTool;
            SubscribeData();
            InvokeAsyncWithCulture(StateHasChanged);
        }

        /// <summary>
        /// The handler is removed before base disposal so the longer-lived service holds no
        /// reference to this component.
        /// </summary>
        public override void Dispose()
        {
            CurrentToolService.CurrentToolChanged -= OnToolChanged;
            base.Dispose();
        }

        private void FinishAccelerance_OnNext(double finishAccelerance)
        {
            if (FinishAccelerance != finishAccelerance)
            {
                FinishAccelerance = finishAccelerance;
                this.InvokeAsyncWithCulture(StateHasChanged);
            }
        }

        private void Vibration_OnNext(double vibration)
        {
            if (Vibration != vibration)
            {
                Vibration = vibration;
                this.InvokeAsyncWithCulture(StateHasChanged);

                if (WarningRimMachineVibration != null)
                {
                    // Only the top tenth of the limit drives opacity. For example, a ratio of 0.95
                    // maps to 0.50, and the result is clamped to 0 to 1. InvariantCulture keeps
                    // the decimal point a '.' in the CSS under any UI culture.
                    WarningRimMachineVibration.InlineCss = $"opacity: {NumberOperations.Map(VibrationPercentageOfMachineLimit, 0.9, 1, 0, 1).SetBetween(0, 1).ToString("F2",CultureInfo.InvariantCulture)};";
                    WarningRimMachineVibration.WarningClass = VibrationMachineWarningCssClass;
                }
            }
        }

        /// <summary>
        /// Stores the state and pushes its CSS class to the rim, but unlike the value handlers it
        /// does not request a re-render.
        /// </summary>
        private void VibrationWarning_OnNext(WarningState vibrationWarning)
        {
            VibrationWarning = vibrationWarning;

            if (WarningRimVibration != null)
            {
                WarningRimVibration.WarningClass = VibrationWarningCssClass;
            }
        }

        /// <summary>
        /// The SilentTools branch clears IsJalvono first. The Jalvono branch sets it only at its
        /// end, so an early return there leaves the previous value in place. Any other tool type
        /// changes nothing. Every subscription passes CancelSubscriptionToken from the base class.
        /// </summary>
        private void SubscribeData()
        {
            if (CurrentTool is SilentToolsRepresentation silentToolsRepresentation)
            {
                IsJalvono = false;
                // A SilentToolsPlus tool with no connected tool returns before any subscription or
                // preset selection.
                if (CurrentTool is IRDToolRepresentation<SilentToolsPlusTool> srdToolRepresentation && srdToolRepresentation.ConnectedTool == null) return;

                if (silentToolsRepresentation.StreamingData == null)
                {
                    // Missing streaming data is logged as an error only when the tool reports
                    // Ready. In any other state it returns silently.
                    if (CurrentTool.State == ToolRepresentationState.Ready && Log.CheckLogLevel(LogLevel.Error))
                        Log.Write(LogLevel.Error, "Live View Subscribe: No streaming data for connected tool");
                    return;
                }

                if (Log.CheckLogLevel(LogLevel.Verbose))
                    Log.Write(LogLevel.Verbose, "Subscribing data on live view.");
                silentToolsRepresentation.StreamingData.SurfaceFinish?.Subscribe(SurfaceFinish_OnNext,
                    CancelSubscriptionToken);
                silentToolsRepresentation.StreamingData.Vibration?.Subscribe(Vibration_OnNext,
                    CancelSubscriptionToken);
                silentToolsRepresentation.StreamingData.VibrationWarning?.Subscribe(
                    VibrationWarning_OnNext, CancelSubscriptionToken);

                ProcessPresets = silentToolsRepresentation.GetProcessPresets().ToList();
                int selectedIndex = silentToolsRepresentation.GetCurrentProcessPresetIndex();

                // An index past the end falls back to the first preset. For example, a stored
                // index of 3 with two presets selects index 0.
                if (selectedIndex > ProcessPresets.Count - 1)
                {
                    selectedIndex = 0;
                }

                var selectedPreset = ProcessPresets[selectedIndex];
                SetSelectedPreset(selectedPreset.Name);

                if (CurrentTool is IRDToolRepresentation<SilentToolsPlusTool> connectedSilentTool)
                {
                    // The null-conditional access with ?? default makes a missing linear map yield
                    // 0 for both the minimum and the maximum.
                    FinishNoise = connectedSilentTool.ConnectedTool.Processing.SurfaceQuality.SurfaceFinishLinearMap?.SourceMinimum ?? default(double);
                    FinishMax = connectedSilentTool.ConnectedTool.Processing.SurfaceQuality.SurfaceFinishLinearMap?.SourceMaximum ?? default(double);
                    VibrationNoise = connectedSilentTool.ConnectedTool.Processing.SurfaceQuality.VibrationLevelLinearMap?.SourceMinimum ?? default(double);
                    VibrationMax = connectedSilentTool.ConnectedTool.Processing.SurfaceQuality.VibrationLevelLinearMap?.SourceMaximum ?? default(double);
                }
            }
            else if (CurrentTool is JalvonoRepresentation jalvonoRepresentation)
            {
                if (CurrentTool is IRDToolRepresentation<JalvonoTool> jalvonoToolRepresentation)
                {
                    // An unconnected Jalvono tool returns before presets and subscriptions are set
                    // up.
                    if (jalvonoToolRepresentation.ConnectedTool == null) return;

                    FinishNoise = jalvonoToolRepresentation.ConnectedTool.Processing.SurfaceQuality.SurfaceFinishLinearMap?.SourceMinimum ?? default(double);
                    FinishMax = jalvonoToolRepresentation.ConnectedTool.Processing.SurfaceQuality.SurfaceFinishLinearMap?.SourceMaximum ?? default(double);
                    VibrationNoise = jalvonoToolRepresentation.ConnectedTool.Processing.SurfaceQuality.VibrationLevelLinearMap?.SourceMinimum ?? default(double);
                    VibrationMax = jalvonoToolRepresentation.ConnectedTool.Processing.SurfaceQuality.VibrationLevelLinearMap?.SourceMaximum ?? default(double);
                }
                
                ProcessPresets = jalvonoRepresentation.GetProcessPresets().ToList();
                // When the tool supplies no presets, a single built-in "OD-Turning" preset with
                // fixed roughness and vibration thresholds is used, so the partition lists can
                // still be built.
                if (ProcessPresets.Count == 0)
                {
                    ProcessPresets =
                    [
                        new()
                        {
                            Name = "OD-Turning",
                            SurfaceRoughnessDisplayMaximum = 0.2,
                            SurfaceRoughnessDisplayMinimum = 0,
                            SurfaceRoughnessFinishing = 0.05,
                            SurfaceRoughnessMedium = 0.1,
                            SurfaceRoughnessRoughing = 0.2,
                            LoadDisplayMaximum = 0.2,
                            VibrationLevelDisplayMaximum = 0.7,
                            VibrationLevelDisplayMinimum = 0,
                            VibrationLevelAcceptable = 0.2,
                            VibrationLevelNotAcceptable = 0.7,
                        }
                    ];
                    SetSelectedPreset(ProcessPresets.First().Name);
                }
                else
                {
                    int selectedIndex = jalvonoRepresentation.GetCurrentProcessPresetIndex();
                    if (selectedIndex > ProcessPresets.Count - 1)
                    {
                        selectedIndex = 0;
                    }

                    var selectedPreset = ProcessPresets[selectedIndex];
                    SetSelectedPreset(selectedPreset.Name);
                }

                if (jalvonoRepresentation.StreamingData != null)
                {
                    // The acceleration-based finish stream is subscribed only when the streaming
                    // data is the concrete JalvonoStreamingData. Vibration is subscribed without a
                    // null check, unlike VibrationWarning.
                    if (jalvonoRepresentation.StreamingData is JalvonoStreamingData jalvonoStreamingData)
                    {
                        jalvonoStreamingData.SurfaceFinishAcc.Subscribe(FinishAccelerance_OnNext, CancelSubscriptionToken);
                    }

                    jalvonoRepresentation.StreamingData.Vibration.Subscribe(Vibration_OnNext, CancelSubscriptionToken);
                    jalvonoRepresentation.StreamingData.VibrationWarning?.Subscribe(VibrationWarning_OnNext, CancelSubscriptionToken);
                }

                IsJalvono = true;
            }
        }

        /// <summary>
        /// Resolves the name to an index. The first preset with that name wins, and an unknown name
        /// selects the first preset. If the index matches currentPresetIndex, nothing changes.
        /// Otherwise the index is stored and, for SilentTools, saved when the tool's stored index
        /// differs. The lines after the await update CurrentPresetName and the partitions. If the
        /// save does not finish synchronously, the caller continues before those updates happen.
        /// </summary>
        private async void SetSelectedPreset(string selectedName)
        {
            int newSelectedPresetIndex = ProcessPresets.IndexOf(ProcessPresets.Where(p => p.Name == selectedName).FirstOrDefault() ?? ProcessPresets.First());

            if (newSelectedPresetIndex == currentPresetIndex)
            {
                return;
            }

            currentPresetIndex = newSelectedPresetIndex;

            if (CurrentTool is SilentToolsRepresentation silentToolsRepresentation && silentToolsRepresentation.GetCurrentProcessPresetIndex() != currentPresetIndex)
            {
                await silentToolsRepresentation.SaveCurrentProcessPresetIndexAsync(currentPresetIndex);
            }

            // Setting the name calls SetSelectedPreset again with the same name. That call finds
            // the index already equal and returns, which ends the chain.
            CurrentPresetName = CurrentPreset.Name;
            PartitionListFinish = PartitionCreator.GetSurfacePartitions(CurrentPreset);
            PartitionListVibration = PartitionCreator.GetVibrationPartitions(CurrentPreset);
        }

        private string _currentPresetName;
        /// <summary>
        /// The setter acts only on a changed name. A changed name reselects the preset by name.
        /// </summary>
        private string CurrentPresetName
        {
            get => _currentPresetName;
            set
            {
                if (_currentPresetName != value)
                {
                    _currentPresetName = value;
                    SetSelectedPreset(_currentPresetName);
                }
            }
        }

        /// <summary>
        /// Valid only after a selection has run. Before that, the index is -1.
        /// </summary>
        private ProcessPreset CurrentPreset => ProcessPresets[currentPresetIndex];

        /// <summary>
        /// -1 means no preset has been selected yet, so the first SetSelectedPreset call always
        /// goes through.
        /// </summary>
        private int currentPresetIndex = -1;
    }
}
