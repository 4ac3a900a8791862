/*
 * Code-behind for a Blazor playground page that shows live readings from the current tool over a
 * fixed synthetic line chart. On initialization it subscribes to the tool's streams, but only when
 * the tool is Ready. An IToolCheckSource supplies accelerometer and temperature values, and a
 * SilentToolsRepresentation with streaming data supplies load, temperature, finish, vibration and
 * deflection. The stream handlers only store the latest values; a 100 ms timer triggers the
 * re-render.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.ClientBackend.ToolCheck;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph;
using System.Reactive.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground
{
    public partial class Bobben : SubscribingComponent
    {
        [Inject]
        public required ISettingsManager SettingsManager { get; set; }
        [Inject]
        public required ICurrentToolService CurrentToolService { get; set; }
        [Parameter]
        public string? CssClass { get; set; }
        private IToolRepresentation? Tool { get; set; }
        private System.Threading.Timer? PageRefreshTimer;
        private bool ShowBobbenOutput;
        /// <summary>
        /// Built once per component instance by PopulateDataset, so the chart is synthetic and
        /// independent of the tool streams.
        /// </summary>
        public ResampledLineData Data { get; set; } = PopulateDataset(new ResampledLineData(TimeSpan.FromSeconds(2), 2000, 5));
        private double Finish { get; set; } = 0;
        private double Deflection { get; set; } = 0;
        private double Vibration { get; set; } = 0;
        private double Load { get; set; } = 0;
        private double Temperature { get; set; } = 0;
        private double AccelerometerX { get; set; } = 0;
        private double AccelerometerY { get; set; } = 0;
        private double AccelerometerZ { get; set; } = 0;
        private bool isOn = false;

        /// <summary>
        /// Data starts non-null, so the output panel toggles unless Data is later set to null.
        /// </summary>
        private void ToggleShowOutput()
        {
            if (Data != null)
            {
                ShowBobbenOutput = !ShowBobbenOutput;
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            SubscribeData();
        }

        private void SubscribeData()
        {
            Tool = CurrentToolService.CurrentTool;
            // A missing tool or one not yet Ready returns before the timer is created, so no
            // periodic re-render happens and every reading stays at 0.
            if (Tool?.State != ToolRepresentationState.Ready)
                return;

            // Fires first after 100 ms and then every 100 ms on a thread-pool thread, independent
            // of how often the streams emit.
            PageRefreshTimer = new System.Threading.Timer(RefreshDisplay, null, 100, 100);

            // Pattern order matters: a tool matching both types is treated as an IToolCheckSource.
            if (Tool is IToolCheckSource toolCheckSource)
            {
                toolCheckSource.AccelerometerSource?.X.Subscribe(AccelerometerX_OnNext, CancelSubscriptionToken);
                toolCheckSource.AccelerometerSource?.Y.Subscribe(AccelerometerY_OnNext, CancelSubscriptionToken);
                toolCheckSource.AccelerometerSource?.Z.Subscribe(AccelerometerZ_OnNext, CancelSubscriptionToken);
                // ElementAt throws if TemperatureSensorIndex is outside the sensor sequence, and
                // that exception is raised during initialization.
                toolCheckSource.TemperatureSource?.Sources.ElementAt(toolCheckSource.TemperatureSensorIndex).Source.Subscribe(Temperature_OnNext, CancelSubscriptionToken);
            }
            else if (Tool is SilentToolsRepresentation silentTool && silentTool.StreamingData != null)
            {
                silentTool.StreamingData.Load?.Subscribe(Load_OnNext, CancelSubscriptionToken);
                silentTool.StreamingData.Temperature?.Subscribe(Temperature_OnNext, CancelSubscriptionToken);
                silentTool.StreamingData.SurfaceFinish?.Subscribe(SurfaceFinish_OnNext, CancelSubscriptionToken);
                silentTool.StreamingData.Vibration?.Subscribe(Vibration_OnNext, CancelSubscriptionToken);
                silentTool.StreamingData.Deflection?.Subscribe(Deflection_OnNext, CancelSubscriptionToken);
                silentTool.StreamingData.Temperature?.Subscribe(Temperature_OnNext, CancelSubscriptionToken);
            }

        }

        private void RefreshDisplay(object? data)
        {
            // Flips on every tick, so it completes a true/false cycle every 200 ms.
            isOn = !isOn;
            // The timer callback is off the renderer's context, so StateHasChanged is marshalled
            // through InvokeAsync rather than called directly.
            InvokeAsyncWithCulture(StateHasChanged);
        }

        /// <summary>
        /// Handlers like this only overwrite the stored value when it differs; nothing re-renders
        /// here, so a change shows up on the next timer tick.
        /// </summary>
        private void SurfaceFinish_OnNext(double finish)
        {
            if (Finish != finish)
            {
                Finish = finish;
            }
        }

        private void Load_OnNext(double load)
        {
            if (Load != load)
            {
                Load = load;
            }
        }

        private void Temperature_OnNext(double temperature)
        {
            if (temperature != Temperature)
            {
                Temperature = temperature;
            }
        }

        private void Vibration_OnNext(double vibration)
        {
            if (Vibration != vibration)
            {
                Vibration = vibration;
            }
        }

        private void Deflection_OnNext(double value)
        {
            if (Deflection != value)
            {
                Deflection = value;
            }
        }

        private void AccelerometerX_OnNext(double value)
        {
            if (AccelerometerX != value)
            {
                AccelerometerX = value;
            }
        }

        private void AccelerometerY_OnNext(double value)
        {
            if (AccelerometerY != value)
            {
                AccelerometerY = value;
            }
        }

        private void AccelerometerZ_OnNext(double value)
        {
            if (AccelerometerZ != value)
            {
                AccelerometerZ = value;
            }
        }

        /// <summary>
        /// Fills channel s at sample a with 10·(s+1)·sin(0.00236·a). Because phase is 0, every
        /// channel shares the same phase, e.g. a = 1000 gives about 7.04 for s = 0 and 14.09 for s
        /// = 1. Channel 3 is only written for samples 1750 through 2250 and keeps its existing
        /// values elsewhere.
        /// </summary>
        private static ResampledLineData PopulateDataset(ResampledLineData data)
        {
            double frequency = 10;
            double resolution = 0.00236;
            double phase = 0;
            for (int a = 0; a < data.Dataset.Length; a++)
            {
                Nullable<double>[] curSample = data.Dataset[a].Data;
                for (int s = 0; s < curSample.Length; s++)
                {
                    if (s != 3 || (a >= 1750 && a <= 2250))
                        curSample[s] = frequency * (s + 1) * Math.Sin(resolution * a + phase * s);
                }
            }

            // Assumes Metadata has at least five entries; a shorter array throws
            // IndexOutOfRangeException here, during field initialization.
            data.Metadata[0].Color = new ReportColor(255, 50, 180, 1);
            data.Metadata[1].Color = new ReportColor(255, 100, 130, 1);
            data.Metadata[2].Color = new ReportColor(180, 100, 255, 1);
            data.Metadata[3].Color = new ReportColor(255, 0, 0, 1);
            data.Metadata[4].Color = new ReportColor(100, 48, 255, 1);
            return data;
        }

        public override void Dispose()
        {
            // Disposing the timer stops further refresh callbacks before the base component is
            // torn down.
            PageRefreshTimer?.Dispose();
            base.Dispose();
        }
    }
}
